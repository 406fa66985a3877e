/*
 * Deletes timeline items and stories from persistent storage, then removes their media files from
 * disk. Execute first moves children back to their original parent and collects every item to
 * delete, including all items of each story being deleted. It then finds the other stories those
 * items leave behind. In one transaction it deletes the items, then either recomputes or dissolves
 * each of those stories, deletes the stories and commits. Files are deleted only after the commit,
 * and OnCompleted runs last with the list that was passed in.
 */
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.AppData.Media;
using Lumia.OneGallery.AppLogic.TimelineClustering;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Utils;
using Lumia.OneGallery.Persistence;
using Lumia.Performance.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace Lumia.OneGallery.AppData
{
    public class Delete
    {
        /// <summary>
        /// Invoked through DelegateHelper.SafeInvoke after the files are deleted, receiving the
        /// same list given to Execute.
        /// </summary>
        public Action<IList<ITimelineItem>> OnCompleted;

        private readonly IPersistentStorage _storage;
        private readonly IMediaPortal _mediaPortal;
        
        public Delete(IPersistentStorage storage, IMediaPortal mediaPortal)
        {
            _storage = storage;
            _mediaPortal = mediaPortal;
        }

        public async System.Threading.Tasks.Task Execute(IList<ITimelineItem> items)
        {
           // Restore the original parent of the children
            foreach (var c in items.Where(o => o.OriginalParentId != 0))
            {               
                    // This must happen before parent stories are collected, because ParentId
                    // decides which stories lose a child.
                    c.ParentId = c.OriginalParentId;
            }


            // Handle orphans
            var orphans = items.Where(item => item is IOrphanTimelineItem).Cast<IOrphanTimelineItem>().ToList();
            var stories = items.Where(item => item is IStoryTimelineItem).Cast<IStoryTimelineItem>().ToList();


            // Children of each deleted story are fetched concurrently, outside any transaction,
            // and added to the orphans so they are deleted as well.
            var parentStories = await Task.WhenAll(stories.Select(story => _storage.GetItemsForStory(story.StoryId, null)));
            orphans.AddRange(parentStories.SelectMany(l => l));

            List<int> parentStoryIds = new List<int>();
            foreach (var orphan in orphans.Where(itm => itm.ParentId != 0))
            {
                // Each parent is collected once, and only if it is not already being deleted;
                // orphans with parents 7, 7 and 9, with story 9 in the list, yield [7].
                if (!stories.Where(s => s.StoryId == orphan.ParentId).Any() && !parentStoryIds.Contains(orphan.ParentId))
                    parentStoryIds.Add(orphan.ParentId);
            }


            using (var transaction = _storage.StartTransaction())
            {
                // Delete items and stories in a specific order
                // Remove orphans
                await _storage.DeleteItems( orphans, transaction.Id );

                if (parentStoryIds.Count > 0)
                {
                    foreach (var storyId in parentStoryIds)
                    {
                        // update the parent(s) of the story that is being removed
                        var storyItems = await _storage.GetItemsForStory( storyId, transaction.Id);

                        // A story left with two or more children survives, and its summary fields
                        // are recomputed from those children.
                        if (storyItems.Count > 1)
                        {
                            var story = await _storage.GetStory(storyId, transaction.Id);

                            await UpdateStoryProperties(story, transaction.Id);
                            await _storage.UpdateStory(story, transaction.Id);
                        }
                        else
                        {
                            // With a single child left, that child is made top-level and protected
                            // and reinserted. The story is then queued for deletion; with no
                            // children left, it is simply queued.
                            if (storyItems.Count > 0)
                            {
                                foreach (var orphanToInsert in storyItems)
                                {
                                    orphanToInsert.ParentId = 0;
                                    orphanToInsert.IsProtected = true;
                                }

                                await _storage.InsertItems(storyItems, transaction.Id, true, 1000);
                            }

                            stories.Add( new Persistence.Story { StoryId = storyId, });
                        }
                    }
                }

                // This runs after the parent updates, so dissolved stories added to the list are
                // deleted too.
                await _storage.DeleteStories(stories, transaction.Id);
                transaction.Commit();
            }

            // Media lookups by orphan Id run after the commit; each file path then expands to its
            // associated files.
            var mediaFiles = await Task.WhenAll(orphans.Select(item => _mediaPortal.GetMediaFileByIdAsync(item.Id).AsTask()));
            var allPaths = mediaFiles.Select(mf => mf.FilePath);

            List<string> fileNames = new List<string>();
            foreach (var path in allPaths)
                fileNames.AddRange(MediaContainer.GetAssociatedFiles(path));

            // Delete files after successfully deleted stuff from the database
            Filesystem.DeleteFiles(fileNames.ToArray());

            DelegateHelper.SafeInvoke(OnCompleted, items);
        }

        /// <summary>
        /// Reads the story's current children within the transaction and builds a StoryContainer
        /// from them. It copies the computed locations, time range, icon and child count onto the
        /// given story; the caller persists the story.
        /// </summary>
        private async Task UpdateStoryProperties(IStoryTimelineItem story, string transactionId)
        {
            // 1. Get the items that are child of the story
            var items = await _storage.GetItemsForStory(story.StoryId, transactionId);

            // 2. Create the container
            var storyContainer = new StoryContainer((() => new Persistence.Story() as IStoryTimelineItem),
                (id => new Item(id)), items);

            // 3. Set the updated values
            var updatedStory = storyContainer.Story;
            story.PrimaryLocationId = updatedStory.PrimaryLocationId;
            story.SecondaryLocationId = updatedStory.SecondaryLocationId;
            story.Timestamp = updatedStory.Timestamp;
            story.EndTimestamp = updatedStory.EndTimestamp;
            story.IconImageId = updatedStory.IconImageId;
            story.ChildrenCount = updatedStory.ChildrenCount;
        }
    }
}
