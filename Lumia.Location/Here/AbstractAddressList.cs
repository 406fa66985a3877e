/*
 * Exposes geocoder location records as a read-only list of addresses, turning a record into a new
 * Address only when an item is read. Subclasses either fill the protected list or override the
 * indexer and Count. Both enumerators walk the list through that indexer, so overrides are
 * honoured.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lumia.Location.Here.Primitives;
using Location = Lumia.Location.Here.Primitives.Location;

namespace Lumia.Location.Here
{
    [DataContract]
    public abstract class AbstractAddressList : IReadOnlyList<IAddress>
    {
        protected List<Primitives.Location> _locations;

        /// <summary>
        /// Maps the nested record fields onto Address, taking County as Region and taking the
        /// country and state names from the additional data.
        /// </summary>
        protected static Address RecreateAddress(Primitives.Location location)
        {
            return new Address {
                City = location.Address.City,
                Country = location.Address.CountryName,
                Name = location.Name,
                PostalCode = location.Address.PostalCode,
                Region = location.Address.County,
                State = location.Address.StateName,
                Street = location.Address.Street,
                StreetNumber = location.Address.HouseNumber
            };
        }

        public virtual IAddress this[int index]
        {
            get { return RecreateAddress(_locations[index]); }
        }

        public virtual int Count
        {
            get { return _locations.Count; }
        }

        public IEnumerator<IAddress> GetEnumerator()
        {
            return new ResultAddressEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new ResultObjectEnumerator<IAddress>(this);
        }
    }
}
