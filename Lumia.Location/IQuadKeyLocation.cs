namespace Lumia.Location
{
    /// <summary>
    /// Defines a location type that uses a quad key as its identifier for location.
    /// The key matches the elipse of the Earth along with marking Area pieces.
    /// This interface specifies which key is used to identify that specific location.
    /// </summary>
    /// <see cref="http://msdn2.microsoft.com/en-us/library/bb259689.aspx"/>
    public interface IQuadKeyLocation : ILocation
    {
        /// <summary>
        /// Gets the quadkey that represents this location.
        /// </summary>
        string QuadKey { get; }
    }
}
