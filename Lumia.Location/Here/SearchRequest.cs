using System;

namespace Lumia.Location.Here
{
    public class SearchRequest : AbstractRequest
    {
        private readonly string _searchText;

        public SearchRequest(Configuration configuration, string searchText)
            : base(configuration)
        {
            _searchText = searchText;
        }

        public override Uri ToUri()
        {
            var builder = new UriBuilder("http", Configuration.UseTestInstance ? "geocoder.cit.api.here.com" : "geocoder.api.here.com");
            builder.Path = "/6.2/search.json";
            // This format call uses the current culture. The search text is escaped, so its own
            // "&", "+" or "#" stay part of it.
            builder.Query = string.Format("app_id={0}&app_code={1}&searchtext={2}&language={3}", Configuration.ApplicationId, Configuration.ApplicationCode, Uri.EscapeDataString(_searchText), Configuration.Culture);

            return builder.Uri;
        }
    }
}
