/*
 * Migrates albums and files from an older store into a freshly created appdatabase.db inside one
 * transaction: each album with two or more matched files becomes a Story with those files as child
 * Items, and files outside albums are inserted as standalone Items. A file is matched by looking
 * up its lowercased OriginalUrl in the caller's dictionary, which supplies the new item id. During
 * the run two static maps are filled: old album id to new story Guid, read by StoryVideoAlbumId,
 * and lowercased URL to caption, favourite and location data, read by FileData. Both lookups
 * depend on UpgradeDatabase having run first, and Clean discards the maps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Windows.Storage;
using Lumia.Location;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.Persistence.Upgrade
{
    /// <summary>
    /// OneGallery application UpgradeCommand assits to upgrade existing data in local or
    /// online storage in case database paradigm change after OneGallery is in Store.
    /// OneGallery upgrade will mapped old data before deleted.   
    /// </summary>
    public static class UpgradeCommand
    {
        /// <summary>
        /// Filled during UpgradeDatabase with each inserted album's old integer Id and its new
        /// StoryGuid; StoryVideoAlbumId reads it.
        /// </summary>
        private static Dictionary<int, Guid> _albumIds = null;
        /// <summary>
        /// Keyed by lowercased OriginalUrl and filled by CheckFileData; FileData lowercases its
        /// argument so that lookups match these keys.
        /// </summary>
        private static Dictionary<string, WriteFileData> _fileDataItems = null;

        /// <summary>
        /// Any existing appdatabase.db is deleted first, so every upgrade run starts from an empty
        /// schema. Returns false if Init reports None or Fail, or throws.
        /// </summary>
        private static bool CreateDatabase()
        {
            // Any exception from deleting the old file or initializing the schema is reported as
            // false rather than thrown.
            try
            {
                if (NewDatabaseExist())
                {
                    File.Delete(Path.Combine(ApplicationData.Current.LocalFolder.Path, "appdatabase.db"));
                }

                TimelineDatabase db = new TimelineDatabase("appdatabase.db");
                InitResult result = db.Init();
                // Any InitResult other than None or Fail counts as success.
                if (result == InitResult.None || result == InitResult.Fail)
                {                    
                    return false;
                }
                Debug.WriteLine("New database created");
                return true;
            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed to create new database: " + e);
                return false;
            }
        }

        /// <summary>
        /// Checks the same local-folder path that CreateDatabase deletes.
        /// </summary>
        private static bool NewDatabaseExist()
        {
            return File.Exists(Path.Combine(ApplicationData.Current.LocalFolder.Path, "appdatabase.db"));            
        }

        /// <summary> 
        /// Upgrades the database. 
        /// </summary>
        /// <param name="currentFiles">The current files in database.</param>
        /// <returns>
        /// True if upgrade was success
        /// </returns>
        public static bool UpgradeDatabase(Dictionary<string, string> currentFiles)
        {
            // If the database cannot be created, no transaction is started and the static maps are
            // left untouched.
            if (CreateDatabase() == false)
            {
                return false;
            }
            // Inserts go through db with the transaction token obtained from storage, while commit
            // and rollback go through storage.
            TimelineDatabase db = new TimelineDatabase("appdatabase.db");
            IPersistentStorage storage = new PersistentStorage(db);
            string tx = storage.BeginTransaction();

            // The maps are created only when null, so a second run without Clean keeps the earlier
            // entries.
            if (_albumIds == null)
            {
                _albumIds = new Dictionary<int, Guid>();
            }

            if (_fileDataItems == null)
            {
                _fileDataItems = new Dictionary<string, WriteFileData>();
            }

            try
            {
                List<StoryDB_Album> albums = UpgradeTool.GetAlbums();
                // Albums are processed in ascending Id order, and each album's caption, date range
                // and favourite time are copied onto a new Story.
                foreach (StoryDB_Album album in albums.OrderBy(o => o.Id))
                {
                    Story story = new Story();
                    story.UserCaption = album.Caption;
                    story.Timestamp = album.DateMin;
                    story.EndTimestamp = album.DateMax;
                    story.FavoriteTimestamp = album.FavoritesUpdated;
                    story.IsFavorite = false;
                    // State is a bit set; for example, a state that includes the Favorite bit
                    // gives a nonzero AND result and marks the story as a favourite.
                    if ((album.State & StoryDB.State.Favorite) != 0)
                    {
                        story.IsFavorite = true;
                    }
                    story.IsProtected = false;
                    // Either the Locked bit or the UserClustered bit is enough to protect the
                    // story.
                    if (((album.State & StoryDB.State.Locked) != 0) || ((album.State & StoryDB.State.UserClustered) != 0))
                    {
                        story.IsProtected = true;
                    }

                    Debug.WriteLine("### Album: " + album.Id);                    
                    List<StoryDB_File> files = UpgradeTool.GetFiles(album.Id);
                    // The result is only tested for null, so an album with no files is skipped;
                    // the BestDate ordering does not affect which album is handled.
                    StoryDB_File firstFile = files.OrderBy(o => o.BestDate).FirstOrDefault();
                    if (firstFile != null)
                    {
                        List<Item> items = new List<Item>();
                        // Only files whose lowercased OriginalUrl is a key in currentFiles become
                        // items; for example, "C:\Pics\A.JPG" is looked up as "c:\pics\a.jpg", so
                        // the caller's keys must be lowercase to match.
                        foreach (StoryDB_File file in files.OrderBy(o => o.Id))
                        {
                            string id;
                            if (currentFiles.TryGetValue(file.OriginalUrl.ToLower(), out id))
                            {
                                Item item = new Item();
                                item.Source = SourceType.File;
                                item.Id = id;
                                // Zero is a placeholder until the story is inserted and its
                                // StoryId is known.
                                item.ParentId = 0;
                                // A file without a position (InvalidLocation) gets none.
                                if (HasLocation(file))
                                {
                                    item.Latitude = file.Latitude;
                                    item.Longitude = file.Longitude;
                                    // Latitude was assigned just above, so Value is present; the
                                    // QuadKey is derived from the coordinate pair.
                                    item.LocationId = new QuadKeyLocation(new Lumia.Location.Location(item.Latitude.Value, item.Longitude.Value)).QuadKey;
                                }
                                item.Timestamp = file.BestDate;
                                item.FavoriteTimestamp = file.FavoritesUpdated;
                                item.IsFavorite = false;
                                item.Caption = file.Caption;
                                if ((file.State & StoryDB.State.Favorite) != 0)
                                {
                                    item.IsFavorite = true;
                                }
                                item.IsProtected = false;
                                // Album items are never marked protected here, unlike single files
                                // below, whose protection comes from their Clustered bit.
                                item.IsClustered = true;
                                item.WaitLocationRefresh = false;                                
                                items.Add(item);
                                                                
                                // Records caption, favourite and location for the later FileData
                                // lookups.
                                CheckFileData(file, item);
                            }
                        }

                        // Only albums with at least two matched items become stories; for example,
                        // three matches give ChildrenCount 3, and the icon is the first item in
                        // file Id order.
                        if (items.Count > 1)
                        {
                            story.ChildrenCount = items.Count;
                            story.IconImageId = items[0].Id;
                            story.StoryGuid = Guid.NewGuid();
                            try
                            {
                                // The album mapping is recorded first, then InsertStory sets
                                // story.StoryId, which becomes every item's ParentId.
                                _albumIds.Add(album.Id, story.StoryGuid);
                                db.InsertStory(story, tx);
                                int storyId = story.StoryId;
                                Debug.WriteLine("Inserted story, id: " + storyId);
                                foreach (Item item in items)
                                {
                                    item.ParentId = storyId;
                                }
                            }
                            catch
                            {
                            }
                            // If the story block threw, the items keep ParentId 0 and are still
                            // inserted without a story; a false result here is only logged.
                            if (db.InsertItems(items, tx) == false)
                            {
                                Debug.WriteLine("Error, insert failed");
                            }
                        }
                        else if (items.Count == 1)
                        {
                            // Place items without Story to be visible
                            if (db.InsertItems(items, tx) == false)
                            {
                                Debug.WriteLine("Error, insert failed");
                            }
                        }
                    }
                }

                // Handle files which are not in albums (deleted albums, or locked files which can't be added to album)
                // Get all single files which couldn't be placed in story, or weren't protected in previous version, or were deleted from story
                List<StoryDB_File> singleFiles = UpgradeTool.GetSingleFiles();

                // Single files are gathered in Id order and inserted in one call after the loop.
                List<Item> singleItems = new List<Item>();
                foreach (StoryDB_File file in singleFiles.OrderBy(o => o.Id))
                {
                    string id;
                    if (currentFiles.TryGetValue(file.OriginalUrl.ToLower(), out id))
                    {
                        Item item = new Item();
                        item.Source = SourceType.File;
                        item.Id = id;
                        item.ParentId = 0;
                        if (HasLocation(file))
                        {
                            item.Latitude = file.Latitude;
                            item.Longitude = file.Longitude;
                            item.LocationId = new QuadKeyLocation(new Lumia.Location.Location(item.Latitude.Value, item.Longitude.Value)).QuadKey;
                        }
                        item.Timestamp = file.BestDate;
                        item.FavoriteTimestamp = file.FavoritesUpdated;
                        item.IsFavorite = false;
                        item.Caption = file.Caption;
                        if ((file.State & StoryDB.State.Favorite) != 0)
                        {
                            item.IsFavorite = true;
                        }
                        item.IsProtected = false;
                        // For files outside albums, the Clustered bit decides protection.
                        if ((file.State & StoryDB.State.Clustered) != 0)
                        {
                            item.IsProtected = true;
                        }
                        item.IsClustered = true;
                        item.WaitLocationRefresh = false;                        
                        singleItems.Add(item);

                        CheckFileData(file, item);                        
                    }
                }
                // An insert that returns false is only logged and the transaction continues; only
                // an exception leads to rollback.
                if (db.InsertItems(singleItems, tx) == false)
                {
                    Debug.WriteLine("Error, insert failed");
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine("### Failed to upgrade database: " + e);

                // Rolling back discards every story and item inserted in this transaction,
                // although the static maps keep whatever was added before the exception.
                storage.Rollback(tx);
                return false; 
            }
            Debug.WriteLine("### Set EndTimestamp");
            // Reached only when no exception escaped the try block, so all inserts become visible
            // together.
            storage.Commit(tx);
            return true;
        }

        private static void CheckFileData(StoryDB_File file, Item item)
        {
            // A 0,0 position and InvalidLocation count as "no location", so such files are stored
            // only if they have a caption or are favourites.
            if ((HasLocation(file) && (file.Latitude != 0 || file.Longitude != 0)) || string.IsNullOrEmpty(item.Caption) == false || item.IsFavorite)
            {
                // Dictionary.Add throws on a duplicate key and the empty catch absorbs it, so the
                // first entry recorded for a URL is the one kept; raw coordinates are stored even
                // when only the caption or favourite qualified the file.
                try
                {
                    _fileDataItems.Add(file.OriginalUrl.ToLower(), new WriteFileData()
                    {
                        Caption = file.Caption,
                        Favorite = item.IsFavorite,
                        Latitude = file.Latitude,
                        Longitude = file.Longitude,
                    });
                }
                catch
                {
                }
            }
        }

        private static bool HasLocation(StoryDB_File file)
        {
            // Either coordinate equal to InvalidLocation means no location, so a valid latitude
            // paired with an invalid longitude still counts as none.
            return file.Latitude != StoryDB.InvalidLocation && file.Longitude != StoryDB.InvalidLocation;
        }

        /// <summary>
        /// Returns new album ID for video file which was previously in the album.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// Album ID, or a new Guid
        /// </returns>
        public static Guid StoryVideoAlbumId(string fileName)
        {
            try
            {
                // Before UpgradeDatabase has run, or after Clean, each call returns a fresh random
                // Guid.
                if (_albumIds == null)
                {
                    return Guid.NewGuid();
                }
                else
                {
                    // The seven characters after the last underscore are parsed as the album id;
                    // for example, "clip_0000042.mp4" gives start 5 and end 13, 5+7 is at most 13,
                    // and Substring(5, 7) is "0000042", which parses to 42.
                    int substringStartIndex = fileName.LastIndexOf("_") + 1;
                    int substringEndIndex = fileName.LastIndexOf(".") + 1;
                    int albumId;
                    if (substringStartIndex + 7 <= substringEndIndex)
                    {
                        albumId = int.Parse(fileName.Substring(substringStartIndex, 7));
                        if (_albumIds.ContainsKey(albumId))
                        {
                            return _albumIds[albumId];
                        }
                    }
                    // An unknown album id, or a name too short to hold seven characters before the
                    // last dot, gets a new random Guid.
                    return Guid.NewGuid();
                }                
            }
            catch (Exception) 
            {
                // Parse failures, null names and out-of-range substrings all end here with a new
                // random Guid.
                return Guid.NewGuid();
            }            
        }

        /// <summary>
        /// Returns location, caption and favorite data for item. Will return null in case no data was found.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// File data, or null
        /// </returns>
        public static WriteFileData FileData(string fileName)
        {
            WriteFileData item;
            // Lowercasing matches how CheckFileData stores keys, so the lookup ignores case; only
            // files that had a location, a caption or a favourite flag have an entry.
            if (_fileDataItems.TryGetValue(fileName.ToLower(), out item))
            {
                return item;
            }
            return null;
        }

        /// <summary>
        /// After Clean, StoryVideoAlbumId returns random Guids until UpgradeDatabase creates and
        /// fills the maps again.
        /// </summary>
        public static void Clean()
        {
            if (_albumIds != null)
            {
                _albumIds.Clear();
                _albumIds = null;
            }

            if (_fileDataItems != null)
            {
                _fileDataItems.Clear();
                _fileDataItems = null;
            }            
        }
    }
}
