/*
 * Maps the map reference object of a location in the geocoder JSON response. It holds identifiers
 * for the reference, state, country and city, the side of street and a decimal spot value.
 */
using System;
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class MapReference
    {
        [DataMember(Name = "ReferenceId")]
        public String ReferenceId { get; set; }

        [DataMember(Name = "SideOfStreet")]
        public String SideOfStreet { get; set; }

        [DataMember(Name = "StateId")]
        public String StateId { get; set; }

        [DataMember(Name = "CountryId")]
        public String CountryId { get; set; }

        [DataMember(Name = "CityId")]
        public String CityId { get; set; }

        [DataMember(Name = "Spot")]
        public Decimal Spot { get; set; }
    }
}
