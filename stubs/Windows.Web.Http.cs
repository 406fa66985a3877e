// Stand-in for WinRT's HTTP client (Windows.Web.Http, .Filters, .Headers): requests, responses and filters that hand
// on to global::System.Net.Http.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;

namespace Windows.Web.Http
{
    /// <summary>HTTP status codes; any code casts to it.</summary>
    public enum HttpStatusCode
    {
        None = 0,
        Ok = 200,
        Created = 201,
        NoContent = 204,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        InternalServerError = 500,
        ServiceUnavailable = 503,
    }

    public sealed class HttpMethod
    {
        private HttpMethod(string method)
        {
            Method = method;
        }

        public string Method { get; private set; }

        public static HttpMethod Get { get { return new HttpMethod("GET"); } }

        public static HttpMethod Post { get { return new HttpMethod("POST"); } }

        public static HttpMethod Put { get { return new HttpMethod("PUT"); } }

        public static HttpMethod Delete { get { return new HttpMethod("DELETE"); } }
    }

    /// <summary>The body of a request or a response.</summary>
    public interface IHttpContent : IDisposable
    {
        IAsyncOperation<string> ReadAsStringAsync();
    }

    /// <summary>A body over a System.Net.Http body.</summary>
    public class HttpContent : IHttpContent
    {
        internal HttpContent(global::System.Net.Http.HttpContent content)
        {
            Content = content;
        }

        internal global::System.Net.Http.HttpContent Content { get; private set; }

        public IAsyncOperation<string> ReadAsStringAsync()
        {
            return Content.ReadAsStringAsync().AsAsyncOperation();
        }

        public void Dispose()
        {
            Content.Dispose();
        }
    }

    /// <summary>A text body.</summary>
    public sealed class HttpStringContent : HttpContent
    {
        /// <summary>
        /// The encoding argument is ignored in this stub and the body is always UTF-8, unlike
        /// WinRT, whose HttpStringContent encodes the text with the UnicodeEncoding it is given.
        /// </summary>
        public HttpStringContent(string content, UnicodeEncoding encoding, string mediaType)
            : base(new global::System.Net.Http.StringContent(content, global::System.Text.Encoding.UTF8, mediaType))
        {
        }
    }

    /// <summary>A body read from a stream.</summary>
    public sealed class HttpStreamContent : HttpContent
    {
        /// <summary>
        /// This stub casts the stream to RandomAccessStream, so any other IInputStream throws
        /// InvalidCastException, while WinRT's HttpStreamContent takes any input stream.
        /// </summary>
        public HttpStreamContent(IInputStream content)
            : base(new global::System.Net.Http.StreamContent(((RandomAccessStream)content).Stream))
        {
        }
    }

    public sealed class HttpRequestMessage : IDisposable
    {
        public HttpRequestMessage(HttpMethod method, Uri requestUri)
        {
            Method = method;
            RequestUri = requestUri;
            Headers = new Dictionary<string, string>();
        }

        public HttpMethod Method { get; private set; }

        public Uri RequestUri { get; private set; }

        public IHttpContent Content { get; set; }

        public IDictionary<string, string> Headers { get; private set; }

        public void Dispose()
        {
        }
    }

    public sealed class HttpResponseMessage : IDisposable
    {
        internal HttpResponseMessage(global::System.Net.Http.HttpResponseMessage response)
        {
            StatusCode = (HttpStatusCode)(int)response.StatusCode;
            ReasonPhrase = response.ReasonPhrase;
            Content = new HttpContent(response.Content);
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string ReasonPhrase { get; private set; }

        public bool IsSuccessStatusCode
        {
            get { return (int)StatusCode >= 200 && (int)StatusCode < 300; }
        }

        public IHttpContent Content { get; private set; }

        public void Dispose()
        {
            Content.Dispose();
        }
    }

    public sealed class HttpRequestHeaderCollection
    {
        public HttpRequestHeaderCollection()
        {
            Accept = new List<HttpMediaTypeWithQualityHeaderValue>();
            UserAgent = new List<HttpProductInfoHeaderValue>();
        }

        public IList<HttpMediaTypeWithQualityHeaderValue> Accept { get; private set; }

        public IList<HttpProductInfoHeaderValue> UserAgent { get; private set; }
    }

    /// <summary>Sends requests through a filter, with the default headers added.</summary>
    public sealed class HttpClient : IDisposable
    {
        private readonly IHttpFilter filter;

        public HttpClient(IHttpFilter filter)
        {
            this.filter = filter;
            DefaultRequestHeaders = new HttpRequestHeaderCollection();
        }

        public HttpRequestHeaderCollection DefaultRequestHeaders { get; private set; }

        public IAsyncOperation<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request)
        {
            if (DefaultRequestHeaders.Accept.Any() && !request.Headers.ContainsKey("Accept"))
            {
                request.Headers["Accept"] = string.Join(", ", DefaultRequestHeaders.Accept.Select(a => a.MediaType));
            }
            if (DefaultRequestHeaders.UserAgent.Any() && !request.Headers.ContainsKey("User-Agent"))
            {
                request.Headers["User-Agent"] = string.Join(" ", DefaultRequestHeaders.UserAgent.Select(a => a.Product));
            }
            return filter.SendRequestAsync(request);
        }

        public void Dispose()
        {
            filter.Dispose();
        }
    }
}

namespace Windows.Web.Http.Headers
{
    public sealed class HttpMediaTypeWithQualityHeaderValue
    {
        public HttpMediaTypeWithQualityHeaderValue(string mediaType)
        {
            MediaType = mediaType;
        }

        public string MediaType { get; private set; }
    }

    public sealed class HttpProductInfoHeaderValue
    {
        public HttpProductInfoHeaderValue(string product)
        {
            Product = product;
        }

        public string Product { get; private set; }
    }
}

namespace Windows.Web.Http.Filters
{
    /// <summary>One step of sending a request.</summary>
    public interface IHttpFilter : IDisposable
    {
        IAsyncOperation<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request);
    }

    /// <summary>Sends the request over the network with global::System.Net.Http.</summary>
    public sealed class HttpBaseProtocolFilter : IHttpFilter
    {
        private static readonly global::System.Net.Http.HttpClient Client = new global::System.Net.Http.HttpClient();

        public IAsyncOperation<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request)
        {
            return Send(request).AsAsyncOperation();
        }

        private static async Task<HttpResponseMessage> Send(HttpRequestMessage request)
        {
            using (var message = new global::System.Net.Http.HttpRequestMessage(new global::System.Net.Http.HttpMethod(request.Method.Method), request.RequestUri))
            {
                var content = request.Content as Windows.Web.Http.HttpContent;
                message.Content = content != null ? content.Content : null;
                foreach (var header in request.Headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                return new HttpResponseMessage(await Client.SendAsync(message).ConfigureAwait(false));
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8 = 0,
        Utf16LE = 1,
        Utf16BE = 2,
    }
}
