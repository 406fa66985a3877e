/*
 * Maps one location object of the geocoder JSON response: its identifiers, display position, map
 * view box, nested address and map reference. The list classes read its position, name and
 * address.
 */
using System;
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class Location
    {
        [DataMember(Name = "LocationId")]
        public String LocationId { get; set; }

        [DataMember(Name = "Name")]
        public String Name { get; set; }

        [DataMember(Name = "LocationType")]
        public String LocationType { get; set; }

        [DataMember(Name = "DisplayPosition")]
        public DisplayPosition DisplayPosition { get; set; }

        [DataMember(Name = "MapView")]
        public MapView MapView { get; set; }

        [DataMember(Name = "Address")]
        public Address Address { get; set; }

        [DataMember(Name = "MapReference")]
        public MapReference MapReference { get; set; }
    }
}
