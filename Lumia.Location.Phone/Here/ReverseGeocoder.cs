using System.Threading.Tasks;
using Lumia.Location.Here;

namespace Lumia.Location.Phone.Here
{
    /// <summary>
    /// The address book's lookup through the geocoding service.
    /// </summary>
    public static class ReverseGeocoder
    {
        /// <summary>
        /// A lookup that sends a reverse geocode request for the location and gives the first
        /// address of the answer, or null when there is none.
        /// </summary>
        public static AddressBook.QueryAddress Query(IEndpoint endpoint, Configuration configuration)
        {
            return async location =>
            {
                using (var stream = await endpoint.Send(new ReverseGeocodeRequest(configuration, location)))
                {
                    ReverseGeocodeResponse response;
                    return ReverseGeocodeResponse.TryParse(stream, out response) && response.Count > 0 ? response[0] : null;
                }
            };
        }
    }
}
