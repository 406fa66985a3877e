/*
 * Describes what one clustering update produces: lists of new, modified and removed stories, and
 * story–item pairs, alongside an enum grading how severe a change is.
 */
using System;
using System.Collections.Generic;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public enum ClusteringChangeSeverity
    {
        NoChange,
        TryAgain,
        MinorChange,
        MajorChange,
        Error,
    }

    public interface IClusteringResult
    {
        IList<IStoryTimelineItem> NewStories { get; set; }

        IList<IStoryTimelineItem> ModifiedStories { get; set; }

        IList<IStoryTimelineItem> RemovedStories { get; set; }

        /// <summary>
        /// Each pair links a story to an item that was placed in it.
        /// </summary>
        IList<Tuple<IStoryTimelineItem, IOrphanTimelineItem>> ChangedItems { get; set; }
    }
}
