/*
 * Decides whether an item fits with its preceding item under one rule.
 */
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public interface IRuleMatcher
    {
        bool Match(IOrphanTimelineItem item, IOrphanTimelineItem previous);
    }
}
