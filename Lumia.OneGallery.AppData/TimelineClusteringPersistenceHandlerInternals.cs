namespace Lumia.OneGallery.AppData
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Common;
    using AppLogic.TimelineClustering;
    using Persistence;

    /// <summary>
    /// Handles and stores the results provided by the clustering algorithm.
    /// </summary>
    internal class TimelineClusteringPersistenceHandlerInternals:
        TimelineClusteringPersistenceHandler.ITimelineClusteringPersistenceHandlerInternals
    {
        /// <summary>
        /// A delegate that is invoked when new orphan item is added to a new story.
        /// </summary>
        /// <returns>A list of IOrphanTimelineItems.</returns>
        public delegate IList<IOrphanTimelineItem> CreateItemList();
        private readonly IPersistentStorage _storage;

        private CreateItemList ItemListCreator { get; set; }

        public TimelineClusteringPersistenceHandlerInternals(IPersistentStorage storage, CreateItemList itemListCreator)
        {
            _storage = storage;
            ItemListCreator = itemListCreator;
        }

        /// <summary>
        /// Set story properties based on updated orphans inside it.
        /// </summary>
        /// <param name="story">The story which should be updated.</param>
        /// <param name="transactionId">Identifier for the transaction in which this method is called.</param>
        /// <returns>Boolean telling whether the story has changes and should be updated to db.</returns>
        private async Task<bool> UpdateStoryProperties(IStoryTimelineItem story, string transactionId)
        {
            // Reads the story's items inside the same transaction, so changes made earlier in this
            // transaction are included.
            var orphans = await _storage.GetItemsForStory(story.StoryId, transactionId);
            if (orphans != null && orphans.Any())
            {
                try
                {
                    // Rebuilds a temporary story from the stored items only to read back its
                    // derived fields; any exception while rebuilding is swallowed and reported as
                    // false, which makes the caller delete the story.
                    var container = new StoryContainer(() => new Story(), id => new Item(id), orphans);
                    var newStory = container.Story;
                    story.PrimaryLocationId = newStory.PrimaryLocationId;
                    story.SecondaryLocationId = newStory.SecondaryLocationId;
                    story.Timestamp = newStory.Timestamp;
                    story.EndTimestamp = newStory.EndTimestamp;
                    story.IconImageId = newStory.IconImageId;
                    story.ChildrenCount = newStory.ChildrenCount;
                    return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Persists the clustering result.
        /// </summary>
        /// <param name="result">The clustering result.</param>
        /// <param name="orphanList">An old list of orphan items.</param>
        /// <param name="transactionId">Identifier for the transaction in which this method is called.</param>
        /// <returns>A <see cref="ClusteringChangeSeverity" /> value to indicate the gravity of the changes</returns>
        public async Task<ClusteringChangeSeverity> PersistClusteringResult(IClusteringResult result,
            IList<IOrphanTimelineItem> orphanList, string transactionId)
        {
            if (result.ModifiedStories.Any())
            {
                foreach (var story in result.ModifiedStories)
                {
                    var updateSuccess = await UpdateStoryProperties(story, transactionId);
                    if (!updateSuccess)
                    {
                        // A story with no remaining items, or whose rebuild threw, is queued for
                        // deletion here, so it is deleted in the step below; it also stays in
                        // ModifiedStories and is still passed to UpdateStories before that
                        // deletion.
                        result.RemovedStories.Add(story);
                    }
                }

                await _storage.UpdateStories(result.ModifiedStories, transactionId);
            }

            if (result.RemovedStories.Any())
            {
                await _storage.DeleteStories(result.RemovedStories, transactionId);
            }

            if (result.NewStories.Any())
            {
                foreach (var story in result.NewStories)
                {
                    // New stories produced by this grouping run are always stamped as timeline
                    // stories before they are created.
                    story.Source = SourceType.Timeline;
                }

                await _storage.CreateStories(result.NewStories, transactionId);
            }

            if (result.ChangedItems.Any())
            {
                // The list comes from the injected factory, so its concrete type is chosen by the
                // caller; it may end up empty and is still passed to InsertItems.
                var list = ItemListCreator();
                // Each pair holds the target story first and the moved item second; only items
                // that exist in the old orphan list are re-parented and saved, others are skipped.
                foreach (var p in result.ChangedItems)
                {
                    var item = orphanList.FirstOrDefault(o => o.Id == p.Item2.Id);
                    if (item != null)
                    {
                        item.ParentId = p.Item1.StoryId;
                        list.Add(item);
                    }
                }

                await _storage.InsertItems(list, transactionId);
            }

            // Any non-empty change set counts as high severity; there is no intermediate level,
            // and removed stories include those added by the refresh loop above.
            return result.ModifiedStories.Any() || result.NewStories.Any() || result.RemovedStories.Any() ||
                   result.ChangedItems.Any()
                ? ClusteringChangeSeverity.MajorChange
                : ClusteringChangeSeverity.NoChange;
        }
    }
}
