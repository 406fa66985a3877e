/*
 * Plain holder for one node in a tree of places: its date and count info, its parent, and its
 * child places.
 */
using System.Collections.Generic;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Places;

namespace Lumia.OneGallery.AppLogic.PlacesClustering
{
    class Place : IPlace
    {
        public IPlaceDateCount PlaceInfo { get; set; }
        public IPlace Parent { get; set; }
        public IList<IPlace> Children { get; set; }
    }
}
