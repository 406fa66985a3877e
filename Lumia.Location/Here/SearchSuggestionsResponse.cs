/*
 * Parses a suggestion reply from a JSON stream and exposes its "suggestions" array as a read-only
 * list of strings. Indexing, count and enumeration are all forwarded to the deserialized list.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Lumia.Location.Here
{
    [DataContract]
    public class SearchSuggestionsResponse : IReadOnlyList<String>
    {
        /// <summary>
        /// Failures during deserialization are caught and turned into false with a null value.
        /// </summary>
        public static bool TryParse(Stream stream, out SearchSuggestionsResponse value)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(SearchSuggestionsResponse));
                value = serializer.ReadObject(stream) as SearchSuggestionsResponse;
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// This property is private but is still filled by the serializer through the DataMember
        /// attribute. It stays null if the reply has no such member.
        /// </summary>
        [DataMember(Name = "suggestions")]
        private List<String> Suggestions { get; set; }

        public string this[int index]
        {
            get { return Suggestions[index]; }
        }

        public int Count
        {
            get { return Suggestions.Count; }
        }

        public IEnumerator<string> GetEnumerator()
        {
            return Suggestions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Suggestions.GetEnumerator();
        }
    }
}
