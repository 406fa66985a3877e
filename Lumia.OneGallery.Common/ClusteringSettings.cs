/*
 * Default clustering rules as settable properties; home latitude and longitude stay null until
 * set, and until then Location uses the away time span for every item.
 */
using System;

namespace Lumia.OneGallery.Common
{
    /// <summary>
    /// The clustering settings the app uses.
    /// </summary>
    public class ClusteringSettings : IClusteringSettings
    {
        public ClusteringSettings()
        {
            TimeSpanHome = TimeSpan.FromHours(3);
            TimeSpanAway = TimeSpan.FromHours(12);
            MaxTravelHomeMeters = 10000;
            MaxTravelAwayMeters = 100000;
            // With these defaults the ramp runs over 80 km past the home radius: an item 60 km
            // from home gets 3 h + 0.5 × 9 h = 7.5 h as its limit.
            HomeRadiusMeters = 20000;
            MinClusterSize = 3;
        }

        public TimeSpan TimeSpanHome { get; set; }

        public TimeSpan TimeSpanAway { get; set; }

        public double MaxTravelHomeMeters { get; set; }

        public double MaxTravelAwayMeters { get; set; }

        public double HomeRadiusMeters { get; set; }

        public double? HomeLatitude { get; set; }

        public double? HomeLongitude { get; set; }

        public int MinClusterSize { get; set; }
    }
}
