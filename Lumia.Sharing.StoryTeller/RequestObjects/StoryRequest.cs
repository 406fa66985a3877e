using System;
using System.Runtime.Serialization;

namespace Lumia.Sharing.StoryTeller.RequestObjects {
    /// <summary>
    /// A story as it is created or updated on the service; members left null are not changed.
    /// </summary>
    [DataContract]
    class StoryRequest {
        [DataMember(Name = "sid", EmitDefaultValue = false)]
        public string StoryId { get; set; }         // client side unique identifier for the story

        [DataMember(Name = "caption", EmitDefaultValue = false)]
        public string Caption { get; set; }

        [DataMember(Name = "hero", EmitDefaultValue = false)]
        public string HeroImageId { get; set; }     // media identifier of hero image

        [DataMember(Name = "private", EmitDefaultValue = false)]
        public string PrivateContent { get; set; }  // "yes" or "no"

        [DataMember(Name = "languagecode", EmitDefaultValue = false)]
        public string LanguageCode { get; set; }    // IETF language tag
    }

    /// <summary>
    /// An item of a story: one photo or video.
    /// </summary>
    [DataContract]
    class StoryItem {
        [DataMember(Name = "_id", EmitDefaultValue = false)]
        public string StorageId { get; set; }       // server side identifier, once the item is added

        [DataMember(Name = "iid")]
        public string ItemId { get; set; }          // client side identifier of the item

        [DataMember(Name = "time")]
        public long Time { get; set; }              // capture time, milliseconds since 1970 (UTC)
    }
}
