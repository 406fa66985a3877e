using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace Lumia.Sharing.ServerClient
{
    /// <summary>
    /// Serverclient side base class.
    /// </summary>
    public abstract class ServerClientBase
    {
        /* Json media type */
        protected const string JsonMediaType = "application/json";

        /* Used in pinging the service */
        private const string PingParameters = "health";

        /// <summary>
        /// Http filter.
        /// </summary>
        protected IHttpFilter HttpFilter { get; set; }

        /// <summary>
        /// Construct ServerClientBase.
        /// </summary>
        protected ServerClientBase()
        {
        }
        
        /// <summary>
        /// Construct ServerClientBase.
        /// </summary>
        /// <param name="baseUri">Base URI for the service</param>
        /// <param name="httpFilter">Custom HttpFilter implementation to use</param>
        /// <param name="productId">Productid used for requests</param>
        protected ServerClientBase(string baseUri, IHttpFilter httpFilter, string productId)
        {
            // Checked before anything is assigned, so a null base address fails here with an
            // argument error rather than later.
            if (baseUri == null)
            {
                throw new ArgumentNullException("baseUri", "Cannot be null");
            }

            // A null filter leaves HttpFilter unset, and each request then creates its own base
            // protocol filter.
            if (httpFilter != null)
            {
                HttpFilter = httpFilter;
            }
            if (productId != null)
            {
                ProductId = productId;
            }
            else
            {
                // A null product id falls back to a fixed default, so the user-agent header is
                // always added for clients made by this constructor.
                ProductId = "Lumia";
            }
            BaseUri = new Uri(baseUri);
        }

        /// <summary>
        /// Base URI.
        /// </summary>
        protected Uri BaseUri { get; set; }        

        /// <summary>
        /// ProductId
        /// </summary>
        protected string ProductId { get; set; }        

        /// <summary>
        /// Create Uri.
        /// </summary>
        /// <param name="parameter">resource identifiers</param>
        /// <param name="useClientId">Controls the optional ClientId parameter for clarifying the purpose of this request to the server.</param>
        /// <returns>URI</returns>
        protected Uri CreateRequestUri(string parameter, bool useClientId = false)
        {
            Uri baseUri;
            if (!Uri.TryCreate(BaseUri, parameter, out baseUri)) 
            {
                // Failed to create URI. Return null
                return null;
            }

            // The flag adds sid=true to the query after resolution, keeping any query the
            // parameter already carried.
            if (useClientId)
            {
                // Add sid=true parameter
                var uriBuilder = new UriBuilder(baseUri);
                uriBuilder.SetQueryParam("sid", "true");

                baseUri = uriBuilder.Uri;
            }

            return baseUri;
        }

        /// <summary>
        /// Create HttpRequestMessage to server
        /// </summary>
        /// <param name="httpMethod">Http method like POST, GET, etc.</param>
        /// <param name="requestUri">Request URI</param>
        /// <returns>HttpRequestMessage</returns>
        protected HttpRequestMessage CreateHttpRequestMessage(HttpMethod httpMethod, Uri requestUri)
        {
            return new HttpRequestMessage(httpMethod, requestUri);
        }

        /// <summary>
        /// Create HttpRequestMessage to server
        /// </summary>
        /// <param name="httpMethod">Http method like POST, GET, etc.</param>
        /// <param name="requestUri">Request URI</param>
        /// <param name="content">Content for the request</param>
        /// <returns>HttpRequestMessage</returns>
        protected HttpRequestMessage CreateHttpRequestMessage(HttpMethod httpMethod, Uri requestUri, IHttpContent content)
        {
            HttpRequestMessage request = CreateHttpRequestMessage(httpMethod, requestUri);
            request.Content = content;

            return request;
        }

        /// <summary>
        /// Execute HttpRequest with Http filters
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>HttpResponseMessage</returns>
        protected async Task<HttpResponseMessage> ExecuteHttpRequest(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A filter given at construction takes precedence over any other filter.
            if (this.HttpFilter != null)
            {
                return await ExecuteHttpRequest(request, this.HttpFilter, cancellationToken);
            }

            // A fresh protocol filter is disposed when the request ends, so no connection state is
            // shared between calls.
            using (var filter = new HttpBaseProtocolFilter())
            {
                return await ExecuteHttpRequest(request, filter, cancellationToken);
            }
        }

        /// <summary>
        /// Execute HttpRequest
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="filter">HttpFilter</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>HttpResponseMessage</returns>
        protected async Task<HttpResponseMessage> ExecuteHttpRequest(HttpRequestMessage request, IHttpFilter filter, CancellationToken cancellationToken)
        {
            // Use the filter given at constructor instead of the one given as a parameter. 
            IHttpFilter httpFilter = null;
            // The constructor filter always overrides the argument, so the argument is used only
            // when none was given.
            if (this.HttpFilter != null)
            {
                httpFilter = HttpFilter;
            }
            else
            {
                httpFilter = filter;
            }

            // Disposing the client after sending also disposes the filter it wraps, so a client
            // over the filter supplied at construction, which serves the later requests too, is
            // not disposed.
            HttpClient httpClient = new HttpClient(httpFilter);
            using (this.HttpFilter == null ? httpClient : null)
            {
                HttpResponseMessage response;

                httpClient.DefaultRequestHeaders.Accept.Add(new Windows.Web.Http.Headers.HttpMediaTypeWithQualityHeaderValue(JsonMediaType));

                // Add some product info.
                if (this.ProductId != null)
                {
                    httpClient.DefaultRequestHeaders.UserAgent.Add(new Windows.Web.Http.Headers.HttpProductInfoHeaderValue(this.ProductId));
                }

                // A token that is already cancelled stops the call here, before anything is sent.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // AsTask ties the token to the send, so cancelling aborts a request in
                    // progress.
                    response = await httpClient.SendRequestAsync(request).AsTask(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                    // Any non-success status becomes an HttpRequestException carrying that status,
                    // so callers only receive successful responses.
                    if (response.IsSuccessStatusCode == false)
                    {
                        // The failed response is released once its status is taken.
                        using (response)
                        {
                            throw new HttpRequestException(response.ReasonPhrase, response.StatusCode);
                        }
                    }
                }
                catch (HttpRequestException)
                {
                    // Rethrown as is so the status from the check above is not lost by wrapping.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stays an OperationCanceledException, so callers can tell it
                    // apart from a failure.
                    throw;
                }
                catch (Exception e)
                {
                    // Other transport errors are wrapped, and their StatusCode stays at the Ok
                    // default.
                    throw new HttpRequestException(e.Message, e);
                }

                return response;
            }
        }
    }
}
