using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Places;
using Lumia.Location;
using System.Collections.Generic;

namespace Lumia.OneGallery.AppLogic.PlacesClustering
{
    /// <summary>
    /// Tree of tree nodes for constructing zoom levels
    /// </summary>
    internal class ZoomTree
    {
        private readonly int _numLevels;
        private readonly ZoomTreeNode _root;

        public ZoomTree(int numLevels)
        {
            _numLevels = numLevels;
            _root = new ZoomTreeNode(new ZoomTreeArea(), 0);
        }

        /// <summary>
        /// Insert a new item into the tree
        /// </summary>
        /// <returns>true if successful</returns>
        public bool Insert(IOrphanTimelineItem item)
        {
            // Items with no coordinates, or exactly 0,0, are treated as having no location and
            // never appear as places.
            if (item.Latitude == null || item.Longitude == null ||
                item.Latitude == 0 && item.Longitude == 0)
            {
                // no valid location, ignore this item
                return false;
            }
            var quadKey = new QuadKeyLocation(item.Latitude.Value, item.Longitude.Value);
            // The finest level index is numLevels-1, so levels run from 0 to 20 for 21 levels.
            return _root.Insert(quadKey, item.Timestamp, _numLevels-1);
        }

        /// <summary>
        /// Build the zoom levels based on the inserted items
        /// </summary>
        /// <returns>list of IPlace objects for each zoom level, ordered with the coarsest zoom level first</returns>
        public List<IPlace>[] BuildZoomLevels()
        {
            // The array length equals the level count given to the constructor.
            return _root.BuildZoomLevels(_numLevels);
        }
    }
}
