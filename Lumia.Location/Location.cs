namespace Lumia.Location
{
    using System;

    /// <summary>
    /// A physical location given by latitude and longitude in degrees.
    /// </summary>
    public class Location : ILocation
    {
        /// <summary>
        /// Mean radius of the earth in nautical miles.
        /// </summary>
        private const double EarthRadiusNauticalMiles = 3440.065;

        /// <summary>
        /// Initializes a new instance of the <see cref="Location"/> class.
        /// </summary>
        /// <param name="latitude">Latitude</param>
        /// <param name="longitude">Longitude</param>
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Location"/> class for derived classes
        /// that set the coordinates themselves.
        /// </summary>
        protected Location()
        {
        }

        public double Latitude { get; protected set; }

        public double Longitude { get; protected set; }

        /// <summary>
        /// Converts degrees to radians.
        /// </summary>
        /// <param name="degrees">Angle in degrees</param>
        /// <returns>Angle in radians</returns>
        public static double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        public bool IsSameLocation(ILocation other)
        {
            return other != null && Latitude == other.Latitude && Longitude == other.Longitude;
        }

        /// <summary>
        /// Great-circle (haversine) distance in nautical miles.
        /// </summary>
        public double DistanceApart(ILocation other)
        {
            var dLat = DegreesToRadians(other.Latitude - Latitude);
            var dLon = DegreesToRadians(other.Longitude - Longitude);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(DegreesToRadians(Latitude)) * Math.Cos(DegreesToRadians(other.Latitude)) *
                    Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return EarthRadiusNauticalMiles * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
