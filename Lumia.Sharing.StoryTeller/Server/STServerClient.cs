namespace Lumia.Sharing.StoryTeller.Server
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Lumia.Sharing.BackendAuthentication;
    using Lumia.Sharing.ServerClient;
    using Lumia.Sharing.StoryTeller.RequestObjects;
    using Lumia.Sharing.StoryTeller.ResponseObjects;
    using Newtonsoft.Json;
    using Windows.Storage.Streams;
    using Windows.Web.Http;
    using Windows.Web.Http.Filters;

    /// <summary>
    /// Server client for StoryTeller service
    /// </summary>
    public class STServerClient : ServerClientBase
    {
        #region Constants

        /// <summary>
        /// Value of Yes query parameter
        /// </summary>
        protected const string YesValue = "yes";

        /// <summary>
        /// Value for No query parameter
        /// </summary>
        protected const string NoValue = "no";

        /// <summary>
        /// Relative paths appended to the service base address; the {0} slots take server ids and
        /// the formats are concatenated to build nested paths such as
        /// story/{id}/item/{itemId}/media.
        /// </summary>
        private const string PingParameters = "health";
        private const string BaseUriParameters = "story";
        private const string StoryItemParameters = "/{0}/item";
        private const string AddMediaItemParameters = "/{0}/media";
        private const string UploadParameter = "/upload";
        /// <summary>
        /// Takes two format arguments; nothing in this client fills it.
        /// </summary>
        private const string ConfigurationParameter = "/config/settings/{0}/?dev={1}";

        #endregion

        #region Constructor & Properties

        /// <summary>
        /// Constructor with mandatory parameters
        /// </summary>
        /// <param name="client">Authentication client</param>
        public STServerClient(SharingAuthClient client) : this(client, null, null)
        {
        }

        /// <summary>
        /// Constructor with http filter and telemetry product id
        /// </summary>
        /// <param name="client">Authentication client</param>
        /// <param name="httpFilter"><see cref="IHttpFilter" /> http filter</param>
        /// <param name="productId">Product id used for telemetry data</param>
        internal STServerClient(SharingAuthClient client, IHttpFilter httpFilter, string productId)
            : base(client.Config.BaseUri, httpFilter, productId)
        {
            // Replaces the process-wide Json.NET defaults, so every JsonConvert call in the app,
            // not only this client's, picks up these settings from construction on.
            JsonConvert.DefaultSettings = () =>
            {
                return new JsonSerializerSettings()
                {
                    Error = (sender, args) =>
                    {
                        // Marks every serialization error as handled, so malformed or mismatched
                        // JSON does not throw; the bad member is skipped and a partly filled
                        // object, or null, comes back instead.
                        args.ErrorContext.Handled = true;
                    }
                };
            };

            // Kept for the authentication filter that signs each authenticated request with the
            // user's account.
            Client = client;
        }

        /// <summary>
        /// Gets BaseUri parameter
        /// </summary>
        public static string BaseUriParameter
        {
            get
            {
                return BaseUriParameters;
            }
        }

        /// <summary>
        /// Set once in the constructor and read for every authenticated request.
        /// </summary>
        private SharingAuthClient Client { get; set; }

        /// <summary>
        /// Execute http method on path
        /// </summary>
        /// <param name="method">Http method to use for request</param>
        /// <param name="requestUri">Uri</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task</returns>
        internal async Task<HttpResponseMessage> ExecuteAuthenticatedHttpRequest(HttpMethod method, Uri requestUri, CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = CreateHttpRequestMessage(method, requestUri))
            {
                // The request is disposed when this returns, so the response must not rely on the
                // request afterwards.
                return await ExecuteAuthenticatedHttpRequest(request, cancellationToken);                
            }
        }

        /// <summary>
        /// Execute Http Request with <see cref="Windows.Web.Http.HttpRequestMessage"/>. Will use automatic authentication with valid account tokens
        /// </summary>
        /// <param name="request">Request message</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task</returns>
        internal async Task<HttpResponseMessage> ExecuteAuthenticatedHttpRequest(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A fresh protocol filter and authentication filter are built and disposed per
            // request, so no connection state or token is shared between calls through these
            // filters.
            using (HttpBaseProtocolFilter httpFilter = new HttpBaseProtocolFilter())
            using (IHttpFilter filter = new AuthenticationHttpFilter(Client, httpFilter))
            {
                return await ExecuteHttpRequest(request, filter, cancellationToken);
            }
        }

        #endregion

        #region API Requests and Handling methods

        /// <summary>
        /// Ping the server
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task</returns>
        internal virtual async Task<HttpResponseMessage> GetHealthAsync(CancellationToken cancellationToken)
        {
            // Health check goes through the unauthenticated path, so it can report the service as
            // up even when the account cannot sign in.
            Uri requestUri = CreateRequestUri(PingParameters, false);

            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Get, requestUri))
            {
                return await ExecuteHttpRequest(request, cancellationToken);
            }
        }                

        /// <summary>
        /// Create new story
        /// </summary>
        /// <param name="story">Story with mandatory parameters</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Story response from service</returns>
        internal virtual async Task<StoryResponse> CreateStoryAsync(StoryRequest story, CancellationToken cancellationToken)
        {
            Uri requestUri = CreateRequestUri(BaseUriParameters, false);

            using (HttpStringContent content = JsonToHttpContent(story))
            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Post, requestUri, content))
            using (HttpResponseMessage response = await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                // The body is deserialized without checking the status code; an error body yields
                // a partly filled or null response because of the handled-error settings.
                var storyJson = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<StoryResponse>(storyJson);
            }
        }

        /// <summary>
        /// Gets a story
        /// </summary>
        /// <param name="storyId">ServerId of story</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="useClientId">Optional use StorageId as identifier</param>
        /// <returns>Story response object</returns>
        internal async Task<StoryResponse> GetStoryAsync(string storyId, CancellationToken cancellationToken, bool useClientId = false)
        {
            // Only a 404 is turned into a null result; any other HTTP failure still propagates to
            // the caller.
            try
            {
                // With useClientId the same path is interpreted against the client-side id instead
                // of the server id; the flag is passed to CreateRequestUri rather than changing
                // the path.
                Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format("/{0}", storyId), useClientId);

                using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Get, requestUri))
                using (HttpResponseMessage response = await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
                {
                    var storyJson = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<StoryResponse>(storyJson);
                }
            }
            catch (HttpRequestException e)
            {
                if (e.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Update story
        /// </summary>
        /// <param name="storyId">Story server identifier</param>
        /// <param name="storyRequest">Story request to update</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="useClientId">Optional use clientId to update values instead of serverids</param>
        /// <returns>Task</returns>
        internal async Task UpdateStoryAsync(string storyId, StoryRequest storyRequest, CancellationToken cancellationToken, bool useClientId = false)
        {
            Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format("/{0}", storyId), useClientId);
            using (HttpStringContent content = JsonToHttpContent(storyRequest))
            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Put, requestUri, content))
            using (await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                return;
            }
        }

        /// <summary>
        /// Add StoryItems to story
        /// </summary>
        /// <param name="storyServerId">Story ServerId</param>
        /// <param name="storyItem">StoryItem list</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Story</returns>
        internal async Task<StoryItemResponse[]> AddStoryItemsAsync(string storyServerId, StoryItem[] storyItem, CancellationToken cancellationToken)
        {
            // Posts the whole array in one request; the returned array comes from the service, so
            // its length and order are whatever the service sends.
            Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format(StoryItemParameters, storyServerId), false);
            using (HttpStringContent content = JsonToHttpContent(storyItem))
            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Post, requestUri, content))
            using (HttpResponseMessage response = await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                var dataRaw = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<StoryItemResponse[]>(dataRaw);
            }
        }

        /// <summary>
        /// Add media item to story
        /// </summary>
        /// <param name="storyServerId">Story ServerId</param>
        /// <param name="storyItemServerId">Story item server Id</param>
        /// <param name="mediaItem">Mediaitem list</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Result with uploaduri</returns>
        internal async Task<MediaItemResponse> AddMediaItemAsync(string storyServerId, string storyItemServerId, MediaItem mediaItem, CancellationToken cancellationToken)
        {
            // Builds story/{storyId}/item/{itemId}/media, for example story/12/item/7/media for
            // ids "12" and "7".
            Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format(StoryItemParameters, storyServerId) + string.Format(AddMediaItemParameters, storyItemServerId), false);
            using (HttpStringContent content = JsonToHttpContent(mediaItem))
            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Post, requestUri, content))
            using (HttpResponseMessage response = await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                var dataRaw = await response.Content.ReadAsStringAsync();
                // Throws IndexOutOfRangeException if the service returns an empty array, and
                // NullReferenceException if the body does not deserialize.
                var postResponse = JsonConvert.DeserializeObject<MediaItemResponse[]>(dataRaw); // The service returns an array
                // Only the first element is used; any further elements are discarded.
                return postResponse[0];
            }
        }

        /// <summary>
        /// List user's stories from server
        /// </summary>
        /// <param name="minimal">Minimal request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Stories List from server</returns>
        internal async Task<StoryResponse[]> ListStoriesAsync(bool minimal, CancellationToken cancellationToken)
        {
            Uri requestUri = CreateRequestUri(BaseUriParameters, false);

            // The minimal flag is sent as a query parameter only when set; when false the
            // parameter is omitted rather than sent as false.
            if (minimal)
            {
                UriBuilder builder = new UriBuilder(requestUri);
                builder.SetQueryParam("minimal", "true");
                requestUri = builder.Uri;
            }

            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Get, requestUri))
            using (HttpResponseMessage response = await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                var storyListJson = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<StoryResponse[]>(storyListJson);
            }
        }

        /// <summary>
        /// Delete story
        /// </summary>
        /// <param name="storyServerId">Story server identifier</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="useClientId">Optional use clientId to update values instead of serverids</param>
        /// <returns>Task</returns>
        internal async Task DeleteStoryAsync(string storyServerId, CancellationToken cancellationToken, bool useClientId = false)
        {
            Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format("/{0}", storyServerId), useClientId);
            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Delete, requestUri))
            using (await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                return;
            }
        }

        /// <summary>
        /// Get story item
        /// </summary>
        /// <param name="storyServerId">Server id for the story</param>
        /// <param name="storyItemServerId">Server id for the story item</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Story item</returns>
        internal async Task<StoryItemResponse> GetStoryItemAsync(string storyServerId, string storyItemServerId, CancellationToken cancellationToken)
        {
            // Fails fast before any URI or request is built when the token is already cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format(StoryItemParameters, storyServerId) + string.Format("/{0}", storyItemServerId), false);
            using (var request = CreateHttpRequestMessage(HttpMethod.Get, requestUri))
            using (var response = await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                var storyItemJson = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<StoryItemResponse>(storyItemJson);
            }
        }

        /// <summary>
        /// Update story item
        /// </summary>
        /// <param name="storyServerId">Story server Id</param>
        /// <param name="storyItem">Server side story item to update</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task</returns>
        internal async Task UpdateStoryItemAsync(string storyServerId, StoryItem storyItem, CancellationToken cancellationToken)
        {
            // The item's StorageId is placed in the path where the other item calls take a server
            // id, so it must hold the id the service expects.
            Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format(StoryItemParameters, storyServerId) + string.Format("/{0}", storyItem.StorageId), false);
            using (HttpStringContent content = JsonToHttpContent(storyItem))
            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Put, requestUri, content))
            using (await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                return;
            }
        }

        /// <summary>
        /// Gets unique write url for media item 
        /// </summary>
        /// <param name="storyServerId">Story server Id</param>
        /// <param name="storyItemServerId">StoryItem server Id</param>
        /// <param name="mediaItemServerId">MediaItem server Id</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Upload uri to media item</returns>
        internal async Task<string> GetUploadUri(string storyServerId, string storyItemServerId, string mediaItemServerId, CancellationToken cancellationToken)
        {
            // Builds story/{storyId}/item/{itemId}/media/{mediaId}/upload, for example
            // story/12/item/7/media/3/upload.
            Uri requestUri = CreateRequestUri(BaseUriParameters + string.Format(StoryItemParameters, storyServerId) + string.Format(AddMediaItemParameters, storyItemServerId) + string.Format("/{0}", mediaItemServerId) + UploadParameter, false);
            using (HttpRequestMessage request = CreateHttpRequestMessage(HttpMethod.Get, requestUri))
            using (HttpResponseMessage response = await ExecuteAuthenticatedHttpRequest(request, cancellationToken))
            {
                var dataRaw = await response.Content.ReadAsStringAsync();
                // Here the service body is a single object, unlike AddMediaItemAsync which reads
                // an array.
                var mediaItemResponse = JsonConvert.DeserializeObject<MediaItemResponse>(dataRaw);                
                // Null if the body could not be deserialized, since that results in a
                // NullReferenceException here.
                return mediaItemResponse.UploadUri;
            }            
        }

        #endregion

        #region Helpers

        internal HttpStringContent JsonToHttpContent(object obj)
        {
            // Serialized with the process-wide default settings installed in the constructor.
            var raw = JsonConvert.SerializeObject(obj);
            // Sent as UTF-8 with content type application/json; the caller owns and disposes the
            // returned content.
            return new HttpStringContent(raw, Windows.Storage.Streams.UnicodeEncoding.Utf8, "application/json");
        }

        #endregion
    }
}
