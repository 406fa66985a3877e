/*
 * Represents one item of a story response, holding its server and item identifiers, a numeric
 * time, its media entries and a list of uploaded strings.
 */
using System.Runtime.Serialization;

namespace Lumia.Sharing.StoryTeller.ResponseObjects {
    [DataContract]
    class StoryItemResponse {
        [DataMember(Name = "_id")]
        public string ServerId { get; set; }
        [DataMember(Name = "iid")]
        public string ItemId { get; set; }
        [DataMember(Name = "time")]
        public long Time { get; set; }
        [DataMember(Name = "media")]
        public MediaItemResponse[] Media { get; set; }
        [DataMember(Name = "uploaded")]
        public string[] Uploaded { get; set; }
    }
}
