/*
 * Describes a media item in a response: the same fields as MediaItem, plus a server identifier and
 * separate addresses for downloading and uploading the file.
 */
using System.Runtime.Serialization;
using Lumia.Sharing.StoryTeller.Server;

namespace Lumia.Sharing.StoryTeller.ResponseObjects {
    [DataContract]
    class MediaItemResponse {
        [DataMember(Name = "mid")]
        public string MediaId { get; set; }
        /// <summary>
        /// Comes from the serialized member _id, separate from mid, which fills MediaId.
        /// </summary>
        [DataMember(Name = "_id")]
        public string ServerId { get; set; }
        [DataMember(Name = "source")]
        public string DownloadUri { get; set; }          // url to download the media item
        [DataMember(Name = "upload")]
        public string UploadUri { get; set; }            // url to upload the media item
        [DataMember(Name = "mime")]
        public string MimeType { get; set; }
        [DataMember(Name = "size")]
        public long Size { get; set; }
        [DataMember(Name = "res")]
        public ResolutionData Resolution { get; set; }
    }
}
