/*
 * Shifts a position into the map's coordinates when it falls inside a fixed latitude and longitude
 * rectangle, and returns any other position unchanged. Two polynomial-and-sine functions give an
 * offset in metres measured from longitude 105, latitude 35. GetAdjustedLocation then turns those
 * metres into degrees with the ellipsoid constants below.
 */
namespace Lumia.Location
{
    using System;
    using Windows.Devices.Geolocation;

    /// <summary>
    /// Maps in mainland China use shifted coordinates (GCJ-02); positions there are shifted the
    /// same way so that they match the map. Other positions stay as they are.
    /// </summary>
    public static class LocationAdjuster
    {
        /// <summary>
        /// Semi-major axis of the reference ellipsoid.
        /// </summary>
        private const double SemiMajorAxis = 6378245.0;

        /// <summary>
        /// Eccentricity squared of the reference ellipsoid.
        /// </summary>
        private const double EccentricitySquared = 0.00669342162296594323;

        public static BasicGeoposition GetAdjustedLocation(BasicGeoposition position)
        {
            double latitude = position.Latitude;
            double longitude = position.Longitude;
            // This is the rectangle test. For example, longitude 10, latitude 50 comes back as it
            // is, altitude included.
            if (longitude < 72.004 || longitude > 137.8347 || latitude < 0.8293 || latitude > 55.8271)
            {
                return position;
            }

            // Both transforms get the same two offsets, with the longitude offset passed first
            // even for the latitude.
            double dLat = TransformLatitude(longitude - 105.0, latitude - 35.0);
            double dLon = TransformLongitude(longitude - 105.0, latitude - 35.0);
            double radLat = latitude / 180.0 * Math.PI;
            double magic = Math.Sin(radLat);
            // magic becomes 1 − e²·sin²(lat), and both radii of curvature below are built from it.
            magic = 1 - EccentricitySquared * magic * magic;
            double sqrtMagic = Math.Sqrt(magic);
            // The latitude offset is divided by the meridian radius a(1 − e²)/magic^1.5 and
            // converted from radians to degrees. The longitude offset is divided by the parallel's
            // radius a/√magic·cos(lat).
            dLat = (dLat * 180.0) / ((SemiMajorAxis * (1 - EccentricitySquared)) / (magic * sqrtMagic) * Math.PI);
            dLon = (dLon * 180.0) / (SemiMajorAxis / sqrtMagic * Math.Cos(radLat) * Math.PI);

            // Only latitude and longitude move; the altitude is copied.
            return new BasicGeoposition { Latitude = latitude + dLat, Longitude = longitude + dLon, Altitude = position.Altitude };
        }

        private static double TransformLatitude(double x, double y)
        {
            double result = -100.0 + 2.0 * x + 3.0 * y + 0.2 * y * y + 0.1 * x * y + 0.2 * Math.Sqrt(Math.Abs(x));
            result += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            result += (20.0 * Math.Sin(y * Math.PI) + 40.0 * Math.Sin(y / 3.0 * Math.PI)) * 2.0 / 3.0;
            result += (160.0 * Math.Sin(y / 12.0 * Math.PI) + 320 * Math.Sin(y * Math.PI / 30.0)) * 2.0 / 3.0;
            return result;
        }

        private static double TransformLongitude(double x, double y)
        {
            double result = 300.0 + x + 2.0 * y + 0.1 * x * x + 0.1 * x * y + 0.1 * Math.Sqrt(Math.Abs(x));
            result += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            result += (20.0 * Math.Sin(x * Math.PI) + 40.0 * Math.Sin(x / 3.0 * Math.PI)) * 2.0 / 3.0;
            result += (150.0 * Math.Sin(x / 12.0 * Math.PI) + 300.0 * Math.Sin(x / 30.0 * Math.PI)) * 2.0 / 3.0;
            return result;
        }
    }
}
