/*
 * Collects the location record of each search result that has one, skipping results without one,
 * and serves them as coordinate points taken from their display positions.
 */
using System.Collections.Generic;
using Lumia.Location.Here.Primitives;
using Location = Lumia.Location.Here.Primitives.Location;

namespace Lumia.Location.Here
{
    public class LocationList : AbstractLocationList
    {
        public LocationList(IReadOnlyList<Result> results)
        {
            this._locations = new List<Primitives.Location>();
            foreach (var result in results)
            {
                if (result.Location != null)
                    this._locations.Add(result.Location);
            }
        }
    }
}
