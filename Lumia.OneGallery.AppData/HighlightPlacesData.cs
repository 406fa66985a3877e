/*
 * Builds a list of highlighted places by clustering geotagged orphan timeline items that share a
 * location-key prefix. Refresh does the whole computation synchronously and replaces Items with a
 * new list. It then marks Status as Initialized. GroupLocation picks one representative coordinate
 * for each cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Places;

namespace Lumia.OneGallery.AppData
{
    public class HighlightPlacesData : NotifyPropertyChanged, IPlacesData
    {
        #region Public members

        public event StatusChangedEventHandler StatusChanged;
        public HighlightPlacesData()
        {
            _status = InitializationStatus.Uninitialized;
        }

        public InitializationStatus Status
        {
            get { return _status; }
            private set
            {
                // Listeners are notified only on a real change, so repeated Refresh calls raise
                // StatusChanged just once, on the first move from Uninitialized to Initialized.
                if (_status != value)
                {
                    _status = value;
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, new PlacesStatusChangedEventArgs
                        {
                            Status = value
                        });
                    }
                    OnPropertyChanged("Status");
                }
            }
        }

        public System.Collections.Generic.IList<IPlaceDateCount> Items
        {
            get
            {
                return _items;
            }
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
            // Only items with non-null, non-zero latitude and longitude take part, and groups with
            // a single item are dropped. Items are keyed by the first QuadKeyPrecision characters
            // of LocationId, so keys 12301230 and 1230123011 land together. Groups keep their
            // items in descending time order, so First() is the newest item and the groups come
            // out newest first.
            var groups =
            from i in items.OfType<IOrphanTimelineItem>()
            where
                i.Latitude != null && i.Latitude != 0 &&
                i.Longitude != null && i.Longitude != 0
            orderby i.Timestamp descending
            group i by i.LocationId.Substring(0, QuadKeyPrecision) into g
            where g.Count() > 1
            orderby g.First().Timestamp descending
            select g;

            var list = new List<IPlaceDateCount>();


            foreach (var group in groups)
            {
                var center = GroupLocation(group);

                var item = new PlaceDateCount
                {
                    LocationId = group.Key,
                    Count = group.Count(),
                    MaxDate = group.Max(i => i.Timestamp),
                    Latitude = center.Item1,
                    Longitude = center.Item2
                };
                list.Add(item);
            }

            // Items is assigned before Status, so a StatusChanged handler already sees the new
            // list.
            Items = list;
            Status = InitializationStatus.Initialized;
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Returns the member nearest the group's mean coordinate by squared degree distance, not
        /// the mean itself, and ties keep the earlier item. Example: (10,10), (10,12) and (10,20)
        /// average to (10,14), with squared distances 16, 4 and 36, so (10,12) is returned.
        /// </summary>
        private static Tuple<double, double> GroupLocation(IGrouping<string, IOrphanTimelineItem> group)
        {
            var avgLat = group.Average(i => i.Latitude).Value;
            var avgLon = group.Average(i => i.Longitude).Value;
            var nearest = group.Aggregate((closest, i) =>
            {
                if (closest == null ||
                    Math.Pow(i.Latitude.Value - avgLat, 2) + Math.Pow(i.Longitude.Value - avgLon, 2) <
                    Math.Pow(closest.Latitude.Value - avgLat, 2) + Math.Pow(closest.Longitude.Value - avgLon, 2))
                {
                    return i;
                }
                return closest;
            });
            return new Tuple<double, double>(nearest.Latitude.Value, nearest.Longitude.Value);
        }

        #endregion

        private InitializationStatus _status;
        private IList<IPlaceDateCount> _items;

        /// <summary>
        /// Prefix length of LocationId used as the clustering key in Refresh.
        /// </summary>
        private const int QuadKeyPrecision = 8;
    }
}
