using System;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    /// <summary>
    /// Location rules of the clustering: distances, home and the shot-to-shot time limit.
    /// </summary>
    public class Location
    {
        private const double MetersPerNauticalMile = 1852;

        private readonly IClusteringSettings _settings;

        public Location(IClusteringSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// The longest gap to the previous shot: the home time span within the home radius, the
        /// away time span from the away travel distance on, and in between linearly by the
        /// distance from home. Without a home or a location the away time span applies.
        /// </summary>
        public TimeSpan GetShotToShotTimeLimitInterpolatedByDistance(IOrphanTimelineItem item)
        {
            if (!HasLocation(item) || !_settings.HomeLatitude.HasValue || !_settings.HomeLongitude.HasValue)
            {
                return _settings.TimeSpanAway;
            }

            var distance = DistanceFromHome(item);
            var range = _settings.MaxTravelAwayMeters - _settings.HomeRadiusMeters;
            var ratio = range <= 0 ? 1.0 : Math.Min(1.0, Math.Max(0.0, (distance - _settings.HomeRadiusMeters) / range));

            return _settings.TimeSpanHome + TimeSpan.FromTicks((long)((_settings.TimeSpanAway - _settings.TimeSpanHome).Ticks * ratio));
        }

        /// <summary>
        /// False for no item too: the author asks it of the last located item before there is one.
        /// </summary>
        public bool HasLocation(IOrphanTimelineItem item)
        {
            return item != null && item.Latitude.HasValue && item.Longitude.HasValue;
        }

        /// <summary>
        /// Great-circle distance in meters.
        /// </summary>
        public double CalculateLocationDiffMeters(double lat1, double lon1, double lat2, double lon2)
        {
            return new Lumia.Location.Location(lat1, lon1).DistanceApart(new Lumia.Location.Location(lat2, lon2)) * MetersPerNauticalMile;
        }

        /// <summary>
        /// True when the item was shot within the home radius.
        /// </summary>
        public bool IsAtHome(IOrphanTimelineItem item)
        {
            return HasLocation(item) && _settings.HomeLatitude.HasValue && _settings.HomeLongitude.HasValue &&
                   DistanceFromHome(item) <= _settings.HomeRadiusMeters;
        }

        private double DistanceFromHome(IOrphanTimelineItem item)
        {
            return CalculateLocationDiffMeters(_settings.HomeLatitude.Value, _settings.HomeLongitude.Value,
                item.Latitude.Value, item.Longitude.Value);
        }
    }
}
