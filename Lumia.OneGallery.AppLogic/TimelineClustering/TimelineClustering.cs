using System;
using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    /// <summary>
    /// Class for clustering timeline items based on their location and timestamp.
    /// </summary>
    public class TimelineClustering : ITimelineClustering
    {
        #region Class fields

        /// <summary>
        /// UpdateClusters assumes _library was initialized with the existing stories beforehand;
        /// existingStories itself is only null-checked here.
        /// </summary>
        readonly IClusteringSettings _settings;
        readonly Location _location;
        readonly IStoryAuthor _author;
        readonly IStoryLibrary _library;

        #endregion

        #region Public and delegate facing members

        /// <summary>
        /// Construct a timeline clustering instance.
        /// </summary>
        /// <param name="author">Story author. Expected to be provided with timeline data.</param>
        /// <param name="library">Story library</param>
        /// <param name="settings">Settings object.</param>
        public TimelineClustering(IStoryAuthor author, IStoryLibrary library, IClusteringSettings settings)
        {
            // Checking for null
            var parameterDictionary = new Dictionary<string, object>
            {
                { "author", author },
                { "library", library },
                { "settings", settings }
            };

            CheckAndThrowArgumentNullException(parameterDictionary);

            _settings = settings;
            _author = author;
            _library = library;
            _location = new Location(settings);
        }

        static void CheckAndThrowArgumentNullException(Dictionary<string, object> parameterDictionary)
        {
            foreach (var param in parameterDictionary)
            {
                if (param.Value == null)
                {
                    throw new ArgumentNullException(param.Key);
                }
            }
        }

        public IClusteringResult UpdateClusters(IList<IStoryTimelineItem> existingStories,
            IList<IOrphanTimelineItem> orphanItems,
            IList<IOrphanTimelineItem> newItems,
            IList<IOrphanTimelineItem> deletedItems)
        {
            // Checking for null
            var parameterDictionary = new Dictionary<string, object>
            {
                { "existingStories", existingStories },
                { "orphanItems", orphanItems },
                { "newItems", newItems },
                { "deletedItems", deletedItems }
            };

            CheckAndThrowArgumentNullException(parameterDictionary);

            var clusteringResult = new ClusteringResult();

            //Making sure the items are ordered by Timestamp.
            newItems = newItems.OrderBy(item => item.Timestamp).ToList();

            // Null when there are no new items, so the orphan phases below are skipped entirely.
            var orphansToCluster = FilterOrphansByDateRange(orphanItems, newItems);

            // Try to find orphans belonging to existing stories and remove existing orphans that overlap 
            // stories and thus need to be removed in the modified phase
            if (orphansToCluster != null && orphansToCluster.Any())
            {
                // Runs before the deletions so that stories which gain items are already in the
                // modified list when small stories are pruned.
                orphansToCluster = _library.AddItemsToStories(orphansToCluster);
            }


            // Filter out deleted timeline items (remove from cluster library or existing stories)
            if (deletedItems.Any())
            {
                _library.DeleteItems(deletedItems);
            }


            // Run clustering algorithm to find new stories from orphan timeline items
            if (orphansToCluster != null && orphansToCluster.Any())
            {
                _author.StartAuthoring(orphansToCluster.FirstOrDefault());
                foreach (var item in orphansToCluster)
                {
                    // Skips the start item by equality; any later item equal to it is skipped as
                    // well.
                    if (!item.Equals(orphansToCluster.FirstOrDefault()))
                    {
                        _author.AddItem(item);
                    }
                }
                _author.StopAuthoring();

                var resultStories = _author.NewStories;

                // Unwrap story objects for model update
                foreach (var result in resultStories)
                {
                    clusteringResult.NewStories.Add(result.Story);
                    // Items of new stories come first in ChangedItems, followed by items added to
                    // existing stories.
                    clusteringResult.ChangedItems = clusteringResult.ChangedItems.Concat(result.Items).ToList();
                }
            }


            clusteringResult.ModifiedStories = clusteringResult.ModifiedStories.Concat(_library.ModifiedStories).ToList();
            clusteringResult.ChangedItems = clusteringResult.ChangedItems.Concat(_library.ModifiedItems).ToList();
            clusteringResult.RemovedStories = clusteringResult.RemovedStories.Concat(_library.RemovedStories).ToList();


            return clusteringResult;
        }

        IList<IOrphanTimelineItem> FilterOrphansByDateRange(IEnumerable<IOrphanTimelineItem> orphanItems, ICollection<IOrphanTimelineItem> newItems)
        {
            IList<IOrphanTimelineItem> orphansToCluster = null;
            if (newItems.Count > 0)
            {
                // Only orphans strictly within TimeSpanAway of the new items' range are
                // reconsidered; older orphans stay as they are.
                var oldest = newItems.First().Timestamp.Add(-_settings.TimeSpanAway);
                var newest = newItems.Last().Timestamp.Add(_settings.TimeSpanAway);
                orphansToCluster = orphanItems.Where(item => item.Timestamp > oldest && item.Timestamp < newest).ToList();
            }

            return orphansToCluster;
        }

        #endregion

        #region Types

        public delegate IStoryTimelineItem StoryCreator();

        public delegate IOrphanTimelineItem ItemCreator(string id);

        #endregion
    }
}
