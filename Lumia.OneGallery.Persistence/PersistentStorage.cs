/*
 * Implements IPersistentStorage over an IDb, mostly by forwarding each member with the same
 * arguments. InsertItems adds logic: it reads the stored ids and splits the list into updates and
 * creates. StartTransaction wraps BeginTransaction, Commit and Rollback in a disposable handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// IPersistentStorage over the timeline database.
    /// </summary>
    public class PersistentStorage : IPersistentStorage
    {
        /// <summary>
        /// Holds no other state; transactions and content live in this database.
        /// </summary>
        private readonly IDb _db;

        public PersistentStorage(IDb db)
        {
            _db = db;
        }

        /// <summary>
        /// Setting or reading this sets or reads the database's own action.
        /// </summary>
        public Action<IList<ITimelineItem>> ContentDeletedAction
        {
            get { return _db.ContentDeletedAction; }
            set { _db.ContentDeletedAction = value; }
        }

        public int DataVersion
        {
            get { return _db.DataVersion; }
        }

        public string BeginTransaction()
        {
            return _db.BeginTransaction();
        }

        public void Commit(string transactionId)
        {
            _db.Commit(transactionId);
        }

        public void Rollback(string transactionId)
        {
            _db.Rollback(transactionId);
        }

        /// <summary>
        /// Opens the database transaction at once; the caller owns the handle and disposes it, so
        /// an uncommitted transaction is rolled back.
        /// </summary>
        public IStorageTransaction StartTransaction()
        {
            return new Transaction(_db);
        }

        public Task<IOrphanTimelineItem> GetItem(string id)
        {
            return _db.ReadItem(id);
        }

        public Task<IList<IOrphanTimelineItem>> GetItems(SourceType source, string transactionId, bool orphansOnly, bool includeUserSplit)
        {
            return _db.ReadItem(source, transactionId, orphansOnly, includeUserSplit);
        }

        public Task<IList<IOrphanTimelineItem>> GetItemsForStory(int storyId, string transactionId = null)
        {
            return _db.ReadStoryItems(storyId, transactionId);
        }

        /// <summary>
        /// The database returns concrete StoryItemId rows; Cast and ToList copy them into a new
        /// list typed by the interface, since IList&lt;StoryItemId&gt; is not an
        /// IList&lt;IStoryItemId&gt;.
        /// </summary>
        public async Task<IList<IStoryItemId>> GetStoryItemIds()
        {
            return (await _db.ReadStoryItemId()).Cast<IStoryItemId>().ToList();
        }

        public Task<IList<IOrphanTimelineItem>> GetWaitLocationRefreshItems()
        {
            return _db.ReadWaitLocationRefreshItems();
        }

        public Task<IStoryTimelineItem> GetStory(int storyId, string transactionId = null)
        {
            return _db.ReadStory(storyId, transactionId);
        }

        public Task<IList<IStoryTimelineItem>> GetStories(SourceType source, string transactionId, bool excludeProtected)
        {
            return _db.ReadStories(source, transactionId, excludeProtected);
        }

        /// <summary>
        /// Passes a null transaction id, so the insert runs outside any transaction.
        /// </summary>
        public Task InsertItems(IList<IOrphanTimelineItem> items, bool replace)
        {
            return InsertItems(items, null, replace);
        }

        public async Task InsertItems(IList<IOrphanTimelineItem> items, string transactionId = null, bool replace = false, int batchSize = 0)
        {
            // An empty list returns before the full read of stored items, so it costs no database
            // call.
            if (items.Count == 0)
            {
                return;
            }

            // Read through the same transaction, so rows it inserted already are updated.
            var stored = new HashSet<string>((await _db.ReadItem(SourceType.Media, transactionId, false, true)).Select(i => i.Id));
            // Example: items A, B, C with only A stored give existing [A] and added [B, C]; A is
            // updated, B and C created.
            var existing = items.Where(i => stored.Contains(i.Id)).ToList();
            var added = items.Where(i => !stored.Contains(i.Id)).ToList();
            // Either write is skipped when its part is empty; updates go first.
            if (existing.Count > 0)
            {
                await _db.UpdateItem(existing, transactionId);
            }
            if (added.Count > 0)
            {
                await _db.CreateItem(added, transactionId);
            }
        }

        public Task DeleteItems(IList<IOrphanTimelineItem> items, string transactionId)
        {
            return _db.DeleteItem(items, transactionId);
        }

        public Task CreateStories(IList<IStoryTimelineItem> stories, string transactionId)
        {
            return _db.CreateStory(stories, transactionId);
        }

        public Task UpdateStory(IStoryTimelineItem story, string transactionId)
        {
            return _db.UpdateStory(story, transactionId);
        }

        public Task UpdateStories(IList<IStoryTimelineItem> stories, string transactionId)
        {
            return _db.UpdateStory(stories, transactionId);
        }

        public Task DeleteStory(IStoryTimelineItem story, string transactionId)
        {
            return _db.DeleteStory(story, transactionId);
        }

        public Task DeleteStories(IList<IStoryTimelineItem> stories, string transactionId)
        {
            return _db.DeleteStory(stories, transactionId);
        }

        /// <summary>
        /// Once committed or rolled back, further Rollback calls and Dispose do nothing.
        /// </summary>
        private sealed class Transaction : IStorageTransaction
        {
            private readonly IDb _db;
            /// <summary>
            /// True until Commit or the first Rollback; it guards the rollback so it reaches the
            /// database at most once.
            /// </summary>
            private bool _open = true;

            public Transaction(IDb db)
            {
                _db = db;
                Id = db.BeginTransaction();
            }

            public string Id { get; private set; }

            public void Commit()
            {
                // Cleared before committing so the Dispose at the end of a using block does not
                // roll back what was committed.
                _open = false;
                _db.Commit(Id);
            }

            public void Rollback()
            {
                if (_open)
                {
                    _open = false;
                    _db.Rollback(Id);
                }
            }

            public void Dispose()
            {
                Rollback();
            }
        }
    }
}
