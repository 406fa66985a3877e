using Lumia.OneGallery.Common;
using System;
using System.Collections.Generic;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    /// <summary>
    /// The result of clustering.
    /// </summary>
    public class ClusteringResult : IClusteringResult
    {
        /// <summary>
        /// List of newly created stories.
        /// </summary>
        public IList<IStoryTimelineItem> NewStories { get; set; }

        /// <summary>
        /// List of modified stories.
        /// </summary>
        public IList<IStoryTimelineItem> ModifiedStories { get; set; }

        /// <summary>
        /// List of removed stories.
        /// </summary>
        public IList<IStoryTimelineItem> RemovedStories { get; set; }

        /// <summary>
        /// List of changed items.
        /// </summary>
        public IList<Tuple<IStoryTimelineItem, IOrphanTimelineItem>> ChangedItems { get; set; }


        /// <summary>
        /// Default constructor that initializes lists.
        /// </summary>
        public ClusteringResult()
        {
            // These lists are created here so callers can add to them without null checks.
            NewStories = new List<IStoryTimelineItem>();
            ModifiedStories = new List<IStoryTimelineItem>();
            RemovedStories = new List<IStoryTimelineItem>();
            ChangedItems = new List<Tuple<IStoryTimelineItem, IOrphanTimelineItem>>();
        }
    }
}
