/*
 * Describes one media file in a request: its identifier, MIME type, resolution and size, each
 * mapped to a short serialized member name.
 */
using System.Runtime.Serialization;
using Lumia.Sharing.StoryTeller.Server;

namespace Lumia.Sharing.StoryTeller.RequestObjects {
    [DataContract]
    class MediaItem {
        [DataMember(Name = "mid")]
        public string MediaId { get; set; }
        [DataMember(Name = "mime")]
        public string MimeType { get; set; }
        [DataMember(Name = "res")]
        public ResolutionData Resolution { get; set; }
        [DataMember(Name = "size")]
        public long Size { get; set; }
    }
}
