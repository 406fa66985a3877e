/*
 * Keeps timeline items and a cached list of places for each zoom level. Refresh stores the items,
 * feeds each orphan item into a 21-level zoom tree and replaces the cache with the levels it
 * builds. GetPlaces then reads one level from that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Places;

namespace Lumia.OneGallery.AppLogic.PlacesClustering
{
    public class PlacesModel : NotifyPropertyChanged, IPlacesModel
    {
        private List<IPlace>[] _zoomLevels;

        public List<IPlace> GetPlaces(int zoomLevel)
        {
            if (_zoomLevels == null)
            {
                // Before the first Refresh there is no cache, so a new empty list is returned.
                return new List<IPlace>();
            }

            // Out-of-range levels are clamped to the nearest built level. With 21 levels, 25 gives
            // 20 and -3 gives 0.
            zoomLevel = Math.Max(0, Math.Min(zoomLevel, _zoomLevels.Length - 1));
            return _zoomLevels[zoomLevel];
        }

        private InitializationStatus _status;
        public InitializationStatus Status { get { return _status; } }

        private IList<ITimelineItem> _items;
        public IList<ITimelineItem> Items
        {
            get { return _items; }
            private set
            {
                if (_items != value)
                {
                    _items = value;
                    OnPropertyChanged("Items");
                }
            }
        }

        public void Refresh(IList<ITimelineItem> items)
        {
            this.Items = items;
            _status = InitializationStatus.Initializing;
            // The tree builds 21 lists, with index 0 being the coarsest level.
            var tree = new ZoomTree(21);
            foreach (var item in items)
            {
                // Only orphan items are placed, and the tree also drops those without a usable
                // location.
                var orphan = item as IOrphanTimelineItem;
                if (orphan != null)
                {
                    tree.Insert(orphan);
                }
            }
            _zoomLevels = tree.BuildZoomLevels();
            _status = InitializationStatus.Initialized;
        }
    }
}
