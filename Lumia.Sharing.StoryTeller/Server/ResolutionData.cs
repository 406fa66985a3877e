/*
 * Carries a width and height as doubles, serialized as width and height.
 */
using System.Runtime.Serialization;

namespace Lumia.Sharing.StoryTeller.Server {
    [DataContract]
    class ResolutionData {
        [DataMember(Name = "width")]
        public double Width { get; set; }
        [DataMember(Name = "height")]
        public double Height { get; set; }
    }
}
