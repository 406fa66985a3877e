/*
 * One view of the JSON response, with its type taken from the "_type" member, a numeric id and its
 * result list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class View
    {
        [DataMember(Name = "_type")]
        public string Type { get; set; }

        [DataMember(Name = "ViewId")]
        public Decimal ViewId { get; set; }

        [DataMember(Name = "Result")]
        public List<Result> Results { get; set; }
    }
}
