/*
 * Decides whether an item stays in the same group as the previous item by their distance in
 * meters. The allowed distance is the home limit when the item is at home, otherwise the away
 * limit.
 */
using Lumia.OneGallery.Common;
using System;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public class LocationDifferenceMatcher : IRuleMatcher
    {
        private readonly Location _location;
        private readonly IClusteringSettings _settings;

        public LocationDifferenceMatcher(Location location, IClusteringSettings settings)
        {
            _location = location;
            _settings = settings;
        }

        public bool Match(IOrphanTimelineItem item, IOrphanTimelineItem previous)
        {
            // Both items must carry a location, otherwise an ArgumentException names the missing
            // one.
            if (!_location.HasLocation(item))
            {
                throw new ArgumentException("item");
            }
            if (!_location.HasLocation(previous))
            {
                throw new ArgumentException("previous");
            }
            var locationDiff = 0.0;

            // If both items have location, compare them
            if (_location.HasLocation(item))
            {
                locationDiff = _location.CalculateLocationDiffMeters(
                    (double)(previous.Latitude),
                    (double)(previous.Longitude),
                    (double)(item.Latitude),
                    (double)(item.Longitude));
            }

            // The limit depends only on where the newer item is, not on the previous item.
            var maxLocationDiff = _location.IsAtHome(item)
                ? _settings.MaxTravelHomeMeters 
                : _settings.MaxTravelAwayMeters;

            // The comparison is strict: with a 500 m limit, 499 m matches and 500 m does not.
            if (locationDiff < maxLocationDiff)
            {
                return true;
            }

            return false;
        }
    }
}
