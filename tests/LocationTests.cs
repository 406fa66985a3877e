/*
 * Unit tests of the location library: quad keys, bounding boxes, distances and address text.
 */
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
            // A 20-character quad key, and decoding it gives the same key and the coordinates to
            // three decimals.
            Assert.Equal(20, location.QuadKey.Length);
            var back = new QuadKeyLocation(location.QuadKey);
            Assert.Equal(location.QuadKey, back.QuadKey);
            Assert.Equal(60.1699, back.Latitude, 3);
            Assert.Equal(24.9384, back.Longitude, 3);
            // A four-character key is rejected with an ArgumentException.
            Assert.Throws<System.ArgumentException>(() => new QuadKeyLocation("0124"));
        }

        [Fact]
        public void BoundingBoxOfPoints()
        {
            // The top left takes the largest latitude and smallest longitude, 61 and 23. The
            // bottom right takes 59 and 25.
            var box = new BoundingBox(new ILocation[] { new Location(60, 24), new Location(59, 25), new Location(61, 23) });
            Assert.Equal(61, box.TopLeft.Latitude);
            Assert.Equal(23, box.TopLeft.Longitude);
            Assert.Equal(59, box.BottomRight.Latitude);
            Assert.Equal(25, box.BottomRight.Longitude);
            // A single point is not enough for a box.
            Assert.Throws<BoundingBoxException>(() => new BoundingBox(new ILocation[] { new Location(60, 24) }));
            // Across the date line the middle is beside it, not on the far side of the globe.
            Assert.Equal(-179, new BoundingBox(new ILocation[] { new Location(-17, 178), new Location(-18, -176) }).Center.Longitude, 6);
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
            // Country granularity keeps state and country. In the Monaco case the repeated name
            // appears once.
            Assert.Equal("Uusimaa, Finland", address.ToString(Granularity.Country));
            Assert.Equal("Mannerheimintie, Helsinki, Uusimaa, Finland", address.ToString(Granularity.Street));
            Assert.Equal("Monaco", new Address { State = "Monaco", Country = "Monaco" }.ToString(Granularity.Country));
        }
    }
}
