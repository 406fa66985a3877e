using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppData.Synchronization
{
    /// <summary>
    /// Splits a sync's changes into ordinary timeline items and story videos.
    /// </summary>
    public class SyncResult : ISyncResult
    {
        public SyncResult(IList<IOrphanTimelineItem> deletedFiles, IList<IOrphanTimelineItem> newFiles)
        {
            // Story videos are left out of both ordinary lists, and a deleted story video is
            // dropped entirely.
            DeletedFiles = deletedFiles.Where(i => !i.IsStoryVideo).ToList();
            NewFiles = newFiles.Where(i => !i.IsStoryVideo).ToList();
            // Only new files can become story videos. They are ordered newest first, by timestamp.
            StoryVideos = (from i in newFiles where i.IsStoryVideo orderby i.Timestamp descending select i).ToList();
        }

        /// <summary>
        /// Media files that were deleted during sync.
        /// </summary>
        public IList<IOrphanTimelineItem> DeletedFiles { get; private set; }

        /// <summary>
        /// Media files that were created during sync.
        /// </summary>
        public IList<IOrphanTimelineItem> NewFiles { get; private set; }
        
        /// <summary>
        /// Media files that are new stories.
        /// </summary>
        public IList<IOrphanTimelineItem> StoryVideos { get; private set; }
    }
}
