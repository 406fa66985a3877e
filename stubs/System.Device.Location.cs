// Stand-in for the phone platform's location service (System.Device.Location): coordinates, and a watcher that
// never finds a position (there is no positioning device here).
using System;

namespace System.Device.Location
{
    /// <summary>A latitude, longitude and altitude; NaN where unknown.</summary>
    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate();

        public GeoCoordinate()
            : this(double.NaN, double.NaN, double.NaN)
        {
        }

        public GeoCoordinate(double latitude, double longitude)
            : this(latitude, longitude, double.NaN)
        {
        }

        public GeoCoordinate(double latitude, double longitude, double altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Altitude { get; set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); }
        }
    }

    /// <summary>A position report.</summary>
    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T location)
        {
            Timestamp = timestamp;
            Location = location;
        }

        public DateTimeOffset Timestamp { get; private set; }

        public T Location { get; private set; }
    }

    /// <summary>A watcher with no positioning device: it never starts and reports an unknown position.</summary>
    public class GeoCoordinateWatcher : IDisposable
    {
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            return false;
        }

        public GeoPosition<GeoCoordinate> Position
        {
            get { return new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown); }
        }

        public void Dispose()
        {
        }
    }
}
