using System;
using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.Common.Places;
using Lumia.Location;

namespace Lumia.OneGallery.AppLogic.PlacesClustering
{
    /// <summary>
    /// Tree node in the ZoomTree.
    /// </summary>
    class ZoomTreeNode
    {
        private readonly ZoomTreeArea _area;
        /// <summary>
        /// Holds the count-weighted mean position of every item under this node, not the geometric
        /// middle of the area.
        /// </summary>
        private ZoomTreeArea.XYCoords _centerCoords;
        private int _count;
        private readonly int _level;
        private DateTime _maxDate;
        private readonly ZoomTreeNode[] _children;

        public ZoomTreeNode(ZoomTreeArea area, int level)
        {
            _area = area;
            // This placeholder is overwritten by the first insert, so an empty node's center has
            // no meaning.
            _centerCoords = new ZoomTreeArea.XYCoords { MapX = 0.5, MapY = 0.5 };
            _count = 0;
            _level = level;
            _maxDate = DateTime.MinValue;
            _children = new ZoomTreeNode[ZoomTreeArea.MaxChildren];
        }

        /// <summary>
        /// Insert an item into the tree
        /// </summary>
        /// <param name="position">position of the item</param>
        /// <param name="timestamp">timestamp of the item</param>
        /// <param name="maxLevel">maximum zoom level to build in the tree</param>
        public bool Insert(QuadKeyLocation position, DateTime timestamp, int maxLevel)
        {
            return Insert(new ZoomTreeArea.XYCoords(position), timestamp, maxLevel);
        }

        /// <summary>
        /// Insert an item into given coordinates of this node
        /// </summary>
        private bool Insert(ZoomTreeArea.XYCoords coords, DateTime timestamp, int maxLevel)
        {
            if (!_area.Contains(coords))
            {
                // not our area
                return false;
            }

            // A node with one item keeps it inline and only splits once a second item arrives, so
            // single items never create deep chains.
            if (_count == 0)
            {
                // no items allocated yet
                _centerCoords = coords;
                _count = 1;
                _maxDate = timestamp;
                return true;
            }

            // At the deepest level items are merged into a running mean. For example, a center of
            // 0.2 with count 1 plus a new 0.4 gives (0.4+0.2)/2 = 0.3.
            if (_level >= maxLevel)
            {
                // max zoom level reached, combine the center coordinates with a weighted average
                var x = (coords.MapX + _count * _centerCoords.MapX);
                var y = (coords.MapY + _count * _centerCoords.MapY);
                ++_count;
                x = x / _count;
                y = y / _count;
                if (timestamp.CompareTo(_maxDate)>0)
                {
                    _maxDate = timestamp;
                }
                _centerCoords = new ZoomTreeArea.XYCoords { MapX = x, MapY = y };
                return true;
            }

            // Before the first split the stored single item has to go down too, or the children's
            // totals would miss it.
            if (_count == 1)
            {
                // this node has only one element, which has to be pushed down into a child
                // as well, since the value is known to be inside this area.
                InsertIntoChild(_centerCoords, _maxDate, maxLevel);
            }

            InsertIntoChild(coords, timestamp, maxLevel);

            // set the new avarage, then calculate it based on all children
            _centerCoords = ChildrensAverageCoords();
            _count = ChildrensTotalCount();
            _maxDate = ChildrensMaxDate();
            return true;
        }

        private void InsertIntoChild(ZoomTreeArea.XYCoords coords, DateTime timestamp, int maxLevel)
        {
            var childIndex = _area.ChildIndex(coords);
            // Children are created lazily, so null slots mean empty quadrants.
            if (_children[childIndex] == null)
            {
                // create a new child tree node
                _children[childIndex] = new ZoomTreeNode(_area.ChildArea(childIndex), _level+1);
            }
            _children[childIndex].Insert(coords, timestamp, maxLevel);
        }

