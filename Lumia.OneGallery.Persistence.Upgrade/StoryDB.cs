using System;
using System.Linq;
using SQLite;
using Windows.Storage;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using Windows.Storage.Streams;
using Windows.System;

namespace Lumia.OneGallery.Persistence.Upgrade
{
    public class StoryDB
    {
        /// <summary>
        /// Magic value indicating invalid location.
        /// </summary>
        public const double InvalidLocation = 1000;

        /// <summary>
        /// Values are stored integers ordered by schema change. Existing numbers must not be
        /// renumbered, and new ones go at the end.
        /// </summary>
        public enum DatabaseVersions
        {
            Initial = 1,
            AddedOrientationSupport = 2,
            NewDatabaseFormat = 3,
            AddedFileBestDate = 4,
            AddedLocationFavoriteZoomLevel = 5,
            AddedLocationFavoriteType = 6,
            AddedLocationFavoriteAlbumId = 7,
        }

        public enum Readiness
        {
            /// <summary>
            /// Stored as int in StoryDB_File.Ready, so these numbers must stay fixed.
            /// </summary>
            New = 0, // New file discovered, but not analyzed
            Momented = 1, // Moment selection has been done
            Ready = 2, // Metadata parsed, file is ready
        }

        [Flags]
        public enum State
        {
            Clustered = 1, // Automatically clustered into collection
            UserClustered = 2, // User has manually added this item to collection
            Favorite = 4, // Flagged as favorite by the user
            Hidden = 8, // Hidden by the user
            HomeAlbum = 16, // Stored in the home album
            Locked = 32, // Content cannot be changed. Only relevant for collections.
            UserModified = 64, // User has manually updated State or Caption.
        }
    }

    public class StoryDB_Album
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public string Caption { get; set; }
        public DateTime DateMin { get; set; }
        public DateTime DateMax { get; set; }

        public DateTime LastAccess { get; set; }

        // Bits from State enum
        public StoryDB.State State { get; set; }
        public bool IsRenamed { get; set; }
        public bool IsUserRenamed { get; set; }

        public DateTime FavoritesUpdated { get; set; }
    }

    public class StoryDB_File
    {
        private DateTime _dateModified = new DateTime();
        private DateTime _dateTaken = new DateTime();
        private DateTime _dateCreated = new DateTime();

        public StoryDB_File()
        {
            // Strings start empty rather than null, so their columns never hold NULL.
            Caption = "";
            OriginalMime = "";
            Ready = (int)StoryDB.Readiness.New;
            // A new file has no position until one is set, marked by InvalidLocation in both
            // coordinates.
            Latitude = StoryDB.InvalidLocation;
            Longitude = StoryDB.InvalidLocation;
            OriginalUrl = ""; // Not NULL
        }
        [SQLite.AutoIncrement, SQLite.PrimaryKey]
        public int Id { get; set; }
        public int ZmediaID { get; set; } // use this as key to Zune media db file DB_Media.Local_Id
        public int Ready { get; set; }
        public int AlbumId { get; set; } // Album.Id
        /// <summary>
        /// Id of the corresponding entry in LocationTable.
        /// </summary>
        public int LocationId { get; set; } // ID of LocationTable
        public DateTime DateModified { get { return _dateModified; } set { _dateModified = value; } }
        public DateTime DateTaken { get { return _dateTaken; } set { _dateTaken = value; } }
        public DateTime FavoritesUpdated { get; set; } // Last access time of "There are some new photos in this story" . Compare against MIN(taken, max(created, modified).
        /// <summary>
        /// Represents most sensible date for the photo or video. Taken date is preferred over modified date.
        /// </summary>
        public DateTime BestDate { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// StoryDB.State values.
        /// </summary>
        public StoryDB.State State { get; set; }
        public String Caption { get; set; }
        public String OriginalMime { get; set; }

        /// <summary>
        /// Combination of date created and date taken. Unit seconds, so don't store millis here.
        /// </summary>
        public DateTime DateCreated { get { return _dateCreated; } set { _dateCreated = value; } }
        public String OriginalUrl { get; set; }

        /// <summary>
        /// Uses DateModified when it is after 1602 and earlier than DateTaken, otherwise DateTaken.
        /// If DateTaken is unset (MinValue), DateModified is used with no checks. Example: taken at
        /// day 10 and modified at day 9 gives day 9, while modified at day 12 gives day 10.
        /// </summary>
        public void SelectBestDate()
        {
            DateTime result;

            if (_dateTaken != DateTime.MinValue)
            {
                // Date modified may be bogus -- even in the future. 
                // Assume that's the case if the resulting date is less than Taken date.
                if (_dateModified > new DateTime(1602, 1, 1) && _dateModified < _dateTaken)
                    result = _dateModified;
                else
                    result = _dateTaken;
            }
            else
                result = _dateModified;

            BestDate = result;
        }
    }

    public class StoryDB_Settings
    {
        [Flags]
        public enum Features
        {
            Default = 0,
            SimilarityCheck = 1,
            ThumbnailPreload = 2,
            StoryTitles = 4
        };

        public StoryDB_Settings()
        {
            Flags = Features.Default;
        }

        [SQLite.AutoIncrement, SQLite.PrimaryKey]
        public int Id { get; set; }

        //
        // Density-based clustering parameters
        public int TimeSpanHome { get; set; }
        public int TimeSpanAway { get; set; }
        public double MaxTravelHome { get; set; }
        public double MaxTravelAway { get; set; }

        //
        // Home detection parameters
        public double HomeRadius { get; set; }
        public double HomeLatitude { get; set; }
        public double HomeLongitude { get; set; }
        public bool AllowHomeChange { get; set; }

        //
        // Others
        public int SimilaritySpan { get; set; }
        public int MinClusterSize { get; set; }
        public Features Flags { get; set; }

        public bool FeatureSimilarityCheck()
        {
            // Each check tests one bit, so features switch on and off independently.
            return (0 != (Flags & Features.SimilarityCheck));
        }

        public bool FeaturePreloadThumbnails()
        {
            return (0 != (Flags & Features.ThumbnailPreload));
        }

        public bool FeatureStoryTitles()
        {
            return (0 != (Flags & Features.StoryTitles));
        }
    }

    /// <summary>
    /// Database version entry. An Id uniquely identifies a version entry.
    /// </summary>
    public class StoryDB_Version
    {
        /// <summary>
        /// Each stored version gets its own row and Id, so the table keeps a history of versions
        /// with the time each was recorded.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int Version { get; set; }
        public DateTime When { get; set; }
    }

}
