/*
 * Maps the match quality object of a geocoder result, with one decimal score each for country,
 * state, county, city, district and name, as the JSON response gives them.
 */
using System;
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class MatchQuality
    {
        [DataMember(Name = "Country")]
        public Decimal Country { get; set; }

        [DataMember(Name = "State")]
        public Decimal State { get; set; }

        [DataMember(Name = "County")]
        public Decimal County { get; set; }

        [DataMember(Name = "City")]
        public Decimal City { get; set; }

        [DataMember(Name = "District")]
        public Decimal District { get; set; }

        [DataMember(Name = "Name")]
        public Decimal Name { get; set; }
    }
}
