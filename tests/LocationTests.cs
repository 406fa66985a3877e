using System.Globalization;
using System.IO;
using System.Text;
using Lumia.Location;
using Lumia.Location.Here;
using Xunit;

namespace Tests
{
    public class LocationTests
    {
        [Fact]
        public void CoordinateToQuadKeyAndBack()
        {
            var location = new QuadKeyLocation(60.1699, 24.9384);
            Assert.Equal(20, location.QuadKey.Length);
            var back = new QuadKeyLocation(location.QuadKey);
            Assert.Equal(location.QuadKey, back.QuadKey);
            Assert.Equal(60.1699, back.Latitude, 3);
            Assert.Equal(24.9384, back.Longitude, 3);
            Assert.Throws<System.ArgumentException>(() => new QuadKeyLocation("0124"));
        }

        [Fact]
        public void BoundingBoxOfPoints()
        {
            var box = new BoundingBox(new ILocation[] { new Location(60, 24), new Location(59, 25), new Location(61, 23) });
            Assert.Equal(61, box.TopLeft.Latitude);
            Assert.Equal(23, box.TopLeft.Longitude);
            Assert.Equal(59, box.BottomRight.Latitude);
            Assert.Equal(25, box.BottomRight.Longitude);
            Assert.Throws<BoundingBoxException>(() => new BoundingBox(new ILocation[] { new Location(60, 24) }));
        }

        [Fact]
        public void DistanceInNauticalMiles()
        {
            // One degree of latitude is sixty nautical miles.
            Assert.Equal(60, new Location(10, 20).DistanceApart(new Location(11, 20)), 0);
            Assert.True(new Location(1, 2).IsSameLocation(new Location(1, 2)));
        }

        [Fact]
        public void AddressFormatting()
        {
            var address = new Address { Street = "Mannerheimintie", City = "Helsinki", State = "Uusimaa", Country = "Finland" };
            Assert.Equal("Uusimaa, Finland", address.ToString(Granularity.Country));
            Assert.Equal("Mannerheimintie, Helsinki, Uusimaa, Finland", address.ToString(Granularity.Street));
            Assert.Equal("Monaco", new Address { State = "Monaco", Country = "Monaco" }.ToString(Granularity.Country));
        }

        [Fact]
        public void RequestUris()
        {
            var config = new Configuration(new CultureInfo("de-DE"));
            var location = new Location(60.17, 24.94);
            Assert.Equal("http://reverse.geocoder.api.here.com/6.2/reversegeocode.json?app_id=YOUR_APP_ID&app_code=YOUR_APP_CODE&prox=60.17,24.94,10&gen=5&mode=retrieveAll&language=de-DE",
                new ReverseGeocodeRequest(config, location).ToUri().ToString());
            Assert.Equal("http://geocoder.api.here.com/6.2/search.json?app_id=YOUR_APP_ID&app_code=YOUR_APP_CODE&searchtext=Helsinki&language=de-DE",
                new SearchRequest(config, "Helsinki").ToUri().ToString());
            var suggest = new SearchSuggestionsRequest(config, location, "Hel");
            Assert.Equal("http://places.api.here.com/places/v1/suggest?app_id=YOUR_APP_ID&app_code=YOUR_APP_CODE&at=60.17,24.94&q=Hel&accept=application/json",
                suggest.ToUri().ToString());
            Assert.Equal("de-DE", suggest.Headers["Accept-Language"]);
        }

        private const string ResultJson = "{\"Location\":{\"Name\":\"Kamppi\",\"DisplayPosition\":{\"Latitude\":60.17,\"Longitude\":24.93}," +
            "\"Address\":{\"City\":\"Helsinki\",\"County\":\"Uusimaa\",\"Street\":\"Urho Kekkosen katu\",\"HouseNumber\":\"1\",\"PostalCode\":\"00100\"," +
            "\"AdditionalData\":[{\"key\":\"CountryName\",\"value\":\"Finland\"},{\"key\":\"StateName\",\"value\":\"Etela-Suomi\"}]}}}";

        private static Stream Json(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void ResponsesParse()
        {
            ReverseGeocodeResponse reverse;
            Assert.True(ReverseGeocodeResponse.TryParse(Json("{\"Response\":{\"View\":[{\"Result\":[" + ResultJson + "]}]}}"), out reverse));
            Assert.Equal(1, reverse.Count);
            Assert.Equal("Helsinki", reverse[0].City);
            Assert.Equal("Finland", reverse[0].Country);
            Assert.Equal("Etela-Suomi", reverse[0].State);
            Assert.Equal("Uusimaa", reverse[0].Region);
            Assert.Equal("1", reverse[0].StreetNumber);

            SearchResponse search;
            Assert.True(SearchResponse.TryParse(Json("{\"Response\":{\"View\":[{\"Result\":[" + ResultJson + "]}]}}"), out search));
            Assert.Equal("Kamppi", search[0].Name);
            Assert.Equal(24.93, search.Locations[0].Longitude);

            SearchSuggestionsResponse suggestions;
            Assert.True(SearchSuggestionsResponse.TryParse(Json("{\"suggestions\":[\"Helsinki\",\"Helsingborg\"]}"), out suggestions));
            Assert.Equal(new[] { "Helsinki", "Helsingborg" }, suggestions);
        }
    }
}
