/*
 * Response metadata from the JSON: a timestamp and next page information, both kept as raw
 * strings.
 */
using System;
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class MetaInfo
    {
        [DataMember(Name = "Timestamp")]
        public String Timestamp { get; set; }

        [DataMember(Name = "NextPageInformation")]
        public string NextPageInformation { get; set; }
    }
}
