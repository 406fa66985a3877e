namespace Lumia.Location
{
    /// <summary>
    /// Represents a physicial location based on Latitude, Longitude
    /// </summary>
    public interface ILocation
    {
        /// <summary>
        /// Gets the latitude of the location.
        /// </summary>
        double Latitude { get; }

        /// <summary>
        /// Gets the longitude of the location.
        /// </summary>
        double Longitude { get; }

        /// <summary>
        /// Checks if location is same as given location.
        /// 
        /// This is determinied as follows:
        /// 1) if the latitudes are an equal match, then it checks longitudes
        /// 2) if longitudes are an equal match, then the locations are the same, else no
        /// </summary>
        /// <param name="other">Location to check against</param>
        /// <returns>If the locations are the same.</returns>
        bool IsSameLocation(ILocation other);

        /// <summary>
        /// Calculate the nautical mile distance between two locations.
        /// </summary>
        /// <param name="other">Other location</param>
        /// <returns>Distance in nautical miles.</returns>
        double DistanceApart(ILocation other);
    }
}
