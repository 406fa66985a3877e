using System;
using Lumia.Location;

namespace Lumia.OneGallery.AppLogic.PlacesClustering
{
    /// <summary>
    /// Data structure describing an area in a ZoomTreeNode (all inside rectangular area).
    /// No more than 4 children are allowed.
    /// </summary>
    internal class ZoomTreeArea
    {
        /// <summary>
        /// Maximum number of children allowed for a ZoomTreeNode with this area
        /// </summary>
        public const int MaxChildren = 4;

        // note: y grows downwards, so TopLeft is at smaller y than BottomRight
        private XYCoords _topLeft;
        private XYCoords _bottomRight;

        private ZoomTreeArea(XYCoords topLeft, XYCoords bottomRight)
        {
            _topLeft = topLeft;
            _bottomRight = bottomRight;
        }

        /// <summary>
        /// Construct an empty area covering the whole map (XYCoords 0, 0 .. 1, 1)
        /// </summary>
        public ZoomTreeArea()
        {
            // The root covers the whole projected map, so every clamped coordinate falls inside
            // it.
            _topLeft = new XYCoords { MapX = 0.0, MapY = 0.0 };
            _bottomRight = new XYCoords { MapX = 1.0, MapY = 1.0 };
        }

        /// <summary>
        /// Does this area contain giving XYCoords
        /// </summary>
        public bool Contains(XYCoords coords)
        {
            // Edges are inclusive, so a point on a shared border lies in both neighbours;
            // ChildIndex decides which one gets it.
            return (coords.MapX >= _topLeft.MapX &&
                    coords.MapX <= _bottomRight.MapX &&
                    coords.MapY >= _topLeft.MapY &&
                    coords.MapY <= _bottomRight.MapY);
        }

        /// <summary>
        /// Get the index of the child for given xy coordinates
        /// </summary>
        public int ChildIndex(XYCoords coords)
        {
            // 0 1
            // 2 3
            int ret = 0;
            // A point exactly on the midline goes to the top or left child, because the comparison
            // is strict.
            if (coords.MapY > (_topLeft.MapY + _bottomRight.MapY) / 2)
            {
                ret = 2;
            }
            if (coords.MapX > (_topLeft.MapX + _bottomRight.MapX) / 2)
            {
                ++ret;
            }
            return ret;
        }

        /// <summary>
        /// Return the child area for given index (0 = top left, 1 = top right, etc)
        /// </summary>
        public ZoomTreeArea ChildArea(int childIndex)
        {
            var midX = (_topLeft.MapX + _bottomRight.MapX) / 2;
            var midY = (_topLeft.MapY + _bottomRight.MapY) / 2;

            // XYCoords is a struct, so the copy can be narrowed without changing this area.
            var ret = new ZoomTreeArea(_topLeft, _bottomRight);
            if (childIndex < 2)
            {
                // top row, reduce the bottom coordinate
                ret._bottomRight.MapY = midY;
            }
            else
            {
                // bottom row, increase the top coordinate
                ret._topLeft.MapY = midY;
            }

            // Bit 0 of the index selects the column and bit 1 the row, matching the layout in
            // ChildIndex.
            if ((childIndex & 1) != 0)
            {
                // right side, increase the left coordinate
                ret._topLeft.MapX = midX;
            }
            else
            {
                // left side, reduce the right coordinate
                ret._bottomRight.MapX = midX;
            }

            return ret;
        }

        #region Coordinate helpers

        /// <summary>
        /// Internal helper struct for storing coordinates in another coordinate system for easier comparisons
        /// </summary>
        internal struct XYCoords
        {
            public double MapX;
            public double MapY;

            /// <summary>
            /// Maps a location to the unit square with Web Mercator, where X comes from longitude
            /// and Y from latitude.
            /// </summary>
            public XYCoords(ILocation location)
            {
                // limit the latitude to calculateable range
                double latitude = Math.Min(Math.Max(location.Latitude, QuadKeyLocation.MinLatitude), QuadKeyLocation.MaxLatitude);

                // normalize longitude between -180..180 degrees,
                // to ensure quad key won't have too high values for 180.000000001 -degree longitude
                double longitude = Math.Min(Math.Max(location.Longitude, -180.0), 180.0);

                // calculate the XY coordinates (x-axis goes [0.0 .. 1.0] left to right, y-axis [0.0 .. 1.0] up to down.)
                // http://msdn.microsoft.com/en-us/library/bb259689.aspx
                double latRad = Math.PI * latitude / 180.0;
                double sinLatRad = Math.Sin(latRad);

                MapX = (longitude + 180) / 360.0;
                // The equator gives 0.5; at the clamp latitude of about 85.05 degrees Y reaches
                // about 0, and it would grow without bound at the poles.
                MapY = 0.5 - Math.Log((1 + sinLatRad) / (1 - sinLatRad)) / (4 * Math.PI);
            }

            /// <summary>
            /// Convert back to Location. Creates new Location object, so use sparingly.
            /// </summary>
            public ILocation ToLocation()
            {
                // calculate back the location coordinates from map x and y
                // http://msdn.microsoft.com/en-us/library/bb259689.aspx
                var longitude = 360.0 * MapX - 180;
                // Inverse of the projection above: MapY 0.5 gives latitude 0 and MapX 0.5 gives
                // longitude 0.
                var latitude = 90.0 - 360.0 * Math.Atan(
                      Math.Exp((2.0 * MapY - 1.0) * Math.PI)) / Math.PI;

                return new Location.Location(latitude, longitude);
            }
        }

        #endregion
    }
}
