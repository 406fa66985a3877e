using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Threading.Tasks;

namespace Lumia.Location.Phone
{
    /// <summary>
    /// Implements thread-safe reverse geocoding of locations to addresses. Each address is guaranteed to be unique for a QuadKey that
    /// has at least 15 digits except for the most accurate results of a locality-level query.
    /// </summary>
    public sealed class AddressBook: IAddressBook
    {
        /// <summary>
        /// Delegate for method that retrieves the address for a location from a service, if such an address exists.
        /// </summary>
        /// <param name="location">The location whose address is of interest</param>
        /// <returns>The address for the location or null if no address could be found.</returns>
        public delegate Task<IAddress> QueryAddress(ILocation location);

        public CultureInfo Culture { get; private set; }

        private readonly QueryAddress _reverseGeocode;
        private readonly IAddressBookStorage _storage;
        private readonly Dictionary<string, IAddress> _addresses;
        private readonly Dictionary<string, ManualResetEvent> _waitingLines;

        /// <summary>
        /// Constructs an instance
        /// </summary>
        /// <param name="culture">The language into which names are translated</param>
        /// <param name="reverseGeocode">Remote query for an address based on location</param>
        /// <param name="storage">An optional, non-default addresse database</param>
        public AddressBook(CultureInfo culture, QueryAddress reverseGeocode, IAddressBookStorage storage=null)
        {   
            Culture = culture;
            _reverseGeocode = reverseGeocode;
            _storage = storage ?? new AddressBookStorage(new CachedAddressDataContext(CachedAddressDataContext.ConnectString), culture, IsolatedStorageSettings.ApplicationSettings);
            _addresses = new Dictionary<string, IAddress>();
            _waitingLines = new Dictionary<string, ManualResetEvent>();
        }

        /// <summary>
        /// Returns an address for a location. Since only one address is retrievable for every unique QuadKey that is
        /// atleast 15 digits long, the vicinity of the location will be searched for a cached address based on the
        /// first 15 digits of the QuadKey.
        /// </summary>
        /// <param name="location">The location whose address is of interest</param>
        /// <returns>The address for the location or null if no address could be found</returns>
        public async Task<IAddress> GetAddress(IQuadKeyLocation location)
        {
            // A null waiting line after the locked section means this caller owns the lookup for
            // the QuadKey; a non-null one means another caller owns it and this one must wait.
            ManualResetEvent waitingLine = null;
            var lockTaken = false;
            try
            {
                // The same lock guards both dictionaries' check-and-add, so only the first caller
                // for a QuadKey registers an event; later callers pick up that event instead of
                // querying again.
                Monitor.Enter(_waitingLines, ref lockTaken);
                // The in-memory dictionary is keyed by the full QuadKey, while storage matches on
                // the first 15 digits, so two QuadKeys sharing a prefix each pass through storage
                // once.
                if (_addresses.ContainsKey(location.QuadKey))
                {
                    return _addresses[location.QuadKey];
                }
                if (_waitingLines.ContainsKey(location.QuadKey))
                {
                    waitingLine = _waitingLines[location.QuadKey];
                }
                else
                {
                    _waitingLines.Add(location.QuadKey, new ManualResetEvent(false));
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_waitingLines);
                }
            }
            if (waitingLine != null)
            {
                // Waits on a pool thread until the owning caller signals, so the caller's thread
                // stays free for the owner's continuation. The event is never set while a
                // different thread holds the lock, so waiting outside it cannot deadlock with the
                // owner.
                await Task.Run(() => waitingLine.WaitOne());
                IAddress address = null;
                // TryGetValue is used because the owner adds nothing when no address was found, so
                // waiters then return null.
                lock (_waitingLines)
                {
                    _addresses.TryGetValue(location.QuadKey, out address);
                }
                return address;
            }

            IAddress addr = null;
            try
            {
                // Storage is consulted before the remote service so that a previously cached area
                // never costs a network query.
                addr = _storage.Fetch(location);
                if (addr == null)
                {
                    addr = await _reverseGeocode(location);
                    if (addr != null)
                    {
                        // Only non-null results are stored, so a location without an address is
                        // queried again on the next request.
                        _storage.Insert(location, addr);
                    }
                }
                // The address is published before the event is set, so every released waiter finds it
                // in the dictionary.
                if (addr != null)
                {
                    lock (_waitingLines)
                    {
                        _addresses.Add(location.QuadKey, addr);
                    }
                }
            }
            finally
            {
                // Runs also when the lookup throws, so the waiters for this QuadKey are always
                // released and a later caller starts a fresh lookup.
                waitingLine = null;
                lockTaken = false;
                try
                {
                    // The event is removed under the lock so that a caller arriving later either sees
                    // the published address or starts a fresh lookup, never an event that will not be
                    // set again.
                    Monitor.Enter(_waitingLines, ref lockTaken);
                    if (_waitingLines.ContainsKey(location.QuadKey))
                    {
                        waitingLine = _waitingLines[location.QuadKey];
                        _waitingLines.Remove(location.QuadKey);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_waitingLines);
                    }
                }
                if (waitingLine != null)
                {
                    // The event is set outside the lock, which releases every waiter for this QuadKey
                    // at once.
                    waitingLine.Set();
                }
            }

            return addr;

        }

        /// <summary>
        /// Deletes resources that are not owned.
        /// </summary>
        public void Dispose()
        {
            // Disposing the storage lets it drop an oversized database before the context closes.
            _storage.Dispose();
        }
    }
}
