using System;
using System.Collections.Generic;

namespace Lumia.Location.Here
{
    public class SearchSuggestionsRequest : AbstractRequest
    {
        private readonly ILocation _location;

        /// <summary>
        /// The location is fixed at construction. SearchText can be changed afterwards to reuse the
        /// request.
        /// </summary>
        public SearchSuggestionsRequest(Configuration configuration, ILocation location, string searchText) : base(configuration)
        {
            _location = location;
            SearchText = searchText;
        }

        public override Uri ToUri()
        {
            var builder = new UriBuilder("http", Configuration.UseTestInstance ? "places.cit.api.here.com" : "places.api.here.com");
            builder.Path = "/places/v1/suggest";
            // Invariant culture keeps a dot as the decimal separator in the at value. The search
            // text is escaped, so its own "&", "+" or "#" stay part of it.
            builder.Query = string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                "app_id={0}&app_code={1}&at={2},{3}&q={4}&accept=application/json",
                Configuration.ApplicationId, Configuration.ApplicationCode, _location.Latitude, _location.Longitude, Uri.EscapeDataString(SearchText));

            return builder.Uri;
        }

        /// <summary>
        /// The suggest endpoint takes its language from this header rather than from a query
        /// parameter.
        /// </summary>
        public override IDictionary<string, string> Headers
        {
            get
            {
                return new Dictionary<string, string> { { "Accept-Language", Configuration.Culture.ToString() } };
            }
        }

        /// <summary>
        /// Gets or sets the text to suggest auto complete texts to.
        /// </summary>
        public string SearchText { get; set; }
    }
}
