/*
 * Two corner positions from the JSON response, giving the box that a location's map view covers.
 */
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class MapView
    {
        [DataMember(Name = "TopLeft")]
        public DisplayPosition TopLeft { get; set; }

        [DataMember(Name = "BottomRight")]
        public DisplayPosition BottomRight { get; set; }
    }
}
