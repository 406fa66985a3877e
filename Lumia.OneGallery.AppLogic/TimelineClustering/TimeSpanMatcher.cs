/*
 * Accepts an item when the time since the previous item is no more than the shot-to-shot limit
 * Location derives for this item; a gap exactly equal to the limit still matches.
 */
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public class TimeSpanMatcher : IRuleMatcher
    {
        private readonly Location _location;

        public TimeSpanMatcher(Location location)
        {
            _location = location;
        }

        public bool Match(IOrphanTimelineItem item, IOrphanTimelineItem previous)
        {
            var shotspan = (item.Timestamp - previous.Timestamp);
            var timeLimit = _location.GetShotToShotTimeLimitInterpolatedByDistance(item);

            if (shotspan > timeLimit)
            {
                return false;
            }

            return true;
        }
    }
}
