/*
 * Tracks changes to existing stories during one clustering update. Initialize takes the existing
 * stories and resets the modified, removed and item-pair lists, and the other methods throw until
 * it has run. AddItemsToStories moves each orphan whose timestamp falls near an unprotected
 * story's span into that story through AddItemToStory and returns the orphans left over.
 * DeleteItems lowers the child counts of deleted items' parents and moves into RemovedStories
 * those that reach zero, plus modified stories left with one child or fewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public class StoryLibrary : IStoryLibrary
    {
        const int TimelineClusterMinimumSize = 1;
        IList<IStoryTimelineItem> _existingStories;
        readonly Location _location;
        IList<IStoryTimelineItem> _modifiedStories;
        IList<Tuple<IStoryTimelineItem, IOrphanTimelineItem>> _modifiedItems;
        IList<IStoryTimelineItem> _removedStories;

        public IList<IStoryTimelineItem> RemovedStories
        {
            get { return _removedStories; }
        }

        public IList<IStoryTimelineItem> ModifiedStories
        {
            get { return _modifiedStories; }
        }

        public IList<Tuple<IStoryTimelineItem, IOrphanTimelineItem>> ModifiedItems
        {
            get { return _modifiedItems; }
        }

        public StoryLibrary(Location location)
        {
            _location = location;
        }

        public void Initialize(IList<IStoryTimelineItem> existingStories)
        {
            _existingStories = existingStories;
            _modifiedStories = new List<IStoryTimelineItem>();
            _modifiedItems = new List<Tuple<IStoryTimelineItem, IOrphanTimelineItem>>();
            _removedStories = new List<IStoryTimelineItem>();
        }

        public IList<IOrphanTimelineItem> AddItemsToStories(IList<IOrphanTimelineItem> items)
        {
            if (_existingStories == null)
            {
                throw new InvalidOperationException("StoryLibrary needs to be initialized before processing data.");
            }

            // Copies the input so matched items can be removed without touching the caller's list;
            // a null input gives an empty result.
            var orphansToCluster = items != null
                ? new LinkedList<IOrphanTimelineItem>(items)
                : new LinkedList<IOrphanTimelineItem>();

            // With no existing stories every item is returned unmatched.
            if (_existingStories.Count > 0)
            {
                for (var index = 0; index < orphansToCluster.Count; index++)
                {
                    // ElementAt walks the linked list from its head, so each lookup costs time
                    // linear in the index.
                    var item = orphansToCluster.ElementAt(index);

                    TimeSpan shotToShotTimeLimit = _location.GetShotToShotTimeLimitInterpolatedByDistance(item);
                    IStoryTimelineItem existingStoryAmongStories = FindStoryByTimeSpan(shotToShotTimeLimit, _existingStories, item);

                    if (existingStoryAmongStories != null)
                    {
                        orphansToCluster.Remove(item);
                        // Removing shifts later items down by one, so the index steps back to
                        // revisit the same position; removing the item at index 2 makes the old
                        // index-3 item the new index 2.
                        index--;
                        AddItemToStory(item, existingStoryAmongStories);
                        continue;
                    }
                }
            }


            return orphansToCluster.ToList();
        }


        public void AddItemToStory(IOrphanTimelineItem item, IStoryTimelineItem story)
        {
            if (_existingStories == null)
            {
                throw new InvalidOperationException("StoryLibrary needs to be initialized before processing data.");
            }


            // The item takes the story's StoryId as its parent, while recorded stories below are
            // matched by Id.
            item.ParentId = story.StoryId;

            // A story gaining several items is listed once in _modifiedStories, and its count is
            // raised on the recorded instance.
            var modifiedStory = _modifiedStories.FirstOrDefault(s => s.Id == story.Id);
            if (modifiedStory == null)
            {
                story.ChildrenCount += 1;
                _modifiedStories.Add(story);
                _modifiedItems.Add(new Tuple<IStoryTimelineItem, IOrphanTimelineItem>(story, item));
            }
            else
            {
                modifiedStory.ChildrenCount += 1;
                _modifiedItems.Add(new Tuple<IStoryTimelineItem, IOrphanTimelineItem>(modifiedStory, item));
            }

        }

        public IStoryTimelineItem FindStoryByTimeSpan(TimeSpan shotToShotTimeLimit, IEnumerable<IStoryTimelineItem> existingStories, IOrphanTimelineItem currentItem)
        {
            if (_existingStories == null)
            {
                throw new InvalidOperationException("StoryLibrary needs to be initialized before processing data.");
            }


            // Searches the passed stories, not the initialized list, and returns the first
            // unprotected one whose span, widened by the limit on both sides, contains the item's
            // timestamp inclusively; a story from 10:00 to 10:30 with a one-hour limit accepts
            // items from 9:00 to 11:30.
            return existingStories.FirstOrDefault(s =>
            {
                if (s.IsProtected)
                {
                    return false;
                }
                var storyStartTimestamp = s.Timestamp;
                var isBefore = storyStartTimestamp.Add(-shotToShotTimeLimit) <= currentItem.Timestamp;
                var isAfter = s.EndTimestamp.Add(shotToShotTimeLimit) >= currentItem.Timestamp;

                return (isBefore && isAfter);
            });
        }

        public void DeleteItems(IEnumerable<IOrphanTimelineItem> deletedItems)
        {
            if (_existingStories == null)
            {
                throw new InvalidOperationException("StoryLibrary needs to be initialized before processing data.");
            }


            // Items with ParentId 0 belong to no story and are skipped.
            var itemsThatHaveParent = deletedItems.Where(i => i.ParentId != 0);
            foreach (var item in itemsThatHaveParent)
            {
                // Skips items whose parent was already removed in this call, so it is not
                // decremented again.
                if (!_removedStories.Any(story => story.StoryId == item.ParentId))
                {
                    var parent = _modifiedStories.FirstOrDefault(s => s.StoryId == item.ParentId);
                    if (parent == null)
                    {
                        // First change to this story in the update: it is recorded as modified, or
                        // as removed once its count reaches zero.
                        var existingParent = _existingStories.FirstOrDefault(s => s.StoryId == item.ParentId);
                        if (existingParent != null)
                        {
                            existingParent.ChildrenCount--;
                            if (existingParent.ChildrenCount == 0)
                            {
                                _removedStories.Add(existingParent);
                            }
                            else
                            {
                                _modifiedStories.Add(existingParent);
                            }
                        }
                    }
                    else
                    {

                        // The parent was already recorded, by an earlier delete or an added item,
                        // so only its count changes.
                        parent.ChildrenCount--;
                        if (parent.ChildrenCount == 0)
                        {
                            _modifiedStories.Remove(parent);
                            _removedStories.Add(parent);
                        }
                    }
                }
            }

            // Removing all stories with 1 or less children from modified stories.
            // In case the deleted photo was the last photo in story which had 2 photos, story should be removed.
            foreach (var story in _modifiedStories.Where(o => o.ChildrenCount <= 1).ToList())
            {
                _modifiedStories.Remove(story);
                _removedStories.Add(story);
            } 
        }

    }
}
