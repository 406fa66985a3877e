using Lumia.MediaPortal.Base;
using Lumia.OneGallery.AppLogic.TimelineClustering;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lumia.OneGallery.AppData
{
    public class Merge
    {
        private readonly IPersistentStorage _storage;
        private readonly IMediaPortal _mediaPortal;

        public Merge(IPersistentStorage storage, IMediaPortal mediaPortal)
        {
            _storage = storage;
            _mediaPortal = mediaPortal;
        }

        /// <summary>
        /// Moves the items of the source stories, and the source items, into the target story, all
        /// in one transaction. The source stories are deleted; a story that loses items to the
        /// merge is recomputed, or deleted when one item or none is left. The merged story is the
        /// user's own, so it and its items are protected from reclustering, as after a split.
        /// </summary>
        public async Task Execute(ITimelineItem target, IList<ITimelineItem> source)
        {
            var story = (IStoryTimelineItem)target;
            var sourceStories = source.OfType<IStoryTimelineItem>().Where(s => s.StoryId != story.StoryId).ToList();
            var items = source.OfType<IOrphanTimelineItem>().ToList();

            using (var transaction = _storage.StartTransaction())
            {
                foreach (var sourceStory in sourceStories)
                {
                    items.AddRange(await _storage.GetItemsForStory(sourceStory.StoryId, transaction.Id));
                }

                // Stories that give up some of their items but are not merged themselves.
                var formerParents = items.Select(i => i.ParentId)
                    .Where(id => id != 0 && id != story.StoryId && sourceStories.All(s => s.StoryId != id))
                    .Distinct().ToList();

                foreach (var item in items)
                {
                    item.ParentId = story.StoryId;
                    item.IsProtected = true;
                }
                await _storage.InsertItems(items, transaction.Id, true);

                story.IsProtected = true;
                await Recompute(story, transaction.Id);

                var emptied = new List<IStoryTimelineItem>(sourceStories);
                foreach (var storyId in formerParents)
                {
                    var former = await _storage.GetStory(storyId, transaction.Id);
                    var left = await _storage.GetItemsForStory(storyId, transaction.Id);
                    if (left.Count > 1)
                    {
                        await Recompute(former, transaction.Id);
                        continue;
                    }
                    foreach (var item in left)
                    {
                        item.ParentId = 0;
                        item.IsProtected = true;
                    }
                    await _storage.InsertItems(left, transaction.Id, true);
                    emptied.Add(former);
                }

                await _storage.DeleteStories(emptied, transaction.Id);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Sets the story's locations, time span, icon and count from its items.
        /// </summary>
        private async Task Recompute(IStoryTimelineItem story, string transactionId)
        {
            var items = await _storage.GetItemsForStory(story.StoryId, transactionId);
            var updated = new StoryContainer(() => new Story(), id => new Item(id), items).Story;
            story.PrimaryLocationId = updated.PrimaryLocationId;
            story.SecondaryLocationId = updated.SecondaryLocationId;
            story.Timestamp = updated.Timestamp;
            story.EndTimestamp = updated.EndTimestamp;
            story.IconImageId = updated.IconImageId;
            story.ChildrenCount = updated.ChildrenCount;
            await _storage.UpdateStory(story, transactionId);
        }
    }
}
