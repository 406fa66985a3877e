namespace Lumia.Sharing.StoryTeller
{
    using Interface;

    /// <summary>
    /// Location coordinates as described in http://www.w3.org/TR/geolocation-API/#coordinates_interface
    /// </summary>
    public class Location : ILocation
    {
        /// <summary>
        /// Set freely by any caller; no range check is made, so values outside -90..90 are kept as
        /// given.
        /// </summary>
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
