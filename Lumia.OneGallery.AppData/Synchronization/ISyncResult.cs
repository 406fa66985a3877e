using System.Collections.Generic;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppData.Synchronization
{
    /// <summary>
    /// Interface for Synchronization class to give timeline updater new data on how timeline should be changed
    /// </summary>
    public interface ISyncResult
    {
        /// <summary>
        /// Items in these lists are orphan timeline items, which the timeline updater applies.
        /// </summary>
        IList<IOrphanTimelineItem> DeletedFiles { get; }
        IList<IOrphanTimelineItem> NewFiles { get; }
        /// <summary>
        /// Story videos come as a separate list from NewFiles.
        /// </summary>
        IList<IOrphanTimelineItem> StoryVideos { get; }
    }
}
