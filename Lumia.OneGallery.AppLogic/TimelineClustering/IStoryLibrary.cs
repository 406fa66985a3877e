using System;
using System.Collections.Generic;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public interface IStoryLibrary
    {
        IList<IStoryTimelineItem> RemovedStories { get; }
        IList<IStoryTimelineItem> ModifiedStories { get; }
        IList<Tuple<IStoryTimelineItem, IOrphanTimelineItem>> ModifiedItems { get; }

        void Initialize(IList<IStoryTimelineItem> existingStories);

        /// <summary>
        /// Attaches items that fall within an existing story's time range and returns those left
        /// unattached, in their original order.
        /// </summary>
        IList<IOrphanTimelineItem> AddItemsToStories(IList<IOrphanTimelineItem> items);

        /// <summary>
        /// Adds item to story and increases the story's child count by 1.
        /// </summary>
        void AddItemToStory(IOrphanTimelineItem item, IStoryTimelineItem story);

        /// <summary>
        /// Find existing story suitable for adding item.
        /// </summary>
        /// <param name="shotToShotTimeLimit">Maximum time span between shots.</param>
        /// <param name="existingStories">Existing stories.</param>
        /// <param name="currentItem">Current item.</param>
        /// <returns>Suitable story if found. Null if not found.</returns> 
        IStoryTimelineItem FindStoryByTimeSpan(TimeSpan shotToShotTimeLimit, IEnumerable<IStoryTimelineItem> existingStories, IOrphanTimelineItem currentItem);

        /// <summary>
        /// Deletes items from story
        /// </summary>        
        void DeleteItems(IEnumerable<IOrphanTimelineItem> deletedItems);
    }
}
