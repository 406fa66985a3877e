using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using SQLite;
using Windows.Storage;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// Favorites implementation.
    /// </summary>
    public class Favorites : IFavorites
    {
        /// <summary>
        /// Absolute path under the app's local folder, resolved once at construction and reused by
        /// every call.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="databaseFileName">Database file name in which to store timeline data.</param>
        public Favorites(string databaseFileName)
        {
            _dbPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, databaseFileName);
        }

        /// <summary>
        /// Gets all marked favorites (motion videos included in Story object).
        /// </summary>
        /// <returns>Task that on completion, return collection of ITimelineItems.</returns>
        public async Task<IList<ITimelineItem>> GetFavorites()
        {
            return await Task.Run(() =>
            {
                // A new connection is opened on each call on a worker thread; the true flag asks
                // sqlite-net to store DateTime values as ticks.
                using var db    = new SQLiteConnection(_dbPath, true);

                var stories     = db.Table<Story>().Where(s => s.IsFavorite).Cast<ITimelineItem>();
                var items       = db.Table<Item>().Where(i => i.IsFavorite).Cast<ITimelineItem>();

                // Stories and items are merged and then sorted by FavoriteTimestamp ascending, so
                // the oldest favorite comes first; an empty table simply adds nothing.
                return stories.Union(items).ToList().OrderBy(o => o.FavoriteTimestamp).ToList();
            });
        }

        /// <summary>
        /// Remove item from the favorites.
        /// </summary>
        /// <param name="item">ITimelineItem to remove.</param>
        /// <returns>Task that the caller can wait until operation completes.</returns>
        public async Task Remove(ITimelineItem item)
        {
            await Task.Run(() =>
            {
                using var db            = new SQLiteConnection(_dbPath, true);

                // The in-memory object is changed before the update, so the caller sees the new
                // state even if the update fails.
                item.IsFavorite         = false;
                // MinValue marks "no favorite time", which keeps unmarked rows at the front of any
                // timestamp sort.
                item.FavoriteTimestamp  = DateTime.MinValue;

                db.Update(item);
            });
        }

        /// <summary>
        /// Add item to favorites.
        /// </summary>
        /// <param name="item">ITimelineItem to add.</param>
        /// <returns>Task that the caller can wait until operation completes.</returns>
        public async Task Add(ITimelineItem item)
        {
            await Task.Run(() =>
            {
                using var db            = new SQLiteConnection(_dbPath, true);

                item.IsFavorite         = true;
                // UTC is used so favorites sort the same way regardless of the device time zone.
                item.FavoriteTimestamp  = DateTime.UtcNow;

                // Update writes by primary key, so the item must already be stored; no row is
                // inserted here.
                db.Update(item);
            });
        }
    }
}
