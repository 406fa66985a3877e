using System.Runtime.Serialization;

namespace Lumia.Sharing.StoryTeller.RequestObjects {
    /// <summary>
    /// Refocusable image description; every field holds media identifiers rather than file data.
    /// </summary>
    [DataContract]
    class RefocusData {
        [DataMember(Name = "defaultimage")]
        public string DefaultImage { get; set; }    // media identifier of the image to show if client-side rendering is not possible
        [DataMember(Name = "colorpop")]
        public string ColorPop { get; set; }        // media identifier of the color pop image           
        [DataMember(Name = "allinfocus")]
        public string AllInFocus { get; set; }      // media identifier of the all in focus hero image   
        [DataMember(Name = "map")]
        public string Map { get; set; }
        [DataMember(Name = "images")]
        public string[] Images { get; set; }        // media identifier for the source images used to produce this refocusable image
    }
}
