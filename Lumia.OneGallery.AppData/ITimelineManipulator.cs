using System.Collections.Generic;
using System.Threading.Tasks;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppData
{
    /// <summary>
    /// Interface for changing timeline data.
    /// </summary>
    public interface ITimelineManipulator
    {
        /// <summary>
        /// Combines media in single or more clusters. After merge timeline contains
        /// single cluster that contains all media given.
        /// </summary>
        /// <param name="target">new container for items</param>
        /// <param name="source">items whose content is added to the first cluster</param>
        Task Merge(ITimelineItem target, IList<ITimelineItem> source);

        /// <summary>
        /// Deletes items from the timeline.
        /// </summary>
        /// <param name="items">items in timeline to delete</param>
        Task Delete(IList<ITimelineItem> items);

        /// <summary>
        /// Deletes story from storage and updates timeline of orphan media items.
        /// </summary>
        /// <param name="story">story item</param>
        Task Delete(IStoryTimelineItem story);

        /// <summary>
        /// Updates the story in persistent storage without regenerating the
        /// video itself.
        /// </summary>
        /// <param name="story">story item</param>
        Task Update(IStoryTimelineItem story);
    }
}
