/*
 * Reads a legacy SQLite gallery database from the app's local folder. When that file exists, has a
 * settings row, and the app has been used more than once, it brings the schema up to
 * DatabaseVersion and then passes the current files to UpgradeCommand.UpgradeDatabase. The
 * constructor chooses the file by switching the static database name to the 8.1 file when that
 * file exists. The static readers GetSettings, GetAlbums, GetFiles and GetSingleFiles open
 * whatever name is current, so an instance should be created before they are called. Home location
 * comes from the cached settings row, while the feature flags come from IsoStorage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.Persistence.Upgrade;
using System.IO;
using Windows.Storage;
using SQLite;
using System.Device.Location;

namespace Lumia.OneGallery.Persistence.Upgrade
{
    public class UpgradeTool
    {
        /// <summary>
        /// Permanently removes the chosen database file. Any failure, including a missing file, is
        /// swallowed, so callers get no signal.
        /// </summary>
        public async Task DeleteDatabase()
        {
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_databasePath);
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Sets a static field, so the choice of file also affects every later static query in the
        /// process, not just this instance.
        /// </summary>
        public UpgradeTool()
        {
            var dbFileName = Path.Combine(ApplicationData.Current.LocalFolder.Path, _dbName8_1Version);
            if(File.Exists(dbFileName) == true)
            {
                _oldDatabaseName = _dbName8_1Version;
            }

            _databasePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, _oldDatabaseName);
        }
        /// <summary>
        /// Returns true only when every stage succeeds: the old file is found, the settings row is
        /// read, IsoStorage reports more than one use, the schema update passes, and UpgradeCommand
        /// reports success. Every other path returns false.
        /// </summary>
        public bool Upgrade(Dictionary<string, string> currentFiles)
        {
            if (OldDatabase80Exist() == true)
            {
                var settings = GetSettings();

                if (settings != null)
                {
                    IsoStorage iso = new IsoStorage();
                    int appUsed = iso.TimesAppUsed;
                    if (appUsed > 1)
                    {

                        if (UpdateOldDatabase() == true)
                        {
                            if (UpgradeCommand.UpgradeDatabase(currentFiles) == true)
                                return true;
                        }
                    }
                    else
                        return false;
                }
                else
                {
                    return false;
                }
            }
            return false;

        }
        public bool OldDatabase80Exist()
        {
            return File.Exists(_databasePath);
        }
        
        private bool UpdateOldDatabase()
        {
            return CheckDbVersion(_databasePath);
        }
       

        /// <summary>
        /// Takes the row with the highest Id as the current version. A missing row or any exception
        /// (while opening, querying or migrating) yields false, and a database already at
        /// DatabaseVersion yields true without changes.
        /// </summary>
        private bool CheckDbVersion(string dbPath)
        {
            // DatabaseVersion is kept equal to the last step in UpgradeDatabase; versions below it
            // get migrated.
            StoryDB_Version currentVersion;
            try
            {
                using (SQLiteConnection db = new SQLiteConnection(dbPath, true))
                {
                    currentVersion = db.Table<StoryDB_Version>().OrderByDescending(v => v.Id).FirstOrDefault();
                    if (currentVersion == null)
                        return false;

                    if (currentVersion.Version < DatabaseVersion)
                    {
                        UpgradeDatabase(db, currentVersion.Version);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// Caches the first non-null settings row in a static field, and later calls return it
        /// without reopening the file, even if the database name has changed since. A null result,
        /// from no row or an error, is retried on the next call.
        /// </summary>
        public static StoryDB_Settings GetSettings()
        {
            if (_settings == null)
            {
                try
                {
                    var dbFileName = Path.Combine(ApplicationData.Current.LocalFolder.Path, _oldDatabaseName);
                    using (SQLiteConnection cnn = new SQLiteConnection(dbFileName, true))
                    {
                        _settings = cnn.Table<StoryDB_Settings>().FirstOrDefault();

                    }
                }
                catch (Exception)
                { }
            }
            return _settings;

        }
        private void UpgradeDatabase(SQLiteConnection db, int oldVersion)
        {

            // Each pair is a target version and the step that reaches it. Version 3 has no work
            // and only records the version.
            Tuple<int, UpgradeStep>[] upgrades = new[]{
                new Tuple<int, UpgradeStep>(3, null),
                new Tuple<int, UpgradeStep>(4, AddFileBestDate),
                new Tuple<int, UpgradeStep>(5, AddFileBestDate),
                new Tuple<int, UpgradeStep>(6, AddFileBestDate),
                new Tuple<int, UpgradeStep>(7, AddFileBestDate)
            };

            foreach (var item in upgrades)
            {
                // Applies every step above the stored version, in order. Example: an oldVersion of
                // 4 runs the steps for 5, 6 and 7 and inserts version rows 5, 6 and 7.
                if (oldVersion < item.Item1)
                {
                    if (item.Item2 != null)
                    {
                        item.Item2(db);
                    }
                    SetVersion(db, item.Item1);
                    oldVersion = item.Item1;
                }
            }
        }
        private delegate void UpgradeStep(SQLiteConnection db);
        private void AddFileBestDate(SQLiteConnection db)
        {

            try
            {
                db.Execute("ALTER TABLE StoryDB_File ADD COLUMN BestDate BIGINT");
            }
            catch (SQLiteException ex)
            {
                // Returning here also skips the BestDate recomputation below, so when the column
                // already exists, as after step 4, the later steps change no file rows.
                if (ex.Message.IndexOf("duplicate") != -1)
                    return; // catch "duplicate column name: BestDate exception, move forward
                throw;
            }

            // Loads every file row, lets each one pick its BestDate, then writes all rows back in
            // a single UpdateAll call.
            var files = db.Table<StoryDB_File>().ToList();
            files.ForEach(f => f.SelectBestDate());
            db.UpdateAll(files);
        }
        private void SetVersion(SQLiteConnection db, int version)
        {
            // Appends a new row rather than updating an existing one. CheckDbVersion reads the
            // highest Id, so the last insert wins.
            StoryDB_Version versionRow = new StoryDB_Version() { Version = version, When = DateTime.Now.ToUniversalTime() };
            db.Insert(versionRow);
        }
        /// <summary>
        /// Returns null on SQLiteException and an empty list when the table has no rows. Errors
        /// raised while opening the connection are outside the try and are not caught here.
        /// </summary>
        public static List<StoryDB_Album> GetAlbums()
        {
            var dbFileName = Path.Combine(ApplicationData.Current.LocalFolder.Path, _oldDatabaseName);
            using (SQLiteConnection cnn = new SQLiteConnection(dbFileName, true))
            {
                try
                {
                    var albums = cnn.Table<StoryDB_Album>();
                    return albums.ToList();
                }
                catch (SQLiteException)
                {
                }
            }
            return null;
        }
        /// <summary>
        /// Returns only the files whose AlbumId matches the argument, with the same
        /// null-on-SQLiteException behaviour as GetAlbums.
        /// </summary>
        public static List<StoryDB_File> GetFiles(int albumId)
        {
            var dbFileName = Path.Combine(ApplicationData.Current.LocalFolder.Path, _oldDatabaseName);
            using (SQLiteConnection cnn = new SQLiteConnection(dbFileName, true))
            {
                try
                {
                    return cnn.Table<StoryDB_File>().Where(o => o.AlbumId == albumId).ToList();
                }
                catch (SQLiteException)
                {
                }
            }
            return null;
        }
        public static List<StoryDB_File> GetSingleFiles()
        {
            var dbFileName = Path.Combine(ApplicationData.Current.LocalFolder.Path, _oldDatabaseName);
            using (SQLiteConnection cnn = new SQLiteConnection(dbFileName, true))
            {
                try
                {
                    // Selects the files whose AlbumId is zero, unlike GetFiles, which filters by a
                    // given album.
                    return cnn.Table<StoryDB_File>().Where(o => o.AlbumId == 0).ToList();
                }
                catch (SQLiteException)
                {
                }
            }
            return null;
        }
        /// <summary>
        /// Read from IsoStorage rather than from the old database's settings row, as is
        /// LivingImagesEnabled.
        /// </summary>
        public bool HomeLocationEnabled()
        {
            IsoStorage iso = new IsoStorage();
            return iso.HomeLocationEnabled;
        }
        public GeoCoordinate HomeLocation()
        {
            StoryDB_Settings settings = GetSettings();
            GeoCoordinate location = new GeoCoordinate();
            // No settings, or zero for both coordinates, counts as "no home set", so a real home at
            // exactly that point cannot be carried over.
            if (settings == null || (settings.HomeLatitude == 0 && settings.HomeLongitude == 0))
                return null;
            location.Latitude = settings.HomeLatitude;
            location.Longitude = settings.HomeLongitude;

            return location;
        }

        public bool LivingImagesEnabled()
        {
            IsoStorage iso = new IsoStorage();
            return iso.LivingImagesEnabled;
        }

        private const int DatabaseVersion = 7;
        
        private readonly string _databasePath;
        /// <summary>
        /// Default legacy file name, which the constructor replaces with the 8.1 name when that
        /// file exists.
        /// </summary>
        private static string _oldDatabaseName = "st.s3db";
        private static StoryDB_Settings _settings;
        private static string _dbName8_1Version = "st_8_1.s3db";


    }
}
