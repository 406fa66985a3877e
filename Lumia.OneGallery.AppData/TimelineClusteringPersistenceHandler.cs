/*
 * Applies a sync result to persistent storage and regroups old-enough timeline items into stories
 * inside one storage transaction. ReclusterTimeline deletes and inserts the synced files, reloads
 * the media items, keeps those older than two hours, loads the stored stories into the story
 * library and hands the unclustered items to the clustering engine. Saving the clustering result
 * goes through an internals object, which the public constructor builds from the same storage and
 * an empty-list factory. The transaction is committed only when the storage data version still
 * matches the caller's runtime id; otherwise it rolls back and reports TryAgain.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lumia.OneGallery.AppLogic.TimelineClustering;
using System.Linq;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;

namespace Lumia.OneGallery.AppData
{
    public class TimelineClusteringPersistenceHandler
    {
        /// <summary>
        /// Items stamped within two hours of now are left out of clustering; an item stamped 10:00
        /// becomes eligible only after 12:00.
        /// </summary>
        private readonly TimeSpan _delayedClusteringTimeSpan = TimeSpan.FromHours(2);

        readonly ITimelineClustering _clustering;
        readonly IStoryLibrary _library;
        readonly IPersistentStorage _storage;
        readonly ITimelineClusteringPersistenceHandlerInternals _internals;


        internal TimelineClusteringPersistenceHandler(IPersistentStorage storage, ITimelineClustering clustering, IStoryLibrary library, ITimelineClusteringPersistenceHandlerInternals internals)
        {
            _storage = storage;
            _clustering = clustering;
            _library = library;
            _internals = internals;
        }


        public TimelineClusteringPersistenceHandler(IPersistentStorage storage, ITimelineClustering timelineClustering, IStoryLibrary library)
            : this(storage, timelineClustering, library,
                new TimelineClusteringPersistenceHandlerInternals(storage, () => new System.Collections.Generic.List<IOrphanTimelineItem>()))
        {
        }


        /// <summary>
        /// Applies sync changes and regroups old-enough items into stories, all in one transaction.
        /// Any exception gives Error.
        /// </summary>
        public async Task<ClusteringChangeSeverity> ReclusterTimeline(Synchronization.ISyncResult result, bool isFirstTimeFlow = false, int runtimeId = -1)
        {
            ClusteringChangeSeverity clusteringSeverity;
            try
            {
                using (var trans = _storage.StartTransaction())
                {
                    await _storage.DeleteItems(result.DeletedFiles, trans.Id);
                    await _storage.InsertItems(result.NewFiles, trans.Id, isFirstTimeFlow);

                    var currentItems = await _storage.GetItems(SourceType.Media, trans.Id, true, false);

                    // Every old-enough item is kept here, clustered or not; all of them go to
                    // UpdateClusters and are written back at the second insert, while only the
                    // unclustered subset is reclustered.
                    var newItems = currentItems.Where(IsOldEnough).ToList();

                    var stories = await _storage.GetStories(SourceType.Media, trans.Id, false);
                    _library.Initialize(stories);

                    // Don't recluster items that are in currently clustered items.
                    var notClusteredItems = newItems.Where(i => !i.IsClustered).ToList();

                    // Do process every item that was deleted during sync and delete them
                    // from the clusters
                    var clusteringResult = _clustering.UpdateClusters(stories, notClusteredItems, newItems, result.DeletedFiles);

                    // The flags are set after UpdateClusters, so the engine still sees these items
                    // as unclustered; the insert below writes the flags in the same transaction.
                    foreach (var item in notClusteredItems)
                    {
                        item.IsClustered = true;
                    }

                    await _storage.InsertItems(newItems, trans.Id, true);

                    try
                    {
                        // The default runtimeId of -1 skips the data-version check, so a
                        // successful persist is then committed.
                        clusteringSeverity =
                            await _internals.PersistClusteringResult(clusteringResult, currentItems, trans.Id);
                        // don't commit if database is reset
                        if (runtimeId != -1 && _storage.DataVersion != runtimeId)
                        {
                            trans.Rollback();

                            clusteringSeverity = ClusteringChangeSeverity.TryAgain;

                        }
                        else
                        {
                            trans.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // Rolling back here means the earlier deletes and inserts under this
                        // transaction are not committed either.
                        trans.Rollback();
                        clusteringSeverity = ClusteringChangeSeverity.Error;
                    }


                    return clusteringSeverity;
                }
            }
            catch (Exception e)
            {
                // This catches failures before persisting, such as storage reads or
                // UpdateClusters; the using block disposes the transaction without a commit.
                return ClusteringChangeSeverity.Error;

            }
        }


        bool IsOldEnough(ITimelineItem item)
        {
            return IsOldEnough(item.Timestamp);
        }

        bool IsOldEnough(DateTime itemDate)
        {
            // DateTime.Now is local time, so the check assumes Timestamp is local too; exactly two
            // hours old does not count.
            return DateTime.Now - itemDate > _delayedClusteringTimeSpan;
        }

        public interface ITimelineClusteringPersistenceHandlerInternals
        {
            Task<ClusteringChangeSeverity> PersistClusteringResult(IClusteringResult result,
                IList<IOrphanTimelineItem> orphanList, string transactionId);
        }
    }
}
