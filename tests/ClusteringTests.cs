/*
 * Unit tests of timeline clustering and of the places model, with no app or database. Clustering
 * wires StoryLibrary, StoryAuthor and the time and distance matchers over one Location built from
 * the settings. Run gives each call a fresh library, initialised with the given stories, before
 * calling UpdateClusters. At makes items a number of hours after Day, by default at one point in
 * Helsinki and with the quad key of that point as the location id. The tests cover grouping close
 * items, splitting on a time gap or distance, joining and removing stories, and place counts per
 * zoom level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.AppLogic.PlacesClustering;
using Lumia.OneGallery.AppLogic.TimelineClustering;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;
using Xunit;

namespace Tests
{
    public class ClusteringTests
    {
        private static readonly DateTime Day = new DateTime(2014, 6, 1, 10, 0, 0, DateTimeKind.Utc);

        private static TimelineClustering Clustering(IClusteringSettings settings, out StoryLibrary library)
        {
            // One Location instance is shared by the library, the author and the distance matcher.
            var location = new Location(settings);
            library = new StoryLibrary(location);
            var author = new StoryAuthor(location, settings, () => new Story(), id => new Item(id),
                new TimeSpanMatcher(location), new LocationDifferenceMatcher(location, settings));
            return new TimelineClustering(author, library, settings);
        }

        private static Item At(string id, double hours, double? latitude = 60.17, double? longitude = 24.94)
        {
            return new Item(id)
            {
                Timestamp = Day.AddHours(hours), Latitude = latitude, Longitude = longitude,
                LocationId = latitude.HasValue ? new Lumia.Location.QuadKeyLocation(latitude.Value, longitude.Value).QuadKey : null,
            };
        }

        private static IClusteringResult Run(List<IOrphanTimelineItem> items, IList<IStoryTimelineItem> stories = null,
            IList<IOrphanTimelineItem> newItems = null, IList<IOrphanTimelineItem> deleted = null)
        {
            StoryLibrary library;
            var clustering = Clustering(new ClusteringSettings(), out library);
            stories = stories ?? new List<IStoryTimelineItem>();
            library.Initialize(stories);
            // Unless newItems is given, every item is treated as new, and deleted defaults to an
            // empty list.
            return clustering.UpdateClusters(stories, items, newItems ?? items, deleted ?? new List<IOrphanTimelineItem>());
        }

        [Fact]
        public void CloseItemsBecomeOneStory()
        {
            // The first item has no location, like a video: it neither splits the story nor fails the run.
            var items = new List<IOrphanTimelineItem> { At("a", 0, null, null), At("b", 1), At("c", 2), At("d", 2.5) };
            // The story spans from the first item at Day to the last at 2.5 hours, and all four
            // items are changed by getting a parent.
            var result = Run(items);
            var story = Assert.Single(result.NewStories);
            Assert.Equal(4, story.ChildrenCount);
            Assert.Equal(Day, story.Timestamp);
            Assert.Equal(Day.AddHours(2.5), story.EndTimestamp);
            Assert.Equal(4, result.ChangedItems.Count);
            Assert.False(string.IsNullOrEmpty(story.PrimaryLocationId));
        }

        [Fact]
        public void TimeGapOrDistanceSplitsAndShortRunsStayOrphans()
        {
            var items = new List<IOrphanTimelineItem>
            {
                At("a", 0), At("b", 1), At("c", 2),
                // 20 hours later: a new run.
                At("d", 22), At("e", 23), At("f", 24),
                // Within the time limit but 400 km away, and only two of them.
                At("g", 25, 59.33, 18.07), At("h", 26, 59.33, 18.07),
            };
            // Between c at hour 2 and d at hour 22 the time gap splits the first six into two
            // stories. The last two are far away and too few, so they are not among the changed
            // items.
            var result = Run(items);
            Assert.Equal(2, result.NewStories.Count);
            Assert.Equal(new[] { "a", "b", "c", "d", "e", "f" }, result.ChangedItems.Select(p => p.Item2.Id).OrderBy(i => i));
        }

        [Fact]
        public void NewItemJoinsAStoryAndDeletionsShrinkThenRemoveIt()
        {
            // An existing story of three items from hour 0 to 2. The same object is passed to all
            // three runs, so its count carries over.
            var story = new Story { StoryId = 7, Timestamp = Day, EndTimestamp = Day.AddHours(2), ChildrenCount = 3 };
            var stories = new List<IStoryTimelineItem> { story };
            var joining = At("new", 3);
            var result = Run(new List<IOrphanTimelineItem> { joining }, stories);
            // An item at hour 3 joins the story, which grows to four items and is reported as
            // modified.
            Assert.Equal(7, joining.ParentId);
            Assert.Equal(4, story.ChildrenCount);
            Assert.Same(story, Assert.Single(result.ModifiedStories));

            var first = new Item("x") { ParentId = 7 };
            // Deleting one child drops the count from 4 to 3 and keeps the story.
            result = Run(new List<IOrphanTimelineItem>(), stories, null, new List<IOrphanTimelineItem> { first });
            Assert.Equal(3, story.ChildrenCount);
            Assert.Empty(result.RemovedStories);

            var rest = new List<IOrphanTimelineItem> { new Item("y") { ParentId = 7 }, new Item("z") { ParentId = 7 } };
            result = Run(new List<IOrphanTimelineItem>(), stories, null, rest);
            // Deleting two more leaves one child, and the story is then reported as removed.
            Assert.Same(story, Assert.Single(result.RemovedStories));
        }

        [Fact]
        public void PlaceTreePerZoomLevel()
        {
            var model = new PlacesModel();
            // With nothing refreshed yet, any zoom level has no places.
            Assert.Empty(model.GetPlaces(3));
            model.Refresh(new List<ITimelineItem>
            {
                At("a", 0, 60.17, 24.94), At("b", 1, 60.18, 24.95), At("c", 2, 48.85, 2.35), At("none", 3, null, null),
            });
            // At zoom 0 the three located items form one place. The item without a location is not
            // counted, and MaxDate is the latest time, hour 2.
            var world = Assert.Single(model.GetPlaces(0));
            Assert.Equal(3, world.PlaceInfo.Count);
            Assert.Equal(Day.AddHours(2), world.PlaceInfo.MaxDate);
            // At zoom 8 the two Helsinki items share a place and the third is alone. The location
            // id is as long as the zoom level.
            var cities = model.GetPlaces(8);
            Assert.Equal(new[] { 1, 2 }, cities.Select(p => p.PlaceInfo.Count).OrderBy(c => c));
            Assert.Equal(8, cities[0].PlaceInfo.LocationId.Length);
            // At zoom 25 each located item is its own place.
            Assert.Equal(3, model.GetPlaces(25).Count);
        }
    }
}
