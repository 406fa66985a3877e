/*
 * Checks the address book that turns a location into an address. The first lookup of a place goes
 * to the reverse geocoder, a repeat is served from memory, a new book on the same database file
 * reads its stored rows, and a different culture makes it ask the server again. The wrapper in
 * Book counts every lookup in queries, and that count is how each test tells a server call from a
 * cached answer. A second test holds a lookup open to check that a failed lookup also ends another
 * caller waiting on the same place. A third sends search and suggestion requests straight to the
 * endpoint.
 */
using System;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lumia.Location;
using Lumia.Location.Here;
using Lumia.Location.Phone;
using Lumia.Location.Phone.Here;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The address book keeps its language in the settings that the app's own address book uses
    /// too, so these tests do not run beside the app's.
    /// </summary>
    [Collection("App")]
    public class AddressBookTests
    {
        private static readonly CultureInfo English = new CultureInfo("en-US");

        /// <summary>
        /// xUnit makes a new instance of the class for each test, so this count of lookups starts
        /// at zero in every test.
        /// </summary>
        private int queries;

        /// <summary>
        /// Builds an address book for the culture over the given database file in isolated storage.
        /// When query is given it replaces the real reverse geocoder, but both paths are counted
        /// the same way.
        /// </summary>
        private AddressBook Book(CultureInfo culture, string file, Func<ILocation, Task<IAddress>> query = null)
        {
            // These checks fail the test at once if the test environment or test server is not set
            // up.
            Assert.NotNull(TestEnvironment.LocalFolder);
            Assert.NotNull(TestServers.Url);
            var lookup = ReverseGeocoder.Query(new Endpoint(), new Configuration(culture));
            var storage = new AddressBookStorage(new CachedAddressDataContext("Data Source=isostore:/" + file), culture, IsolatedStorageSettings.ApplicationSettings);
            // Interlocked is used because lookups run on other threads: the failure test calls the
            // book from Task.Run and from a plain Thread.
            return new AddressBook(culture, location => { Interlocked.Increment(ref queries); return query != null ? query(location) : lookup(location); }, storage);
        }

        [Fact]
        public async Task ServerOnceThenMemoryThenDatabaseUntilTheLanguageChanges()
        {
            // A new file name gives each run its own empty database.
            string file = Guid.NewGuid().ToString("N") + ".sdf";
            var tampere = new QuadKeyLocation(61.4990, 23.7700);
            var book = Book(English, file);
            Assert.Equal("Tampere", (await book.GetAddress(tampere)).City);
            Assert.Equal("Finland", (await book.GetAddress(tampere)).Country);
            // The second call for Tampere did not reach the server, so one query covers both the
            // city and the country.
            Assert.Equal(1, queries);
            // Nowhere near a place of the gazetteer.
            Assert.Null(await book.GetAddress(new QuadKeyLocation(0.5, -30)));
            // A place with no address still costs a server query.
            Assert.Equal(2, queries);
            book.Dispose();

            // The new book has the same culture and file, so the state comes from the database and
            // the count stays at 2.
            Assert.Equal("Pirkanmaa", (await Book(English, file).GetAddress(tampere)).State);
            Assert.Equal(2, queries);

            // The language is part of what is cached, so Finnish asks the server again and the
            // count becomes 3.
            Assert.Equal("Tampere", (await Book(new CultureInfo("fi-FI"), file).GetAddress(tampere)).City);
            Assert.Equal(3, queries);
        }

        [Fact]
        public async Task FailedLookupReleasesTheOthersWaitingForIt()
        {
            // The lookup's task stays pending until the test sets a result or an exception on it.
            var release = new TaskCompletionSource<IAddress>();
            var book = Book(English, Guid.NewGuid().ToString("N") + ".sdf", location => release.Task);
            var helsinki = new QuadKeyLocation(60.17, 24.95);
            var first = Task.Run(() => book.GetAddress(helsinki));
            // Waits until the first lookup has reached the query, so the second call finds it
            // already in progress.
            while (queries == 0)
                await Task.Delay(10);
            // The second caller's own thread is not held while it waits, as a UI thread must not be.
            Task<IAddress> second = null;
            // Join returning within five seconds shows that GetAddress hands back its task without
            // blocking the calling thread.
            var caller = new Thread(() => second = book.GetAddress(helsinki));
            caller.Start();
            Assert.True(caller.Join(5000));
            // Gives the second caller time to start waiting on the pending lookup before that
            // lookup fails.
            await Task.Delay(100);
            release.SetException(new System.Net.WebException("server down"));
            // Only the first caller sees the exception. The caller that was waiting gets a null
            // address.
            await Assert.ThrowsAsync<System.Net.WebException>(() => first);
            Assert.True(second.Wait(5000));
            Assert.Null(second.Result);
        }

        [Fact]
        public async Task SearchAndSuggestionsFromTheServer()
        {
            Assert.NotNull(TestServers.Url);
            var configuration = new Configuration(English);
            var endpoint = new Endpoint();
            SearchResponse search;
            using (var stream = await endpoint.Send(new SearchRequest(configuration, "Paris")))
                Assert.True(SearchResponse.TryParse(stream, out search));
            // The names are sorted because the order of the server's results is not checked.
            Assert.Equal(new[] { "Paris Eiffel Tower", "Paris Louvre" }, search.Addresses.Select(a => a.Name).OrderBy(n => n));
            Assert.Equal(48.8584, search.Locations.Min(l => l.Latitude));

            SearchSuggestionsResponse suggestions;
            using (var stream = await endpoint.Send(new SearchSuggestionsRequest(configuration, new Location(61.5, 23.8), "T")))
                Assert.True(SearchSuggestionsResponse.TryParse(stream, out suggestions));
            Assert.StartsWith("Tampere", suggestions.First());
            Assert.Contains("Tokyo", suggestions);

            // The user's own "&", "+" and "#" stay part of the text.
            var query = System.Web.HttpUtility.ParseQueryString(new SearchRequest(configuration, "Fish & Chips + Co #1").ToUri().Query);
            Assert.Equal("Fish & Chips + Co #1", query["searchtext"]);
            query = System.Web.HttpUtility.ParseQueryString(new SearchSuggestionsRequest(configuration, new Location(61.5, 23.8), "A&B #").ToUri().Query);
            Assert.Equal("A&B #", query["q"]);
        }
    }
}
