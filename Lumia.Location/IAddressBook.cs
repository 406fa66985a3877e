namespace Lumia.Location
{
    using System.Globalization;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines an address location book. Converts a location to an address.
    /// </summary>
    public interface IAddressBook
    {
        /// <summary>
        /// The language used to resolve addresses.
        /// </summary>
        CultureInfo Culture { get; }

        /// <summary>
        /// Returns the associated address for a given location.
        /// </summary>
        /// <param name="location">Location to get the address of.</param>
        Task<IAddress> GetAddress(IQuadKeyLocation location);
    }
}
