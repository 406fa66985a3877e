/*
 * Checks the first start over data left by earlier versions of the app. The first test writes an
 * old-schema SQLite database and an old settings file into the shared local folder, then starts
 * the app. It checks that albums, captions, dates, favourites and locations carry over, that both
 * old files are removed, and that a marker file stops a second migration. The second test checks
 * that an earliest-format database is deleted, that the start finishes in time, and that the use
 * count restarts. Both delete the marker first so that migration runs.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.Persistence.Upgrade;
using SQLite;
using Xunit;
using static Tests.TestApp;

namespace Tests
{
    /// <summary>
    /// Sharing the "App" collection makes xUnit run these tests one at a time with the other
    /// classes in it, which use the same process-wide folder, settings and environment.
    /// </summary>
    [Collection("App")]
    public class UpgradeTests
    {
        private static string LegacySettings(int timesAppUsed)
        {
            // The XML is a serialized string-to-object dictionary holding an int use count, a
            // bool, and a key that the migration is expected to drop.
            return "<ArrayOfKeyValueOfstringanyType xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\" Version=\"1\">" +
                "<KeyValueOfstringanyType><Key>timesAppUsed</Key><Value xmlns:d3p1=\"http://www.w3.org/2001/XMLSchema\" i:type=\"d3p1:int\">" + timesAppUsed + "</Value></KeyValueOfstringanyType>" +
                "<KeyValueOfstringanyType><Key>startupCanceled</Key><Value i:type=\"d3p1:boolean\">true</Value></KeyValueOfstringanyType>" +
                "<KeyValueOfstringanyType><Key>oldKey</Key><Value>x</Value></KeyValueOfstringanyType></ArrayOfKeyValueOfstringanyType>";
        }

        private static StoryDB_File OldFile(string path, int albumId, double hours, double latitude, double longitude, string caption = "")
        {
            // Paths are stored upper-cased, so the migration has to match them to the picture
            // files without regard to case. The date is Day plus the given hours.
            return new StoryDB_File
            {
                OriginalUrl = path.ToUpperInvariant(), AlbumId = albumId, DateTaken = Day.AddHours(hours),
                Latitude = latitude, Longitude = longitude, Caption = caption,
            };
        }

        [Fact]
        public async Task OldDatabaseAndSettingsMigrateOnce()
        {
            string local = TestEnvironment.LocalFolder;
            File.Delete(Path.Combine(local, "SettingsUpdateDone"));
            File.WriteAllText(Path.Combine(local, "__ApplicationSettings"), LegacySettings(5));
            string folder = Pictures("u-a1.jpg", 0, 60.17, 24.94, "u-a2.jpg", 1, 60.17, 24.94, "u-b1.jpg", 30, 60.17, 24.94,
                "u-paris.jpg", 60, 48.85, 2.35, "u-none.jpg", 70, double.NaN, double.NaN);
            Func<string, string> at = name => Path.Combine(folder, name);

            int holiday;
            // The second argument, true, makes SQLite-net store DateTime values as ticks.
            using (var db = new SQLiteConnection(Path.Combine(local, "st.s3db"), true))
            {
                db.CreateTable<StoryDB_Album>();
                db.CreateTable<StoryDB_File>();
                db.CreateTable<StoryDB_Settings>();
                db.CreateTable<StoryDB_Version>();
                db.Insert(new StoryDB_Version { Version = 3, When = DateTime.UtcNow });
                db.Insert(new StoryDB_Settings { MinClusterSize = 3 });
                // Holiday holds two existing files plus u-gone.jpg, which has no file on disk, and
                // "Mostly gone" holds only u-b1.jpg. The Paris and no-location files belong to no
                // album (id 0).
                var album = new StoryDB_Album { Caption = "Holiday", DateMin = Day, DateMax = Day.AddHours(1), State = StoryDB.State.Favorite };
                db.Insert(album);
                holiday = album.Id;
                var other = new StoryDB_Album { Caption = "Mostly gone" };
                db.Insert(other);
                db.Insert(OldFile(at("u-a1.jpg"), holiday, 0, 60.17, 24.94));
                db.Insert(OldFile(at("u-a2.jpg"), holiday, 1, 60.17, 24.94, "Beach"));
                db.Insert(OldFile(at("u-gone.jpg"), holiday, 2, 60.17, 24.94));
                db.Insert(OldFile(at("u-b1.jpg"), other.Id, 30, 60.17, 24.94));
                var favourite = OldFile(at("u-paris.jpg"), 0, 60, 48.85, 2.35, "Paris");
                favourite.State = StoryDB.State.Favorite;
                db.Insert(favourite);
                db.Insert(OldFile(at("u-none.jpg"), 0, 70, StoryDB.InvalidLocation, StoryDB.InvalidLocation, "Somewhere"));
                // The old schema had no BestDate yet: the upgrade adds and fills it.
                db.Execute("ALTER TABLE StoryDB_File DROP COLUMN BestDate");
            }

            var app = await StartApp(folder);
            // Both old files are gone after the start, so the migration consumes them rather than
            // leaving them in place.
            Assert.False(File.Exists(Path.Combine(local, "st.s3db")));
            Assert.False(File.Exists(Path.Combine(local, "__ApplicationSettings")));

            var story = Assert.Single(app.Stories);
            Assert.Equal("Holiday", story.Caption);
            Assert.True(story.IsFavorite);
            Assert.Equal(Day, story.Timestamp);
            // There are two children because u-gone.jpg has no file. The story keeps the album's
            // caption, its favourite state and its earliest date.
            Assert.Equal(2, story.ChildrenCount);
            var beach = await app.Storage.GetItem(IdOf(app, "u-a2.jpg"));
            Assert.Equal(story.StoryId, beach.ParentId);
            Assert.Equal("Beach", beach.Caption);
            Assert.Equal(Day.AddHours(1), beach.Timestamp);
            // The other album would keep only one file, and that file ends up with no parent
            // story.
            Assert.Equal(0, (await app.Storage.GetItem(IdOf(app, "u-b1.jpg"))).ParentId);
            var paris = await app.Storage.GetItem(IdOf(app, "u-paris.jpg"));
            Assert.Equal(48.85, paris.Latitude);
            Assert.Equal("Paris", paris.Caption);
            var none = await app.Storage.GetItem(IdOf(app, "u-none.jpg"));
            // The old InvalidLocation marker becomes a null latitude and no location id.
            Assert.Null(none.Latitude);
            Assert.Null(none.LocationId);

            // A favourite file outside any album still lands in the favourites.
            Assert.Contains(app.Favorites.Items, f => f.Id == IdOf(app, "u-paris.jpg"));

            var settings = IsolatedStorageSettings.ApplicationSettings;
            // The migrated count of 5 is raised once for this start, to 6. startupCanceled carries
            // over, HomeLocationEnabled is added as true, and oldKey is dropped.
            Assert.Equal(6, (int)settings["timesAppUsed"]);
            Assert.True((bool)settings["startupCanceled"]);
            Assert.True((bool)settings["HomeLocationEnabled"]);
            Assert.False(settings.Contains("oldKey"));

            // The marker stops a second migration.
            File.WriteAllText(Path.Combine(local, "__ApplicationSettings"), LegacySettings(40));
            // Because the first start left the marker in place, the legacy file with 40 is ignored
            // and the count only rises from 6 to 7.
            await StartApp(folder, false);
            Assert.Equal(7, (int)settings["timesAppUsed"]);
        }

        [Fact]
        public async Task FirstVersionsDatabaseIsRemovedAndTheCountStartsAgain()
        {
            string local = TestEnvironment.LocalFolder;
            File.Delete(Path.Combine(local, "SettingsUpdateDone"));
            File.WriteAllText(Path.Combine(local, "pomo.s3db"), "");
            // StartApp runs on the thread pool, so a hang shows up as the 20-second delay winning
            // WhenAny. Awaiting start afterwards rethrows any failure of the start itself.
            var start = Task.Run(() => StartApp(Pictures("v-a.jpg", 0, 60.17, 24.94)));
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(20))));
            await start;
            Assert.False(File.Exists(Path.Combine(local, "pomo.s3db")));
            // Only one use is counted, so no earlier count carried over.
            Assert.Equal(1, (int)IsolatedStorageSettings.ApplicationSettings["timesAppUsed"]);
        }
    }
}
