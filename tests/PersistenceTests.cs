/*
 * Tests PersistentStorage over a fresh TimelineDatabase: inserts, updates, stories and deletions,
 * with and without transactions. Open creates a new database and checks that a second instance on
 * the same name finds it already set up. Work inside a transaction is visible through its id
 * before Commit and is discarded if the transaction is disposed without Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;
using Xunit;

namespace Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// Returns storage over the first instance; the second instance only checks what Init
        /// reports for an existing database.
        /// </summary>
        private static PersistentStorage Open(out TimelineDatabase db, out string name)
        {
            Assert.NotNull(TestEnvironment.LocalFolder);
            name = TestEnvironment.NewDatabaseName();
            db = new TimelineDatabase(name);
            Assert.Equal(InitResult.CleanInstall, db.Init());
            Assert.Equal(InitResult.OK, new TimelineDatabase(name).Init());
            return new PersistentStorage(db);
        }

        [Fact]
        public async Task RoundTripWithTransactions()
        {
            TimelineDatabase db;
            string name;
            var storage = Open(out db, out name);
            var when = new DateTime(2014, 6, 1, 10, 0, 0, DateTimeKind.Utc);

            using (var transaction = storage.StartTransaction())
            {
                await storage.InsertItems(new List<IOrphanTimelineItem> { new Item("lost") { Timestamp = when } }, transaction.Id);
                // Disposed while open: rolled back.
            }
            Assert.Null(await storage.GetItem("lost"));

            var deleted = new List<ITimelineItem>();
            // Deleted items are collected to check when the callback runs.
            storage.ContentDeletedAction = items => deleted.AddRange(items);
            using (var transaction = storage.StartTransaction())
            {
                await storage.InsertItems(new List<IOrphanTimelineItem>
                {
                    new Item("a") { Timestamp = when, Caption = "first" },
                    new Item("b") { Timestamp = when.AddHours(1), Latitude = 60.5 },
                }, transaction.Id);
                // Inserting a stored id again updates it, within the same transaction.
                await storage.InsertItems(new List<IOrphanTimelineItem> { new Item("a") { Timestamp = when, Caption = "second" } }, transaction.Id, true);
                var story = new Story { Timestamp = when, EndTimestamp = when.AddHours(1), ChildrenCount = 2, UserCaption = "Trip" };
                await storage.CreateStories(new List<IStoryTimelineItem> { story }, transaction.Id);
                // Reads inside the transaction see the items inserted there but not yet committed.
                var items = await storage.GetItems(SourceType.Media, transaction.Id, true, false);
                foreach (var item in items)
                    item.ParentId = story.StoryId;
                await storage.InsertItems(items, transaction.Id);
                transaction.Commit();
            }

            var a = await storage.GetItem("a");
            Assert.Equal("second", a.Caption);
            Assert.Equal(when, a.Timestamp);
            Assert.Equal(60.5, (await storage.GetItem("b")).Latitude);
            var stored = Assert.Single(await storage.GetStories(SourceType.Media, null, false));
            Assert.Equal("Trip", stored.Caption);
            Assert.Equal(2, (await storage.GetItemsForStory(stored.StoryId)).Count);
            // The story item ids come back in this order.
            Assert.Equal(new[] { "a", "b" }, (await storage.GetStoryItemIds()).Select(i => i.Id));

            using (var transaction = storage.StartTransaction())
            {
                await storage.DeleteStories(new List<IStoryTimelineItem> { stored }, transaction.Id);
                // The callback has not run yet; it runs once the deletion is committed.
                Assert.Empty(deleted);
                transaction.Commit();
            }
            Assert.Single(deleted);
            Assert.Empty(await storage.GetStories(SourceType.Media, null, false));
            // Deleting the story keeps its items: "a" is now protected and its parent is 0.
            Assert.True((await storage.GetItem("a")).IsProtected);
            Assert.Equal(0, (await storage.GetItem("a")).ParentId);

            // A story deleted on its own, as a split of all but one item does, frees its items too.
            var single = new Story { Timestamp = when, EndTimestamp = when, ChildrenCount = 1 };
            await storage.CreateStories(new List<IStoryTimelineItem> { single }, null);
            var b = await storage.GetItem("b");
            b.ParentId = single.StoryId;
            // The update flag is set, since "b" is already stored.
            await storage.InsertItems(new List<IOrphanTimelineItem> { b }, null, true);
            await storage.DeleteStory(single, null);
            Assert.Equal(0, (await storage.GetItem("b")).ParentId);
        }
    }
}
