using System.Collections;
using SQLite;

namespace Lumia.OneGallery.Persistence
{
    internal static class SQLiteConnectionExtensions
    {
        /// <summary>
        /// Deletes each object by its primary key; returns the number of rows deleted.
        /// </summary>
        public static int DeleteAll(this SQLiteConnection connection, IEnumerable objects)
        {
            int count = 0;
            foreach (object o in objects)
            {
                count += connection.Delete(o);
            }
            return count;
        }
    }
}
