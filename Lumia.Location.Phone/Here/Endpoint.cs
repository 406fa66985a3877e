using System.IO;
using System.Net;
using System.Threading.Tasks;
using Lumia.Location.Here;

namespace Lumia.Location.Phone.Here
{
    /// <summary>
    /// A remote geocoding service request issuer
    /// </summary>
    public class Endpoint: IEndpoint
    {
        /// <summary>
        /// Sends an HTTP request to the service
        /// </summary>
        /// <param name="request">A geocoding service query</param>
        /// <returns>Query results as a stream for the client to parse</returns>
        public async Task<Stream> Send(AbstractRequest request)
        {
            // Headers are copied one by one from the request onto the HTTP request.
            var httpRequest = WebRequest.CreateHttp(request.ToUri());
            foreach (var name in request.Headers.Keys)
            {
                httpRequest.Headers[name] = request.Headers[name];
            }
            var response = await httpRequest.GetResponseAsync();
            // The caller owns the returned stream and must dispose it; a failed HTTP status
            // surfaces as an exception from GetResponseAsync.
            return response.GetResponseStream();
        }
    }
}
