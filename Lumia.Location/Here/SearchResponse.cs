/*
 * Parses a search reply from a JSON stream and presents the results of its first view as one
 * address list: places first, then plain addresses. The Places, Addresses and Locations views are
 * rebuilt from the result list on each read, so indexing and counting redo that work every time.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Collections.Generic;
using Lumia.Location.Here.Primitives;
using Location = Lumia.Location.Here.Primitives.Location;

namespace Lumia.Location.Here
{
    [DataContract]
    public class SearchResponse : AbstractAddressList
    {
        /// <summary>
        /// A deserialization failure is caught and reported as false with a null value.
        /// </summary>
        public static bool TryParse(Stream stream, out SearchResponse value)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(SearchResponse));
                value = serializer.ReadObject(stream) as SearchResponse;
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        [DataMember(Name = "Response")]
        public Response Response { get; set; }

        public IReadOnlyList<IAddress> Places
        {
            get
            {
                return new PlacesList(Response.View[0].Results);
            }
        }

        public IReadOnlyList<IAddress> Addresses
        {
            get
            {
                return new AddressesList(Response.View[0].Results);
            }
        }

        public IReadOnlyList<ILocation> Locations
        {
            get
            {
                return new LocationList(Response.View[0].Results);
            }
        }

        public override IAddress this[int index]
        {
            get
            {
                if (0 <= index && index < Count)
                {
                    // With 2 places and 3 addresses, Count is 5, and index 3 falls past the
                    // places, giving Addresses[1].
                    if (index < Places.Count)
                    {
                        return Places[index];
                    }

                    return Addresses[index - Places.Count];
                }

                throw new ArgumentOutOfRangeException();
            }
        }

        public override int Count
        {
            get
            {
                // A result holding both a place and a location counts in both lists.
                return Places.Count + Addresses.Count;
            }
        }
    }
}
