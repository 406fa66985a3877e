/*
 * Latitude and longitude pair from the JSON response, used for positions and map view corners.
 */
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class DisplayPosition
    {
        [DataMember(Name = "Latitude")]
        public double Latitude { get; set; }

        [DataMember(Name = "Longitude")]
        public double Longitude { get; set; }
    }
}
