/*
 * Collects, for each search result that carries a place, the first location of that place, and
 * serves those records as addresses.
 */
using System.Collections.Generic;
using Location = Lumia.Location.Here.Primitives.Location;

namespace Lumia.Location.Here
{
    public class PlacesList : AbstractAddressList
    {
        public PlacesList(IReadOnlyList<Primitives.Result> results)
        {
            this._locations = new List<Primitives.Location>();
            foreach (var result in results)
            {
                if (result.Place != null)
                    this._locations.Add(result.Place.Locations[0]);
            }
        }
    }
}
