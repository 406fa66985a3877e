/*
 * Maps a place from the JSON response: its id, its name and its location list, whose first entry
 * PlacesList reads.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Lumia.Location.Here.Primitives
{
    [DataContract]
    public class Place
    {
        [DataMember(Name = "PlaceId")]
        public String PlaceId { get; set; }

        [DataMember(Name = "Name")]
        public String Name { get; set; }

        [DataMember(Name = "Locations")]
        public List<Location> Locations { get; set; }
    }
}
