/*
 * Maps one result in a view of the JSON response: relevance, distance, match level and quality,
 * plus a location or a place. The list classes pick between these by checking for null.
 */
using System;
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class Result
    {
        [DataMember(Name = "Relevance")]
        public Decimal Relevance { get; set; }

        [DataMember(Name = "Distance")]
        public Decimal Distance { get; set; }

        [DataMember(Name = "MatchLevel")]
        public String MatchLevel { get; set; }

        [DataMember(Name = "MatchQuality")]
        public MatchQuality MatchQuality { get; set; }

        [DataMember(Name = "Location")]
        public Location Location { get; set; }

        [DataMember(Name = "Place")]
        public Place Place { get; set; }
    }
}
