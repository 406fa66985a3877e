using System;
using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppData.Synchronization
{
    /// <summary>
    /// Works out which media items were added to or removed from the device since the stored
    /// timeline was last brought in step.
    /// </summary>
    public class SyncHandler : ISyncHandler
    {
        /// <summary>
        /// Holds the result of the latest Synchronize call, so callers can read it after the call
        /// returns.
        /// </summary>
        public ISyncResult LastResult;

        readonly Extensions.ItemCreator _createItem;
        readonly ISyncResultCreator _createSyncResult;

        /// <summary>
        /// Returns a new sync result.
        /// </summary>
        /// <param name="deletedItems">Items that were removed from the data source.</param>
        /// <param name="newItems">Items that were added to the data source.</param>
        public delegate ISyncResult ISyncResultCreator(IList<IOrphanTimelineItem> deletedItems,
            IList<IOrphanTimelineItem> newItems);

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="createItem">New item creator.</param>
        /// <param name="createSyncResult">New sync result creator.</param>
        public SyncHandler(Extensions.ItemCreator createItem, ISyncResultCreator createSyncResult)
        {
            // Both creators are needed on every sync, so a missing one fails here rather than
            // partway through a run.
            if (createItem == null) { throw new ArgumentNullException("createItem"); }
            if (createSyncResult == null) { throw new ArgumentNullException("createSyncResult"); }

            _createItem = createItem;
            _createSyncResult = createSyncResult;
        }

        /// <summary>
        /// Compares stored items to a list of media files to determine any changes 
        /// that have taken place while sync was offline.
        /// </summary>
        /// <param name="storedItems"></param>
        /// <param name="mediaFiles"></param>
        /// <param name="source"></param>
        /// <returns>A collection of media files that have been changed.</returns>
        public ISyncResult Synchronize(IList<IItemId> storedItems, IList<Lumia.MediaPortal.Base.IMediaFile> mediaFiles, SourceType source)
        {
            var itemsToAdd = new List<IOrphanTimelineItem>();
            var itemsToRemove = new List<IOrphanTimelineItem>();

            // The walk below is a merge of two sorted lists. Both lists must be sorted the same
            // way string.Compare ranks ids, or matching ids would be missed and reported as a
            // removal plus an addition.
            var orderedStoredItems = (from item in storedItems orderby item.Id select item).ToArray();
            var orderedMediaFiles = (from item in mediaFiles orderby item.Id select item).ToArray();

            // Each pass moves at least one index forward, so the break always ends the loop.
            // Anything left over is handled by the two loops after it.
            int inCollectionIndex = 0, onDiskIndex = 0;

            // go through both lists until one of them runs out
            while (true)
            {
                // we've gone through one of the lists, break to add or remove the rest of the items
                if (inCollectionIndex >= orderedStoredItems.Length || onDiskIndex >= orderedMediaFiles.Length)
                {
                    break;
                }

                var awaitingRemoval = orderedStoredItems[inCollectionIndex];
                var awaitingAddition = orderedMediaFiles[onDiskIndex];

                // With duplicate ids, only one pair matches. The extra stored copy then compares
                // lower than the next file and is listed for removal.
                var compare = string.Compare(awaitingRemoval.Id, awaitingAddition.Id);
                // item in collection and on disk (have the same file paths)
                if (compare == 0)
                {
                    inCollectionIndex++;
                    onDiskIndex++;
                }
                // item in collection but not on disk, remove from collection
                else if (compare < 0)
                {
                    inCollectionIndex++;

                    // A removal only needs its id, so a new blank item is created rather than
                    // reusing the stored one.
                    var remove = _createItem();
                    remove.Id = awaitingRemoval.Id;
                    itemsToRemove.Add(remove);
                }
                // item on disk but not in collection, add to collection
                else if (compare > 0)
                {
                    var add = Extensions.ToOrphanTimelineItem(awaitingAddition, _createItem);

                    itemsToAdd.Add(add);
                    onDiskIndex++;
                }
            }

            // Stored ids above the last media file are gone from the device. With no media files,
            // every stored item ends up here.
            for (var i = inCollectionIndex; i < orderedStoredItems.Length; i++)
            {
                var awaitingRemoval = orderedStoredItems[i];
                var remove = _createItem();
                remove.Id = awaitingRemoval.Id;
                itemsToRemove.Add(remove);
            }
            // Media ids above the last stored item are new. With nothing stored, every file ends
            // up here.
            for (var i = onDiskIndex; i < orderedMediaFiles.Length; i++)
            {
                var awaitingAdd = orderedMediaFiles[i];
                var add = Extensions.ToOrphanTimelineItem(awaitingAdd, _createItem);
                itemsToAdd.Add(add);
            }

            // Only added items are passed to the location check. Removed ones carry nothing but an
            // id.
            LocationRefresh.CheckItems(itemsToAdd);

            LastResult = _createSyncResult(itemsToRemove, itemsToAdd);
            return LastResult;
        }
    }
}
