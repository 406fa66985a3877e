/*
 * Holds a story record with its identifiers, addresses, caption, language and items, and exposes
 * the serialized status string as a typed enum. The status stays text for serialization, while
 * callers use UploadStatus, which converts in both directions.
 */
using System;
using System.Runtime.Serialization;

namespace Lumia.Sharing.StoryTeller.ResponseObjects {
    [DataContract]
    class StoryResponse {
        [DataMember(Name = "_id")]
        public string ServerId { get; set; }        // server side unique identifier for the story
        [DataMember(Name = "sid")]
        public string StoryId { get; set; }         // client side unique identifier for the story
        [DataMember(Name = "shorturl")]
        public string ShortUri { get; set; }        // website URI for the story in short-form
        [DataMember(Name = "url")]
        public string Uri { get; set; }             // website URI for the story
        [DataMember(Name = "cre")]
        public DateTime CreationTime { get; set; }
        [DataMember(Name = "hero")]
        public string HeroImageId { get; set; }     // media identifier of hero image
        [DataMember(Name = "caption")]
        public string Caption { get; set; }
        [DataMember(Name = "private")]
        public string PrivateContent { get; set; }
        [DataMember(Name = "languagecode")]
        public string LanguageCode { get; set; }    // IETF language tag 
        /// <summary>
        /// Private, yet still serialized because of the DataMember attribute; only UploadStatus
        /// reads or writes it.
        /// </summary>
        [DataMember(Name = "status")]
        private string Status { get; set; }
        [DataMember(Name = "items")]
        public StoryItemResponse[] Items { get; set; }
        [DataMember(Name = "statustime")]
        public DateTime StatusTime { get; set; }

        public StoryStatus UploadStatus {
            get {
                try {
                    // Enum.Parse is case sensitive here, so "ok" parses but "OK" throws and yields
                    // unknown; a null status also throws and yields unknown.
                    return (StoryStatus)Enum.Parse(typeof(StoryStatus), Status);
                }
                catch (Exception) {
                    return StoryStatus.unknown;
                }
            }
            set {
                // GetName stores the member name, so uploading becomes "uploading".
                Status = Enum.GetName(typeof(StoryStatus), value);
            }
        }

        /// <summary>
        /// Orders stories by the client-side identifier, comparing characters ordinally; a null
        /// other throws.
        /// </summary>
        public int CompareTo(StoryResponse other) {
            return string.CompareOrdinal(StoryId, other.StoryId);
        }

        public override string ToString() {
            return StoryId + " " + ServerId;
        }

        public enum StoryStatus {
            ok,
            uploading,
            removed,
            unknown
        }
    }
}
