/*
 * Collects the location record of each search result that has one, so results carrying only a
 * place are skipped, and serves those records as addresses.
 */
using System.Collections.Generic;
using Location = Lumia.Location.Here.Primitives.Location;

namespace Lumia.Location.Here
{
    public class AddressesList : AbstractAddressList
    {
        public AddressesList(IReadOnlyList<Primitives.Result> results)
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
