namespace Lumia.Location
{
    using System;
    using System.Text;

    /// <summary>
    /// Class for working with the quadkey system used by Bing Maps.
    /// </summary>
    /// <remarks>
    /// More information about the quadkey system can be found at
    /// http://msdn2.microsoft.com/en-us/library/bb259689.aspx
    /// </remarks>
    public class QuadKeyLocation : Location, IQuadKeyLocation
    {
        /// <summary>
        /// Number of digits in the quad key
        /// 23 is the max number of digits used in the Windows Phone OS
        /// </summary>
        public const int Digits = 20;

        /// <summary>
        /// Maximum latitude (when used with Mercator projection)
        /// </summary>
        public const double MaxLatitude = 85.05112878;

        /// <summary>
        /// Minimum latitude (when used with Mercator projection)
        /// </summary>
        public const double MinLatitude = -85.05112878;

        private string _quadKey;

        /// <summary>
        /// Gets the quadkey that represents this location.
        /// </summary>
        public string QuadKey
        {
            get
            {
                // Computed at Digits length on first read, then cached.
                if (_quadKey == null)
                {
                    _quadKey = CalculateQuadKey(Latitude, Longitude, Digits);
                }

                return _quadKey;
            }
        }

        public QuadKeyLocation(ILocation location) : base(location.Latitude, location.Longitude)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuadKeyLocation"/> class.
        /// </summary>
        /// <param name="latitude">Latitude</param>
        /// <param name="longitude">Longitude</param>
        public QuadKeyLocation(double latitude, double longitude) : base (latitude, longitude)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuadKeyLocation"/> class.
        /// </summary>
        /// <param name="quadKey">Quad Key</param>
        public QuadKeyLocation(string quadKey)
        {
            int tileX = 0;
            int tileY = 0;
            int i;
            // The first character carries the most significant bit of both tile indices.
            for (i = quadKey.Length; i > 0; i--)
            {
                int mask = 1 << (i - 1);
                switch (quadKey[quadKey.Length - i])
                {
                    // Each digit encodes its x bit plus twice its y bit.
                    case '0':
                        break;

                    case '1':
                        tileX |= mask;
                        break;

                    case '2':
                        tileY |= mask;
                        break;

                    case '3':
                        tileX |= mask;
                        tileY |= mask;
                        break;

                    default:
                        throw new ArgumentException("An invalid character was found in the quadkey.");
                }
            }

            // Pixel coordinates of the tile's top-left corner, so the decoded location is the
            // tile's northwest corner, not its centre. For example, key "1" gives tileX 1, pixelX
            // 256 and mapSize 512, so x is 0 and the point is (85.05, 0).
            int pixelX = tileX * 256;
            int pixelY = tileY * 256;
            // The map is 256 pixels wide at one tile and doubles per digit. An empty key leaves
            // mapSize at 256 and decodes to (85.05, -180).
            double mapSize = (uint)256 << quadKey.Length;

            var x = (Math.Min(Math.Max(pixelX, 0), mapSize - 1) / mapSize) - 0.5;
            var y = 0.5 - (Math.Min(Math.Max(pixelY, 0), mapSize - 1) / mapSize);

            Latitude = 90 - ((360 * Math.Atan(Math.Exp((-y * 2 * Math.PI)))) / Math.PI);
            Longitude = 360 * x;
        }

        /// <summary>
        /// Calculates a quad key from a given location.
        /// </summary>
        /// <param name="latitude">Latitude</param>
        /// <param name="longitude">Longitude</param>
        /// <param name="digits">Number of digits in the quad key</param>
        /// <returns>A quad key</returns>
        public static string CalculateQuadKey(double latitude, double longitude, int digits = Digits)
        {
            // The clamp keeps sinLatitude below 1 in magnitude, otherwise the logarithm below
            // would be infinite.
            latitude = Math.Min(Math.Max(latitude, MinLatitude), MaxLatitude);
            longitude = Math.Min(Math.Max(longitude, -180), 180);

            var x = (longitude + 180) / 360;
            var sinLatitude = Math.Sin(Location.DegreesToRadians(latitude));
            var y = 0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (Math.PI * 4);

            // size is 2^(8 + digits), so digits must stay at or below 22 to fit a positive int.
            var size = 256 << digits;
            // Adding 0.5 rounds to the nearest pixel, and the clamp keeps longitude 180 (x = 1) in
            // the last tile.
            var tileX = (int)(Math.Min(Math.Max((x * size) + 0.5, 0d), (double)(size - 1)) / 256d);
            var tileY = (int)(Math.Min(Math.Max((y * size) + 0.5, 0d), (double)(size - 1)) / 256d);
            var quadKey = new StringBuilder();

            for (var i = digits; i > 0; i--)
            {
                // The character arithmetic gives '0' to '3' as x bit plus twice y bit.
                var digit = '0';
                var mask = 1 << (i - 1);
                if ((tileX & mask) != 0)
                {
                    digit++;
                }

                if ((tileY & mask) != 0)
                {
                    digit++;
                    digit++;
                }

                quadKey.Append(digit);
            }

            return quadKey.ToString();
        }
    }
}
