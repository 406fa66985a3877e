/*
 * Builds the reverse geocoding URI for a point and a search radius, which defaults to 10. It uses
 * the configuration's credentials and its choice of host.
 */
using System;
using Lumia.Location.Here.Primitives;

namespace Lumia.Location.Here
{
    public class ReverseGeocodeRequest : AbstractRequest
    {
        private ILocation _location;
        private int _radius;

        public ReverseGeocodeRequest(Configuration configuration, ILocation location, int radius = 10)
            : base(configuration)
        {
            _location = location;
            _radius = radius;
        }

        public override Uri ToUri()
        {
            var builder = new UriBuilder("http", Configuration.UseTestInstance ? "reverse.geocoder.cit.api.here.com" : "reverse.geocoder.api.here.com");
            builder.Path = "/6.2/reversegeocode.json";
            // Invariant culture keeps a dot in the coordinates, so 52.5, 13.4 with radius 10 gives
            // prox=52.5,13.4,10. The language is the culture's name.
            builder.Query = string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                "app_id={0}&app_code={1}&prox={2},{3},{4}&gen=5&mode=retrieveAll&language={5}",
                Configuration.ApplicationId, Configuration.ApplicationCode, _location.Latitude, _location.Longitude, _radius, Configuration.Culture);

            return builder.Uri;
        }
    }
}
