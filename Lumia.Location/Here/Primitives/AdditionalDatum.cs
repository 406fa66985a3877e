/*
 * One key and value pair from an address's additional data list in the JSON response.
 */
using System.Runtime.Serialization;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class AdditionalDatum
    {
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
