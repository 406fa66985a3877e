/*
 * Turns a set of orphan timeline items into one story. Construction sorts the items by timestamp,
 * gets a new story from the story creator delegate, and fills in its caption, place, guid, icon,
 * time span and child count. It then pairs that story with a child made by the item creator for
 * each item. Items with a location are grouped by quad-key prefix: the largest group sets the
 * story's primary location id and, unless it holds more than three quarters of the located items,
 * the next group sets the secondary one. Story and Items expose the result.
 */
using Lumia.Location;
using Lumia.OneGallery.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Location = Lumia.Location;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public class StoryContainer
    {
        private readonly TimelineClustering.StoryCreator _storyCreator;
        private readonly TimelineClustering.ItemCreator _itemCreator;
        /// <summary>
        /// Each entry pairs the one shared story with a child built from an input item's id, in
        /// timestamp order.
        /// </summary>
        private readonly IList<Tuple<IStoryTimelineItem, IOrphanTimelineItem>> _items;
        private IStoryTimelineItem _story;

        public IList<Tuple<IStoryTimelineItem, IOrphanTimelineItem>> Items
        {
            get { return _items; }
        }

        public IStoryTimelineItem Story { get { return _story; } }

        public StoryContainer(
            TimelineClustering.StoryCreator storyCreator,
            TimelineClustering.ItemCreator itemCreator,
            IList<IOrphanTimelineItem> items)
        {
            // An empty list is rejected as well as null, since the story needs a first and last
            // item.
            if (items == null || items.Any() == false)
            {
                throw new ArgumentNullException("items");
            }
            _storyCreator = storyCreator;
            _itemCreator = itemCreator;
            _items = new List<Tuple<IStoryTimelineItem, IOrphanTimelineItem>>();
            Initialize(items);
        }

        private void Initialize(IList<IOrphanTimelineItem> items)
        {
            // Ordering is expected
            items = items.OrderBy(item => item.Timestamp).ToList();
            _story = _storyCreator();
            _story.Caption = string.Empty;
            _story.Place = string.Empty;
            _story.StoryGuid = Guid.NewGuid();
            // Because the list was sorted first, the earliest item gives the icon and start time
            // and the latest gives the end time.
            _story.IconImageId = items.First().Id;            
            _story.Timestamp = items.First().Timestamp;
            _story.EndTimestamp = items.Last().Timestamp;
            _story.ChildrenCount = items.Count;
            var itemLocations = new List<IQuadKeyLocation>();
            foreach(var item in items)
            {
                // The child comes from the item creator given only the item's id, so it holds
                // whatever that delegate fills in.
                var child = _itemCreator(item.Id);
                _items.Add(new Tuple<IStoryTimelineItem, IOrphanTimelineItem>(_story, child));
                // Here a location is skipped when either coordinate is zero, which is stricter
                // than the both-zero rule in ZoomTree.
                if (item.Latitude != null && 
                    item.Longitude != null &&
                    item.Latitude != 0 && item.Longitude != 0)
                {
                    // The location is rebuilt from the item's LocationId rather than from its
                    // latitude and longitude.
                    itemLocations.Add(new QuadKeyLocation(item.LocationId));
                }
            }
            ExtractLocationIds(itemLocations, _story);
        }

        private void ExtractLocationIds(List<IQuadKeyLocation> itemLocations, IStoryTimelineItem story)
        {
            // Locations sharing the first ten quad-key characters, that is the same tile ten
            // levels down, fall in one group. Groups are ordered by how many distinct locations
            // they hold, and each group's first element stands for it.
            var groupedLocations =
                from l in itemLocations
                group l by l.QuadKey.Substring(0, 10) 
                    into g
                    let count = g.Distinct().Count()
                    let quadKey = g.ElementAtOrDefault(0)
                    select new
                    {
                        Key = g.Key,
                        Count = count,
                        QuadKey = quadKey
                    } into result
                    orderby result.Count descending
                    select result;
            // If we have at least one location
            if (groupedLocations.Any() && itemLocations.Count > 0)
            {
                // When more than 75% of the distinct located photos share one area, only a primary
                // area is set; for example, 4 of 5 gives 0.8.
                if ((double)groupedLocations.ElementAt(0).Count/itemLocations.Count > 0.75)
                {
                    story.PrimaryLocationId = groupedLocations.ElementAt(0).QuadKey.QuadKey;
                }
                else
                {
                    // Here the two largest groups give the primary and the secondary location ids.
                    story.PrimaryLocationId = groupedLocations.ElementAt(0).QuadKey.QuadKey;
                    story.SecondaryLocationId = groupedLocations.ElementAt(1).QuadKey.QuadKey;
                }
            }
        }
    }
}
