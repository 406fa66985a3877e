using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

namespace Lumia.Location.Phone
{
    public sealed class AddressBookStorage: IAddressBookStorage
    {
        public const string SettingsKey = "AddressBookCachedAddressLanguage";
        public const uint MaxRows = 10000;

        private readonly CachedAddressDataContext _dataContext;
        private readonly uint _maxRows;

        /// <summary>
        /// Clears the cache when the stored language differs from the culture, or when the schema
        /// cannot be queried, then records the culture for the next start.
        /// </summary>
        public AddressBookStorage(CachedAddressDataContext dataContext, CultureInfo culture, IsolatedStorageSettings settings, uint maxRows=MaxRows)
        {
            _dataContext = dataContext;
            _maxRows = maxRows;
            if (_dataContext.DatabaseExists())
            {
                string language;
                if (settings.TryGetValue(SettingsKey, out language) && language != culture.ToString())
                {
                    _dataContext.DeleteDatabase();
                }
                try
                {
                    // A trial query detects a database that exists but cannot be read with the
                    // current mapping; any failure causes it to be deleted and recreated below.
                    Fetch(new QuadKeyLocation(65, 25));
                }
                catch (Exception)
                {
                    _dataContext.DeleteDatabase();
                }
            }
            if (!_dataContext.DatabaseExists())
            {
                _dataContext.CreateDatabase();
            }
            settings[SettingsKey] = culture.ToString();
            try
            {
                // A failed save only means the language check may not happen next time, so an
                // IOException is ignored.
                settings.Save();
            }
            catch (IOException) {}
        }

        /// <summary>
        /// Fetch a cached address for a location
        /// </summary>
        /// <param name="location">The location whose address is requested</param>
        /// <returns>The address for the location or null if none was found in the cache</returns>
        public IAddress Fetch(IQuadKeyLocation location)
        {
            IAddress fetched = null;
            lock (_dataContext)
            {
                // Matches on the first 15 digits, so any cached address in the same area answers
                // the request; the QuadKey must have at least 15 characters or Substring throws.
                var addresses = from cachedAddress in _dataContext.Addresses where cachedAddress.QuadKey.StartsWith(location.QuadKey.Substring(0, CachedAddress.QuadKeyDigits)) select cachedAddress;
                // With several rows sharing the prefix, the first one the query returns is used.
                if (addresses.Any())
                {
                    fetched = addresses.First();
                }
            }
            return fetched;
        }

        /// <summary>
        /// Caches an address for a location
        /// </summary>
        /// <param name="location">The location for the address</param>
        /// <param name="address">The address to be cached for the location</param>
        public void Insert(IQuadKeyLocation location, IAddress address)
        {
            lock (_dataContext)
            {
                _dataContext.Addresses.InsertOnSubmit(new CachedAddress(location, address));
                // Each insert is submitted at once while the lock is held, so concurrent inserts
                // do not interleave on the shared context.
                _dataContext.SubmitChanges();
            }
        }

        /// <summary>
        /// Deletes the database if it has more rows than the prescribed maximum.
        /// </summary>
        public void Dispose()
        {
            // The row limit is checked only at dispose. With the default of 10000, a database
            // holding 10001 rows is deleted entirely, not trimmed.
            if ((from cachedAddress in _dataContext.Addresses select cachedAddress).Count() > _maxRows)
            {
                _dataContext.DeleteDatabase();
            }
            _dataContext.Dispose();
        }
    }
}
