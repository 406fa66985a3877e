using System.Data.Linq;

namespace Lumia.Location.Phone
{
    /// <summary>
    /// An open database connection for storing addresses of arbitrary locations.
    /// </summary>
    public class CachedAddressDataContext: DataContext
    {
        /// <summary>
        /// The default connection string places the database file in the application's isolated
        /// storage.
        /// </summary>
        public const string ConnectString = "Data Source=isostore:/CachedAddresses.sdf";

        /// <summary>
        /// A global addresses in the database
        /// </summary>
        public Table<CachedAddress> Addresses;

        /// <summary>
        /// Opens a connection
        /// </summary>
        /// <param name="connectionString">Must specify a custom connection string if database is not created in application isolated storage.</param>
        public CachedAddressDataContext(string connectionString=ConnectString): base(connectionString)
        {
        }
    }
}
