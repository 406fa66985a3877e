/*
 * Maps the address object of the geocoder JSON response, with each property bound to a member of
 * the same name. The additional data pairs are turned into a dictionary on demand. The country and
 * state names are looked up in that dictionary and are null when a key is absent.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class Address
    {
        [DataMember(Name = "Label")]
        public String Label { get; set; }

        [DataMember(Name = "Country")]
        public String Country { get; set; }

        [DataMember(Name = "State")]
        public String State { get; set; }

        [DataMember(Name = "County")]
        public String County { get; set; }

        [DataMember(Name = "City")]
        public String City { get; set; }

        [DataMember(Name = "District")]
        public String District { get; set; }

        [DataMember(Name = "Street")]
        public String Street { get; set; }

        [DataMember(Name = "HouseNumber")]
        public String HouseNumber { get; set; }

        [DataMember(Name = "PostalCode")]
        public String PostalCode { get; set; }

        [DataMember(Name = "AdditionalData")]
        public List<AdditionalDatum> AdditionalData { get; set; }

        /// <summary>
        /// The dictionary is built anew on each read, and an absent AdditionalData list gives an
        /// empty one. Dictionary.Add throws ArgumentException when the list repeats a key.
        /// </summary>
        public Dictionary<String, String> Additional
        {
            get
            {
                var dictionary = new Dictionary<string, string>();
                if (AdditionalData != null)
                {
                    foreach (var additional in AdditionalData)
                    {
                        dictionary.Add(additional.Key, additional.Value);
                    }
                }
                return dictionary;
            }
        }

        /// <summary>
        /// Returns the value under "CountryName", or null when that key is missing; the Country
        /// property is a separate member of the JSON.
        /// </summary>
        public String CountryName
        {
            get
            {
                String countryName = null;
                if (Additional.ContainsKey("CountryName"))
                {
                    countryName = Additional["CountryName"];
                }
                return countryName;
            }
        }

        /// <summary>
        /// Same lookup, using the "StateName" key.
        /// </summary>
        public String StateName
        {
            get
            {
                String stateName = null;
                if (Additional.ContainsKey("StateName"))
                {
                    stateName = Additional["StateName"];
                }
                return stateName;
            }
        }
    }
}
