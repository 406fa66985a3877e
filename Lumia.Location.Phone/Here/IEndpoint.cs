using System.IO;
using System.Threading.Tasks;
using Lumia.Location.Here;

namespace Lumia.Location.Phone.Here
{
    /// <summary>
    /// Client specification for a remote geocoding service endpoint
    /// </summary>
    public interface IEndpoint
    {
        /// <summary>
        /// Sends an HTTP request to fetch geocoding results
        /// </summary>
        /// <param name="request">A geocoding service query</param>
        /// <returns>Query results as a stream for the client to parse</returns>
        Task<Stream> Send(AbstractRequest request);
    }
}
