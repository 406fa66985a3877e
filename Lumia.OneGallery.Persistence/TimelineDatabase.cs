using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lumia.OneGallery.Common;
using SQLite;
using Windows.Storage;
namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// API implementation class of IDb.
    /// </summary>
    public class TimelineDatabase : IDb
    {
        private const string itemsIdQuery = "select Id, Timestamp from Item where Source = ? order by Timestamp";
        /// <summary>
        /// Ordered by ParentId then Timestamp, so the items of each story come back together and in
        /// time order.
        /// </summary>
        private const string storyItemsIdQuery = "select Id, ParentId, Timestamp from Item order by ParentId, Timestamp";
        private const string itemCount = "select count(*) from Item";
        private const string storyQuery = "select * from Story where Source = ?";
        private const string excludeProtectedStoryQuery = "select * from Story where Source = ? and IsProtected=0";
        private const string _locationQueryString = "select * from Item where LocationId like ?";
        private const string _waitLocationRefreshQuery = "select * from Item where WaitLocationRefresh=1";
               
        private readonly string _dbFileName;
        private readonly string _dbPath;
        
        private int _dbRuntimeVersion;

        private readonly Dictionary<string, SQLiteConnectionContainer> _transactions =
            new Dictionary<string, SQLiteConnectionContainer>();

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="dbFilename"></param>
        public TimelineDatabase(string dbFilename)
        {
            _dbFileName = dbFilename;
            _dbPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, _dbFileName);  
        }

        /// <summary>
        /// Initialize database.
        /// </summary>
        /// <returns></returns>
        public InitResult Init()
        {
            return CreateFileIfNeeded();
        }

        /// <summary>
        /// Creates the database file if it doesn't exist.
        /// Returns one of the followings:
        ///  - InitResult.CleanInstall - file did not exist.
        ///  - InitResult.OK - file existed.
        ///  - InitResult.Fail - file creation failed.
        /// </summary>
        /// <returns></returns>
        private InitResult CreateFileIfNeeded()
        {
            // Checks the full path in the local folder, the file the connection below opens.
            if (!File.Exists(_dbPath))
            {
                return CreateDbFile();
            }

            // Opening the connection on an existing file only sets the temp directory; no schema
            // change is made for older files.
            SQLiteConnection connection = new SQLiteConnection(_dbPath, true);
            SetSqliteTempDirectory(connection);
            return InitResult.OK;
        }

        private async Task<bool> FileExists(string fileName)
        {
            bool found = false;
            try
            {
                await ApplicationData.Current.LocalFolder.GetFileAsync(fileName);
                found = true;
            }
            catch { }
            return found;
        }

        private void SetSqliteTempDirectory(SQLiteConnection connection)
        {
            // SQLite needs a writable folder for temporary files; the app's local folder is used
            // for that. The path is placed inside single quotes, so a quote in it would break the
            // statement.
            string sqlcommand = "PRAGMA temp_store_directory = '{0}'";
            sqlcommand = string.Format(sqlcommand, ApplicationData.Current.LocalFolder.Path);
            connection.Execute(sqlcommand);
        }

        /// <summary>
        /// Create the actual database file init with the current database schema.
        /// </summary>
        /// <returns></returns>
        public InitResult CreateDbFile()
        {
            var result = InitResult.Fail;
            // Opening the connection creates the file if it is missing; a failure here is thrown,
            // not turned into InitResult.Fail, because it sits outside the try.
            SQLiteConnection connection = new SQLiteConnection(_dbPath, true);

            try
            {
                SetSqliteTempDirectory(connection);
                // Story is created before Item; both use the attribute mapping of the classes.
                connection.CreateTable<Story>();
                connection.CreateTable<Item>();

                result = InitResult.CleanInstall;
            }
            catch (Exception)
            {
                result = InitResult.Fail;
            }

            return result;
        }

        /// <summary>
        /// With a null id a new connection is opened for this one call, so the write commits on its
        /// own. With a known id the transaction's shared connection is returned, so the work joins
        /// that transaction. An unknown id throws rather than silently running outside the
        /// transaction.
        /// </summary>
        private SQLiteConnectionContainer GetConnection(string transactionId)
        {
            SQLiteConnectionContainer connectionContainer = null;

            // Looked up under the _transactions lock, as BeginTransaction, Commit and Rollback
            // change the dictionary under it.
            lock (_transactions)
            {
                if (transactionId != null &&
                    !_transactions.TryGetValue(transactionId, out connectionContainer))
                {
                    throw new ArgumentException("Illegal transaction id: " + transactionId);
                }
            }

            if (connectionContainer == null)
            {
                // The last argument stores DateTime values as ticks, matching every other
                // connection opened here so timestamps read back the same.
                connectionContainer = new SQLiteConnectionContainer(new SQLiteConnection(_dbPath, true));
            }
            return connectionContainer;
        }

        /// <summary>
        /// Create item, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="transactionId"></param>
        /// <returns></returns>
        public async Task CreateItem(IList<IOrphanTimelineItem> items, string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;
            await Task.Run(() =>
            {
                UpdateRuntimeVersionIfNeeded(transactionId);
                conn.InsertAll(items);
            });
        }

        /// <summary>
        /// Get item ids, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public async Task<IList<ItemId>> ReadItemId(SourceType source)
        {
            // Each async read opens its own connection outside any transaction, so it never sees
            // uncommitted writes.
            var conn = new SQLiteAsyncConnection(_dbPath, storeDateTimeAsTicks: true);
            return await conn.QueryAsync<ItemId>(
                itemsIdQuery,
                source);
        }

        /// <summary>
        /// Get story item ids.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <returns></returns>
        public async Task<IList<StoryItemId>> ReadStoryItemId()
        {
            var conn = new SQLiteAsyncConnection(_dbPath, storeDateTimeAsTicks: true);
            return await conn.QueryAsync<StoryItemId>(
                storyItemsIdQuery);
        }

        /// <summary>
        /// Read items from database, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck..
        /// </summary>
        /// <param name="source"></param>
        /// <param name="transactionId"></param>
        /// <param name="orphansOnly"></param>
        /// <param name="includeUserSplit"></param>
        /// <returns></returns>
        public async Task<IList<IOrphanTimelineItem>> ReadItem(SourceType source,
            string transactionId = null, bool orphansOnly = false, bool includeUserSplit = false)
        {
            var conn = GetConnection(transactionId).Connection;
            List<IOrphanTimelineItem> items = null;
            string query;
            // Four query forms: orphans are items whose ParentId is 0; without includeUserSplit,
            // rows with IsProtected set are left out. All are ordered by Timestamp.
            if(orphansOnly)
            {
                if (includeUserSplit)
                {
                    query = "select * from Item where ParentId=0 and Source=? order by Timestamp";
                }
                else
                {
                    query = "select * from Item where ParentId=0 and Source=? and IsProtected=0 order by Timestamp";
                }
            }
            else if(includeUserSplit)
            {
                query = "select * from Item where Source=? order by Timestamp";
            }
            else
            {
                query = "select * from Item where Source=? and IsProtected=0 order by Timestamp";
            }
            
            await Task.Run(() =>
            {
                var c = conn.Query<Item>(query, source);
                
                // Rows are read as Item and handed out through the interface; updates later cast
                // them back to Item.
                items = c.Cast<IOrphanTimelineItem>().ToList();
            });

            return items;
        }

        /// <summary>
        /// Read item
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public async Task<IOrphanTimelineItem> ReadItem(string itemId)
        {
            var conn = new SQLiteAsyncConnection(_dbPath, storeDateTimeAsTicks: true);
            return await conn.Table<Item>()
                        .Where(i => i.Id == itemId)
                        .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Update item, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="transactionId"></param>
        public async Task UpdateItem(IList<IOrphanTimelineItem> items, string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;

            await Task.Run(() =>
            {
                UpdateRuntimeVersionIfNeeded(transactionId);
                // The list is cast back to Item so sqlite-net maps the concrete table; any other
                // IOrphanTimelineItem type throws InvalidCastException here.
                conn.UpdateAll(items.Cast<Item>().ToList());
            });
        }

        /// <summary>
        /// Insert media items, SQLite sync operations are faster than async operations.
        /// Do not use async to make these faster!
        /// </summary>
        /// <param name="items"></param>
        /// <param name="transactionId">Id of the transaction, null if none</param>
        /// <returns>True when every item was inserted.</returns>
        public bool InsertItems(IList<Item> items, string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;
            // Runs on the caller's thread and does not bump DataVersion or go through Task.Run.
            return conn.InsertAll(items) == items.Count;
        }

        /// <summary>
        /// Insert story, SQLite sync operations are faster than async operations.
        /// Do not use async to make these faster!
        /// </summary>
        /// <param name="story"></param>
        /// <param name="transactionId">Id of the transaction, null if none</param>
        public void InsertStory(Story story, string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;
            conn.Insert(story);
        }

        /// <summary>
        /// Delete item, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="transactionId"></param>
        public async Task DeleteItem(IList<IOrphanTimelineItem> items, string transactionId = null)
        {
            SQLiteConnectionContainer conn = GetConnection(transactionId);

            await Task.Run(() =>
            {
                UpdateRuntimeVersionIfNeeded(transactionId);
                conn.Connection.DeleteAll(items);

                // Outside a transaction the delete is already final, so listeners hear of it at
                // once. Inside one the items are kept on the container and reported only by
                // Commit, so a rolled-back delete is never announced.
                if (transactionId == null)
                {
                    if (ContentDeletedAction != null)
                    {
                        ContentDeletedAction(items.Cast<ITimelineItem>().ToList());
                    }
                }
                else
                {
                    conn.DeletedItems.AddRange(items);
                }
            });
        }

        /// <summary>
        /// Get items for location
        /// </summary>
        /// <param name="locationId">Id of the location</param>
        /// <returns></returns>
        public async Task<IList<IOrphanTimelineItem>> ReadLocationItems(string locationId)
        {
            SQLiteConnection conn = new SQLiteConnection(_dbPath, storeDateTimeAsTicks: true);

            return await Task.Run<List<IOrphanTimelineItem>>(() =>
            {
                // Prefix match: for location "12" the pattern is "12%", so ids such as "123" match
                // as well as "12".
                var c = conn.Query<Item>(_locationQueryString, locationId + "%");
                return c.Cast<IOrphanTimelineItem>().ToList();
            });
        }

        /// <summary>
        /// Read items waiting for location refresh
        /// </summary>
        /// <returns></returns>
        public async Task<IList<IOrphanTimelineItem>> ReadWaitLocationRefreshItems()
        {
            SQLiteConnection conn = new SQLiteConnection(_dbPath, storeDateTimeAsTicks: true);

            return await Task.Run<List<IOrphanTimelineItem>>(() =>
            {
                var c = conn.Query<Item>(_waitLocationRefreshQuery);
                return c.Cast<IOrphanTimelineItem>().ToList();
            });
        }

        /// <summary>
        /// Read story timeline itmes from database, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="transactionId"></param>
        /// <param name="excludeProtected"></param>
        /// <returns></returns>
        public async Task<IList<IStoryTimelineItem>> ReadStories(SourceType source, string transactionId, bool excludeProtected)
        {
            var conn = GetConnection(transactionId).Connection;
            List<IStoryTimelineItem> items = null;
            if(excludeProtected)
            {
                await Task.Run(() =>
                {
                    var collection = conn.Query<Story>(excludeProtectedStoryQuery, source);
                    items = collection.Cast<IStoryTimelineItem>().ToList();
                });
            }
            else
            {
                await Task.Run(() =>
                {
                    var collection = conn.Query<Story>(storyQuery, source);
                    items = collection.Cast<IStoryTimelineItem>().ToList();
                });
            }

            return items;            
        }

        /// <summary>
        /// Read story
        /// </summary>
        /// <param name="storyId"></param>
        /// <param name="transactionId"></param>
        /// <returns></returns>
        public async Task<IStoryTimelineItem> ReadStory(int storyId, string transactionId = null)
        {
            // Any failure, including an unknown transaction id, yields null instead of an
            // exception, so callers cannot tell a missing story from an error.
            try
            {
                var conn = GetConnection(transactionId).Connection;

                return await Task.Run(() =>
                {
                    return conn.Table<Story>().FirstOrDefault(t => t.StoryId == storyId);
                });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Create story, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="stories"></param>
        /// <param name="transactionId"></param>
        public async Task<int> CreateStory(IList<IStoryTimelineItem> stories, string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;
            return await Task.Run(() =>
            {
                // Returns the number of rows sqlite-net reports as inserted. Unlike the other
                // writes, this one does not bump DataVersion.
                return conn.InsertAll(stories);
            });
        }

        public async Task<IStoryTimelineItem> CreateStory(string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;
            Story story = new Story();
            // A fresh Guid is set before the insert so each new story has its own StoryGuid;
            // Insert fills in the key of the returned object.
            story.StoryGuid = Guid.NewGuid();
            return await Task.Run(() =>
            {
                UpdateRuntimeVersionIfNeeded(transactionId);
                conn.Insert(story);
                return story;
            });
        }

        /// <summary>
        /// Get story items
        /// </summary>
        /// <param name="storyId"></param>
        /// <param name="transactionId"></param>
        /// <returns></returns>
        public async Task<IList<IOrphanTimelineItem>> ReadStoryItems(int storyId, string transactionId = null)
        {
            var conn = GetConnection(transactionId).Connection;

            return await Task.Run(() =>
            {
                var c = conn.Query<Item>("select * from Item where ParentId=? order by Timestamp" , storyId);
                return c.Cast<IOrphanTimelineItem>().ToList();
            });
        }

        /// <summary>
        /// Update story, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="stories"></param>
        /// <param name="transactionId"></param>
        public async Task UpdateStory(IList<IStoryTimelineItem> stories, string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;

            await Task.Run(() =>
            {
                UpdateRuntimeVersionIfNeeded(transactionId);
                conn.UpdateAll(stories);
            });
        }

        /// <summary>
        /// Update story, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="story"></param>
        /// <param name="transactionId"></param>
        public async Task UpdateStory(IStoryTimelineItem story, string transactionId = null)
        {
            SQLiteConnection conn = GetConnection(transactionId).Connection;

            await Task.Run(() =>
            {
                UpdateRuntimeVersionIfNeeded(transactionId);
                conn.Update(story);
            });
        }

        /// <summary>
        /// Delete story, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="stories"></param>
        /// <param name="transactionId"></param>
        public async Task DeleteStory(IList<IStoryTimelineItem> stories, string transactionId = null)
        {
            // Children of a deleted story are first detached (ParentId 0) and marked protected,
            // then the stories are removed, so no item keeps pointing at a story that no longer
            // exists.
            List<IOrphanTimelineItem> newOrphans = null;

            // An empty list does nothing: no version bump and no callback.
            if (stories.Count > 0)
            {
                // Stories with ChildrenCount 0 are assumed to have no items, so they are not
                // queried; an item under such a story would keep its ParentId.
                var nonEmptyStories = stories.Where(o => o.ChildrenCount > 0).ToList();
                if (nonEmptyStories.Count>0)
                {
                    newOrphans = new List<IOrphanTimelineItem>();

                    foreach (var s in nonEmptyStories)
                    {
                        // Reads through the same transaction id, so items added earlier in the
                        // same uncommitted transaction are found too.
                        var items = await ReadStoryItems(s.StoryId, transactionId);
                        foreach (var i in items)
                        {
                            i.ParentId = 0;
                            i.IsProtected = true;
                            newOrphans.Add(i);
                        }
                    }

                }

                SQLiteConnectionContainer conn = GetConnection(transactionId);

                await Task.Run(() =>
                {
                    UpdateRuntimeVersionIfNeeded(transactionId);
                    if(newOrphans != null)
                    {
                        // Orphans are updated before the stories are deleted, both on the same
                        // connection, so inside a transaction they commit or roll back together.
                        conn.Connection.UpdateAll(newOrphans);
                    }
                    conn.Connection.DeleteAll(stories);

                    if (transactionId == null)
                    {
                        if (ContentDeletedAction != null)
                        {
                            ContentDeletedAction(stories.Cast<ITimelineItem>().ToList());
                        }
                    }
                    else
                    {
                        conn.DeletedItems.AddRange(stories);
                    }
                });
            }
        }

        /// <summary>
        /// Delete story, SQLite async operations are slower than sync operations.
        /// Use only if this is actually the bottleneck.
        /// </summary>
        /// <param name="story"></param>
        /// <param name="transactionId"></param>
        public async Task DeleteStory(IStoryTimelineItem story, string transactionId = null)
        {            
            // As in the list overload, the story's items become protected orphans.
            var newOrphans = await ReadStoryItems(story.StoryId, transactionId);
            foreach (var i in newOrphans)
            {
                i.ParentId = 0;
                i.IsProtected = true;
            }
            SQLiteConnectionContainer conn = GetConnection(transactionId);

            await Task.Run(() =>
            {
                UpdateRuntimeVersionIfNeeded(transactionId);
                conn.Connection.UpdateAll(newOrphans);
                // Deletes by the story's Id value rather than by the object, then reports the
                // story itself in a one-element list.
                conn.Connection.Delete<Story>(story.Id);

                if (transactionId == null)
                {
                    if (ContentDeletedAction != null)
                    {
                        var deletedItems = new List<ITimelineItem>();
                        deletedItems.Add(story);
                        ContentDeletedAction(deletedItems);
                    }
                }
                else
                {
                    conn.DeletedItems.Add(story);
                }
            });
        }

        /// <summary>
        /// Get count of Items
        /// </summary>
        /// <returns></returns>
        public async Task<int> ItemCount()
        {
            var conn = new SQLiteAsyncConnection(_dbPath, storeDateTimeAsTicks: true);
            return await conn.ExecuteScalarAsync<int>(itemCount);
        }

        /// <summary>
        /// Start transaction.
        /// </summary>
        /// <returns></returns>
        public string BeginTransaction()
        {
            var guidString = Guid.NewGuid().ToString();

            // The connection is created and its transaction started under the lock, so the id is
            // visible to other callers only once the transaction is open.
            lock (_transactions)
            {
                var conn = new SQLiteConnectionContainer(new SQLiteConnection(_dbPath, storeDateTimeAsTicks: true));
                conn.Connection.BeginTransaction();
                // The Guid string is the key; Commit or Rollback must be called with it to remove
                // the entry and end the transaction.
                _transactions.Add(guidString, conn);
                
            }

            return guidString;
        }

        /// <summary>
        /// Rollback the ongoing transaction.
        /// </summary>
        /// <param name="transactionId"></param>
        public void Rollback(string transactionId)
        {
            SQLiteConnectionContainer conn;

            lock (_transactions)
            {
                if (_transactions.TryGetValue(transactionId, out conn))
                {
                    conn.Connection.Rollback();
                    _transactions.Remove(transactionId);
                }
                else
                {
                    // An unknown or already finished id throws, so ending a transaction twice is
                    // reported.
                    throw new ArgumentException(transactionId);
                }
            }
        }

        /// <summary>
        /// Commit the ongoing transaction.
        /// </summary>
        /// <param name="transactionId"></param>
        public void Commit(string transactionId)
        {
            SQLiteConnectionContainer conn;

            lock (_transactions)
            {
                if (_transactions.TryGetValue(transactionId, out conn))
                {
                    // Called without the id, so this is the single version bump for every write
                    // made inside the transaction.
                    UpdateRuntimeVersionIfNeeded();
                    conn.Connection.Commit();
                    _transactions.Remove(transactionId);

                    // Deleted items gathered during the transaction are reported only after the
                    // commit succeeds; if Commit throws, the action is not called and the entry
                    // stays in the dictionary.
                    if (ContentDeletedAction != null && conn.DeletedItems.Count > 0)
                    {
                        ContentDeletedAction(conn.DeletedItems);
                    }

                }
                else
                {
                    throw new ArgumentException(transactionId);
                }
            }
        }

        /// <summary>
        /// Delegate to be called after content has been deleted.
        /// </summary>
        public Action<IList<ITimelineItem>> ContentDeletedAction { get; set; }

        /// <summary>
        /// Data runtime version.
        /// </summary>
        public int DataVersion
        {
            get { return _dbRuntimeVersion; }
        }

        /// <summary>
        /// Bumps the data version only for work done outside a transaction; transactional writes
        /// pass their id and are counted once, when Commit calls this with no id. A transaction
        /// that is rolled back therefore never changes DataVersion.
        /// </summary>
        private void UpdateRuntimeVersionIfNeeded(string transactionId = null)
        {
            // Runtime version needs to be updated when transaction is committed.
            if (transactionId == null)
            {
                // Interlocked keeps the count exact when several Task.Run bodies write at once,
                // since each write runs on a pool thread.
                Interlocked.Increment(ref _dbRuntimeVersion);
            }
        }
    }
}
