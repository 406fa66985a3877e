/*
 * Carries a coordinate pair, serialized under the short member names lat and lon.
 */
using System.Runtime.Serialization;

namespace Lumia.Sharing.StoryTeller.RequestObjects {
    [DataContract]
    class LocationData {
        [DataMember(Name = "lat")]
        public double Latitude { get; set; }
        [DataMember(Name = "lon")]
        public double Longitude { get; set; }
    }
}
