// Stand-in for the story service's sign-in (Lumia.Sharing.BackendAuthentication): a plain stand-in account that is
// always signed in. The service's address comes from the setting SHARING_BASE_URI (default: the stand-in story
// server on this machine); every authenticated request carries the stand-in account's token.
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace Lumia.Sharing.BackendAuthentication
{
    public sealed class SharingAuthConfig
    {
        internal SharingAuthConfig(string baseUri)
        {
            BaseUri = baseUri;
        }

        /// <summary>The story service's address, ending in '/'.</summary>
        public string BaseUri { get; private set; }
    }

    public sealed class SharingAuthClient
    {
        public const string AccountName = "Stand-in user";
        internal const string Token = "stand-in-account-token";

        public SharingAuthClient()
        {
            string baseUri = Environment.GetEnvironmentVariable("SHARING_BASE_URI");
            Config = new SharingAuthConfig(string.IsNullOrEmpty(baseUri) ? "http://localhost:5080/api/" : baseUri);
        }

        public SharingAuthConfig Config { get; private set; }

        /// <summary>Signs the account in; gives the account's name.</summary>
        public Task<string> SignInAsync()
        {
            return Task.FromResult(AccountName);
        }
    }

    /// <summary>Adds the account's token to each request and hands it on.</summary>
    public sealed class AuthenticationHttpFilter : IHttpFilter
    {
        private readonly IHttpFilter inner;

        public AuthenticationHttpFilter(SharingAuthClient client, IHttpFilter inner)
        {
            this.inner = inner;
        }

        public IAsyncOperation<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request)
        {
            request.Headers["Authorization"] = "Bearer " + SharingAuthClient.Token;
            return inner.SendRequestAsync(request);
        }

        public void Dispose()
        {
        }
    }
}
