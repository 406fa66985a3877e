namespace Lumia.Location
{
    /// <summary>
    /// Decribes an address consisting of several lines of information.
    /// </summary>
    public interface IAddress
    {
        /// <summary>
        /// Gets the name related to the place.
        /// Name is not used by ToString formatting.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the number of the street.
        /// </summary>
        string StreetNumber { get; }

        /// <summary>
        /// Gets street information.
        /// </summary>
        string Street { get; }

        /// <summary>
        /// Gets city information.
        /// </summary>
        string City { get; }

        /// <summary>
        /// Gets postal code information.
        /// </summary>
        string PostalCode { get; }

        /// <summary>
        /// Gets region information.
        /// </summary>
        string Region { get; }

        /// <summary>
        /// Gets state information.
        /// </summary>
        string State { get; }

        /// <summary>
        /// Gets country information.
        /// </summary>
        string Country { get; }

        /// <summary>
        /// String representation of the address with detail level specified by Granularity.
        /// </summary>
        /// <param name="granularity">The level of detail to get the address.</param>
        /// <returns>String of the address.</returns>
        string ToString(Granularity granularity);
    }
}