        private ZoomTreeArea.XYCoords ChildrensAverageCoords()
        {
            double x = 0.0;
            double y = 0.0;
            int total = 0;
            // calculates weighted average from the children
            foreach (var child in _children.Where(c => c != null))
            {
                var count = child._count;
                total += count;
                x += count * child._centerCoords.MapX;
                y += count * child._centerCoords.MapY;
            }
            // Guards against division by zero; total is at least 1 after any insert, since a child
            // always takes the item.
            if (total != 0)
            {
                // weighted average
                x /= total;
                y /= total;
            }
            return new ZoomTreeArea.XYCoords { MapX = x, MapY = y };
        }

        private int ChildrensTotalCount()
        {
            int count = 0;
            foreach (var child in _children)
            {
                if (child != null)
                {
                    count += child._count;
                }
            }
            return count;
        }

        private DateTime ChildrensMaxDate()
        {
            var maxDate = DateTime.MinValue;
            foreach (var child in _children)
            {
                if (child != null && child._maxDate.CompareTo(maxDate)>0)
                {
                    maxDate = child._maxDate;
                }
            }
            return maxDate;
        }

        /// <summary>
        /// Build the zoom levels recursively from this node on
        /// </summary>
        /// <param name="numLevels">level where to stop</param>
        /// <returns>list of IPlaces for each zoom level, from lowest to highest</returns>
        public List<IPlace>[] BuildZoomLevels(int numLevels)
        {
            // Builds breadth-first, one level per pass, linking each place to its parent from the
            // level above.
            var ret = new List<IPlace>[numLevels];

            var work = new List<WorkItem> { new WorkItem { Parent = null, Subnodes = _children, PlaceInfo = MakePlaceInfo(0) } };

            for (int level = 0; level < numLevels; ++level)
            {
                var workOnThisLevel = new List<WorkItem>();
                var nodesAtThisLevel = new List<IPlace>();
                foreach (var item in work)
                {
                    // An empty root (no located items) gives a count of zero, so every level comes
                    // out as an empty list.
                    if (item.PlaceInfo.Count > 0)
                    {
                        // valid data
                        var place = item.ToPlace();
                        if (place.Parent != null)
                        {
                            place.Parent.Children.Add(place);
                        }
                        nodesAtThisLevel.Add(place);
                        AddKidsToWorkQueue(item, workOnThisLevel, place, level);
                    }
                }
                ret[level] = nodesAtThisLevel;
                work = workOnThisLevel;
            }

            return ret;
        }

        private static void AddKidsToWorkQueue(WorkItem item, List<WorkItem> workQueue, Place parentPlace, int zoomLevel)
        {
            bool hasChildren = false;
            foreach (var sub in item.Subnodes)
            {
                if (sub != null)
                {
                    hasChildren = true;
                    workQueue.Add(new WorkItem { Parent = parentPlace, Subnodes = sub._children, PlaceInfo = sub.MakePlaceInfo(zoomLevel) });
                }
            }
            // A leaf is carried down unchanged, so its place is repeated at every finer level and
            // each level stays complete.
            if (!hasChildren)
            {
                // no children, redo this level
                workQueue.Add(new WorkItem { Parent = parentPlace, Subnodes = item.Subnodes, PlaceInfo = item.PlaceInfo });
            }
        }

        private IPlaceDateCount MakePlaceInfo(int zoomLevel)
        {
            // Position and key come from the weighted center, so a place marker sits at the mean
            // of its photos.
            var quadKey = new QuadKeyLocation(_centerCoords.ToLocation());
            return new PlaceDateCount
            {
                // quad keys at coarsest zoom level have 1 character, etc
                LocationId = quadKey.QuadKey.Substring(0, zoomLevel+1),
                Count = _count,
                MaxDate = _maxDate,
                Latitude = quadKey.Latitude,
                Longitude = quadKey.Longitude,
            };
        }

        #region WorkItem class

        private class WorkItem
        {
            public Place Parent { private get; set; }
            public ZoomTreeNode[] Subnodes { get; set; }
            public IPlaceDateCount PlaceInfo { get; set; }

            public Place ToPlace()
            {
                return new Place
                {
                    PlaceInfo = this.PlaceInfo,
                    Parent = this.Parent,
                    Children = new List<IPlace>(),
                };
            }
        }
        #endregion

    }
}
