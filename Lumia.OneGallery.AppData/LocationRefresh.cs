/*
 * Fills in locations for timeline items that lack them. CheckItems flags recent items without
 * coordinates, and UpdateItems later re-reads those items from the media portal and stores the
 * resolved ones in one transaction. ReadFromFiles separately reads coordinates from file EXIF data
 * in parallel batches. The static AllRefreshed flag links CheckItems and UpdateItems: CheckItems
 * clears it when it flags anything, and UpdateItems returns at once while it is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Lumia.Location;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;
using Lumia.MediaPortal.Base;
using ExifTagReader;

namespace Lumia.OneGallery.AppData
{
    public static class LocationRefresh
    {
        /// <summary>
        /// True when no flagged items are known to remain, which lets UpdateItems skip the storage
        /// query.
        /// </summary>
        public static bool AllRefreshed;
        /// <summary>
        /// Negative so that AddMinutes goes back in time: items newer than four minutes may still
        /// gain a location, and older ones are given up on.
        /// </summary>
        const double WaitMinutes = -4;

        public static void CheckItems(List<IOrphanTimelineItem> newFiles)
        {
            var newItems = 0;
            // Story videos are skipped, and only items with no coordinates taken within the last
            // four minutes are flagged. A three-minute-old item is flagged; a five-minute-old one
            // is not.
            foreach (var item in newFiles.Where(o => !o.IsStoryVideo && o.Latitude == null && o.Longitude == null && o.Timestamp > DateTime.Now.AddMinutes(WaitMinutes)))
            { 
                item.WaitLocationRefresh = true;
                ++newItems;
            }
            if (newItems > 0)
                AllRefreshed = false;
        }

        public static async Task<bool> UpdateItems(IPersistentStorage persistentStorage, IMediaPortal mediaPortal)
        {
            if (AllRefreshed)
                return false;
            string transactionId = null;
            IList<IOrphanTimelineItem> newFiles = await persistentStorage.GetWaitLocationRefreshItems();
            AllRefreshed = newFiles.Count == 0;
            if (AllRefreshed)
                return false;

            List<IOrphanTimelineItem> newItems = new List<IOrphanTimelineItem>();
            foreach (var item in newFiles)
            {
                var fileItem = mediaPortal.GetMediaFileById(item.Id);
                // Items the portal no longer returns stay flagged, as do items without coordinates
                // still inside the wait window, so a later call tries them again.
                if (fileItem != null)
                {
                    // A coordinate of exactly 0,0 counts as no location.
                    if (fileItem.Location.Latitude != 0 || fileItem.Location.Longitude != 0)
                    {
                        item.Latitude = fileItem.Location.Latitude;
                        item.Longitude = fileItem.Location.Longitude;
                        item.LocationId = new QuadKeyLocation(new Lumia.Location.Location((double)item.Latitude, (double)item.Longitude)).QuadKey;
                        item.WaitLocationRefresh = false;
                        newItems.Add(item);
                    }
                    else if (item.Timestamp < DateTime.Now.AddMinutes(WaitMinutes))
                    {
                        item.WaitLocationRefresh = false;
                        newItems.Add(item);
                    }
                }
            }

            if (newItems.Any())
            {
                transactionId = persistentStorage.BeginTransaction();
                try
                {
                    await persistentStorage.InsertItems(newItems, transactionId, true);
                    persistentStorage.Commit(transactionId);
                    // AllRefreshed is set only when every flagged item was resolved; any leftovers
                    // are picked up by the next call. The method returns true only after a commit.
                    if (newFiles.Count == newItems.Count)
                        AllRefreshed = true;
                    return true;
                }
                catch(Exception)
                {
                    // On failure the transaction is rolled back, and AllRefreshed is reset so the
                    // next call queries storage again. The method then returns false.
                    AllRefreshed = false;
                    persistentStorage.Rollback(transactionId);
                }
            }
            return false;
        }

        /// <summary>
        /// Both lists are sorted by Id and walked as a merge join. Ids present in only one list are
        /// skipped. The ordering and the walk both compare ordinally, so matches are always found.
        /// </summary>
        public static async Task ReadFromFiles(IList<IOrphanTimelineItem> oList, IList<IMediaFile> fList)
        {

            var orphans = oList.OrderBy(o => o.Id, StringComparer.Ordinal).ToList();
            var media = fList.OrderBy(o => o.Id, StringComparer.Ordinal).ToList();

            const int BatchSize = 6;
            int iO = 0, iM = 0;
            int batched = 0;
            var tasks = new List<Task>();
            // Equal Ids start a read and advance both sides; otherwise the side holding the
            // smaller Id advances.
            while (iO < orphans.Count && iM < media.Count)
            {
                var listItem = orphans[iO];
                var fileItem = media[iM];
                if (listItem.Id == fileItem.Id)
                {
                    // listItem and fileItem are declared inside the loop, so each task captures
                    // its own pair.
                    tasks.Add(Task.Run(() => ReadLocationFromJpgFileMetaDataEx(listItem, fileItem.FilePath)));
                    ++iO;
                    ++iM;
                }
                else if (string.Compare(listItem.Id, fileItem.Id, StringComparison.Ordinal) > 0)
                {
                    ++iM;
                }
                else
                {
                    ++iO;
                }
                // At most BatchSize reads run at once, because the walk pauses until the current
                // batch finishes.
                if (tasks.Count >= BatchSize)
                {
                    await Task.WhenAll(tasks);
                    batched += tasks.Count;
                    tasks.Clear();
                }
            }
            // Waits for the last partial batch, so every read is done when the returned task
            // completes.
            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks);
                batched += tasks.Count;
                tasks.Clear();
            }
        }

        /// <summary>
        /// Any failure opening or parsing the file is swallowed, leaving the item's location as it
        /// was.
        /// </summary>
        private static void ReadLocationFromJpgFileMetaDataEx(IOrphanTimelineItem item, string name)
        {
            try
            {
                var exif = new Exif(name);
                if (exif.FileOpenSucceeded && exif.LocationAvailable)
                {
                    item.Latitude = exif.Latitude;
                    item.Longitude = exif.Longitude;
                    AdjustForChina(item);
                    item.LocationId = new QuadKeyLocation(new Lumia.Location.Location((double)item.Latitude, (double)item.Longitude)).QuadKey;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces the coordinates with those LocationAdjuster returns; a 0,0 location is left
        /// unchanged.
        /// </summary>
        static void AdjustForChina(IOrphanTimelineItem item)
        {
            if (item.Latitude != 0 || item.Longitude != 0)
            {
                var newLocation = LocationAdjuster.GetAdjustedLocation(new Windows.Devices.Geolocation.BasicGeoposition
                {
                    Latitude = (double)item.Latitude,
                    Longitude = (double)item.Longitude
                });

                item.Latitude = newLocation.Latitude;
                item.Longitude = newLocation.Longitude;
            }
        }
    }
}
