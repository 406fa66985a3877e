/*
 * Contract for storing timeline stories and items, with two ways to run a transaction:
 * BeginTransaction, Commit and Rollback on raw string ids, or StartTransaction for a disposable
 * handle. The other members take that id as transactionId to join the transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// A transaction that is rolled back when it is disposed while still open.
    /// </summary>
    public interface IStorageTransaction : IDisposable
    {
        /// <summary>
        /// The id the database gave when the transaction began; pass it as transactionId to make
        /// calls part of this transaction.
        /// </summary>
        string Id { get; }

        void Commit();

        void Rollback();
    }

    /// <summary>
    /// The app's storage of stories and items.
    /// </summary>
    public interface IPersistentStorage
    {
        Action<IList<ITimelineItem>> ContentDeletedAction { get; set; }

        int DataVersion { get; }

        string BeginTransaction();

        void Commit(string transactionId);

        void Rollback(string transactionId);

        /// <summary>
        /// Begins the transaction at once; Merge wraps it in a using block and calls Commit last,
        /// so an exception before Commit rolls everything back.
        /// </summary>
        IStorageTransaction StartTransaction();

        Task<IOrphanTimelineItem> GetItem(string id);

        Task<IList<IOrphanTimelineItem>> GetItems(SourceType source, string transactionId, bool orphansOnly, bool includeUserSplit);

        Task<IList<IOrphanTimelineItem>> GetItemsForStory(int storyId, string transactionId = null);

        Task<IList<IStoryItemId>> GetStoryItemIds();

        Task<IList<IOrphanTimelineItem>> GetWaitLocationRefreshItems();

        Task<IStoryTimelineItem> GetStory(int storyId, string transactionId = null);

        Task<IList<IStoryTimelineItem>> GetStories(SourceType source, string transactionId, bool excludeProtected);

        /// <summary>
        /// Inserts the items, or updates those whose Id is stored already.
        /// </summary>
        Task InsertItems(IList<IOrphanTimelineItem> items, bool replace);

        /// <summary>
        /// The transactionId overload; an empty list returns without touching the database.
        /// </summary>
        Task InsertItems(IList<IOrphanTimelineItem> items, string transactionId = null, bool replace = false, int batchSize = 0);

        Task DeleteItems(IList<IOrphanTimelineItem> items, string transactionId);

        Task CreateStories(IList<IStoryTimelineItem> stories, string transactionId);

        Task UpdateStory(IStoryTimelineItem story, string transactionId);

        Task UpdateStories(IList<IStoryTimelineItem> stories, string transactionId);

        Task DeleteStory(IStoryTimelineItem story, string transactionId);

        Task DeleteStories(IList<IStoryTimelineItem> stories, string transactionId);
    }
}
