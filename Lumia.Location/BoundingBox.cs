using System;
using System.Collections.Generic;

namespace Lumia.Location
{
    /// <summary>
    /// Provides a class that represents a bounding box (i.e. a rectangle) used for map location calculations.
    /// </summary>
    public class BoundingBox : IBoundingBox
    {
        /// <summary>
        /// Gets a <see cref="ILocation">Location</see> referring to the top left (i.e. north-west) corner.
        /// </summary>
        public ILocation TopLeft
        {
            get
            {
                return new Location(_top, _left);
            }
        }

        /// <summary>
        /// The highest latitude a location may have.
        /// </summary>
        public const double MaxTop = 85.0;

        /// <summary>
        /// Gets a <see cref="ILocation">Location</see> referring to the bottom right (i.e. south-east) corner.
        /// </summary>
        public ILocation BottomRight
        {
            get
            {
                return new Location(_bottom, _right);
            }
        }

        /// <summary>
        /// The lowest latitude a location may have.
        /// </summary>
        public const double MaxBottom = -85.0;

        /// <summary>
        /// Gets a <see cref="ILocation">Location</see> referring to the center.
        /// </summary>
        public ILocation Center
        {
            get
            {
                // A box across the date line has left east of right, so its middle is half way
                // round the globe from the plain average.
                var longitude = (_left + _right) / 2;
                if (_left > _right)
                    longitude += longitude > 0 ? -180 : 180;
                return new Location((_top + _bottom) / 2, longitude);
            }
        }

        /// <summary>
        /// Top starts at the lowest allowed latitude and bottom at the highest, so the first
        /// location always replaces both.
        /// </summary>
        private double _top = MaxBottom;

        private double _left;

        private double _bottom = MaxTop;

        private double _right;


        /// <summary>
        /// Constructs a new <see cref="BoundingBox" />.
        /// </summary>
        /// <param name="locations">A collection of locations to apply to the bounding box. Must be at least 2 locations and have valid latitude and longitude coordinates.</param>
        /// <exception cref="BoundingBoxException">Thrown when a location with invalid latitude or longitude coordinates is included or the collection has too few (&lt; 2) items.</exception>
        public BoundingBox(IReadOnlyList<ILocation> locations)
        {
            // Fewer than two points give no span to measure, so they are rejected before any work.
            if(locations.Count < 2)
                throw new BoundingBoxException(locations.Count);

            var longitudes = new double[locations.Count];

            // Calculate top/bottom and longitudes
            for (var i = 0; i < locations.Count; i++)
            {
                // Latitudes beyond ±85 are rejected, which keeps the box inside the range of a
                // Mercator map.
                if (MaxTop < locations[i].Latitude || MaxBottom > locations[i].Latitude)
                    throw new BoundingBoxException(locations[i]);
                if (locations[i].Latitude > _top)
                    _top = locations[i].Latitude;
                if (locations[i].Latitude < _bottom)
                    _bottom = locations[i].Latitude;
                // Shifting by 180 moves longitudes into 0..360, so sorting and gap arithmetic
                // never handle negative values.
                longitudes[i] = locations[i].Longitude + 180;
            }

            Array.Sort(longitudes);

            // The first candidate is the box that does not cross the date line. It runs from the
            // smallest to the largest longitude, and the wrap-around gap between them is the one
            // left outside.
            var maxSpan = SubtractAndRoundTo360(longitudes[0], longitudes[longitudes.Length - 1]);
            _left = longitudes[0];
            _right = longitudes[longitudes.Length - 1];

            // The box is taken to be the complement of the widest gap between neighbouring
            // longitudes. Example: -170 and 170 shift to 10 and 350. The gap 350→10 is 20 degrees,
            // while the gap 10→350 is 340 degrees. The widest gap is therefore inside the pair, so
            // left becomes 350 (170) and right becomes 10 (-170), and the box crosses the date
            // line.
            for (var i = 1; i < longitudes.Length; i++)
            {
                var span = SubtractAndRoundTo360(longitudes[i], longitudes[i - 1]);
                if (span > maxSpan)
                {
                    maxSpan = span;
                    _left = longitudes[i];
                    _right = longitudes[i - 1];
                }
            }

            // The shift is undone, so when the box crosses the date line left can be greater than
            // right.
            _left -= 180;
            _right -= 180;
        }

        /// <summary>
        /// Returns a minus b as an eastward distance in the range 0..360, for inputs already in
        /// that range.
        /// </summary>
        private static double SubtractAndRoundTo360(double a, double b)
        {
            var result = a - b;
            if (result < 0)
                result += 360;
            return result;
        }
    }
}
