using System;

namespace Lumia.Location.Phone
{
    /// <summary>
    /// Specifies the requirements for cached address database table
    /// </summary>
    public interface IAddressBookStorage : IDisposable
    {
        /// <summary>
        /// Fetch a cached address for a location
        /// </summary>
        /// <param name="location">The location whose address is requested</param>
        /// <returns>The address for the location or null if none was found in the cache</returns>
        IAddress Fetch(IQuadKeyLocation location);

        /// <summary>
        /// Caches an address for a location
        /// </summary>
        /// <param name="location">The location for the address</param>
        /// <param name="address">The address to be cached for the location</param>
        void Insert(IQuadKeyLocation location, IAddress address);
    }
}
