using System.Collections.Generic;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    /// <summary>
    /// Interface for clustering timeline items based on their location and timestamp. 
    /// </summary>
    public interface ITimelineClustering
    {

        /// <summary>
        /// Update Clusters to match new situation. Defines changes in cluster structure.
        /// <param name="existingStories">Existing stories.</param>        
        /// <param name="newItems">New items to add.</param>
        /// <param name="deletedItems">Deleted items</param>
        /// </summary>
        IClusteringResult UpdateClusters(IList<IStoryTimelineItem> existingStories, IList<IOrphanTimelineItem> orphanItems, IList<IOrphanTimelineItem> newItems, IList<IOrphanTimelineItem> deletedItems);
    }
}
