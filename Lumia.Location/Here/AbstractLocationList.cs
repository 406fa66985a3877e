/*
 * Exposes geocoder location records as a read-only list of coordinates, built on each read from a
 * record's display position. Subclasses fill the protected list, and enumeration goes through the
 * indexer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lumia.Location.Here.Primitives;

namespace Lumia.Location.Here
{
    [DataContract]
    public abstract class AbstractLocationList : IReadOnlyList<ILocation>
    {
        protected List<Primitives.Location> _locations;

        /// <summary>
        /// Only the display position is kept; name, address and map view are dropped.
        /// </summary>
        protected static Location RecreateLocation(Primitives.Location location)
        {
            return new Location(location.DisplayPosition.Latitude, location.DisplayPosition.Longitude);
        }

        public virtual ILocation this[int index]
        {
            get { return RecreateLocation(_locations[index]); }
        }

        public virtual int Count
        {
            get { return _locations.Count; }
        }

        public IEnumerator<ILocation> GetEnumerator()
        {
            return new ResultLocationEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new ResultObjectEnumerator<ILocation>(this);
        }
    }
}
