/*
 * Top-level response body from the JSON: metadata and the list of views that hold the results.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class Response
    {
        [DataMember(Name = "MetaInfo")]
        public MetaInfo MetaInfo { get; set; }

        [DataMember(Name = "View")]
        public List<View> View { get; set; }
    }
}
