/*
 * Asynchronous database reads and writes of timeline items and stories, grouped by string
 * transaction ids. BeginTransaction returns an id that Commit, Rollback and the transactionId
 * parameters take; PersistentStorage forwards its calls here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// The timeline database: stories and items with string-keyed transactions. A null transaction
    /// id runs the call on its own connection.
    /// </summary>
    public interface IDb
    {
        Task CreateItem(IList<IOrphanTimelineItem> items, string transactionId = null);

        Task<IList<StoryItemId>> ReadStoryItemId();

        /// <summary>
        /// PersistentStorage.InsertItems calls this with Media, orphansOnly false and
        /// includeUserSplit true, and uses the returned ids to choose between UpdateItem and
        /// CreateItem.
        /// </summary>
        Task<IList<IOrphanTimelineItem>> ReadItem(SourceType source, string transactionId = null, bool orphansOnly = false, bool includeUserSplit = false);

        Task<IOrphanTimelineItem> ReadItem(string itemId);

        Task UpdateItem(IList<IOrphanTimelineItem> items, string transactionId = null);

        Task DeleteItem(IList<IOrphanTimelineItem> items, string transactionId = null);

        Task<IList<IOrphanTimelineItem>> ReadWaitLocationRefreshItems();

        /// <summary>
        /// Unlike most reads here, the transaction id has no default and must be passed, null
        /// included.
        /// </summary>
        Task<IList<IStoryTimelineItem>> ReadStories(SourceType source, string transactionId, bool excludeProtected);

        Task<IStoryTimelineItem> ReadStory(int storyId, string transactionId = null);

        Task<int> CreateStory(IList<IStoryTimelineItem> stories, string transactionId = null);

        Task<IList<IOrphanTimelineItem>> ReadStoryItems(int storyId, string transactionId = null);

        Task UpdateStory(IList<IStoryTimelineItem> stories, string transactionId = null);

        Task UpdateStory(IStoryTimelineItem story, string transactionId = null);

        Task DeleteStory(IList<IStoryTimelineItem> stories, string transactionId = null);

        Task DeleteStory(IStoryTimelineItem story, string transactionId = null);

        string BeginTransaction();

        void Rollback(string transactionId);

        void Commit(string transactionId);

        /// <summary>
        /// PersistentStorage exposes this same property through its own ContentDeletedAction.
        /// </summary>
        Action<IList<ITimelineItem>> ContentDeletedAction { get; set; }

        int DataVersion { get; }
    }
}
