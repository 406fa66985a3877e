using System.Collections.Generic;
using Lumia.OneGallery.Common;

using SQLite;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// Container class for SQLiteConnection that can be mocked in tests.
    /// </summary>
    internal class SQLiteConnectionContainer
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SQLiteConnectionContainer(SQLiteConnection connection)
        {
            this.Connection     = connection;
            // Starts empty for every container, so deleted items are collected per connection and
            // never shared between containers.
            this.DeletedItems   = new List<ITimelineItem>();
        }

        /// <summary>
        /// SQLite Connection object.
        /// </summary>
        public SQLiteConnection Connection { get; private set; }

        /// <summary>
        /// List of deleted items in this save iteration (for views).
        /// </summary>
        public List<ITimelineItem> DeletedItems { get; private set; }
    }
}
