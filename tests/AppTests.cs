using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Start;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The app, started in this process on a pictures folder the test makes. The local folder is
    /// the test run's, so these tests run one at a time, each on a new database.
    /// </summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }

    public static class TestApp
    {
        public static readonly DateTime Day = new DateTime(2014, 6, 1, 10, 0, 0);

        /// <summary>
        /// A new pictures folder with the given camera photos: name, hours after Day, latitude,
        /// longitude (NaN for none).
        /// </summary>
        public static string Pictures(params object[] photos)
        {
            string folder = TestMedia.TempFolder();
            for (int i = 0; i < photos.Length; i += 4)
            {
                Photo(folder, (string)photos[i], Convert.ToDouble(photos[i + 1]), Convert.ToDouble(photos[i + 2]), Convert.ToDouble(photos[i + 3]));
            }
            return folder;
        }

        public static void Photo(string folder, string name, double hours, double latitude, double longitude)
        {
            File.WriteAllBytes(Path.Combine(folder, name), TestMedia.CameraJpeg(Day.AddHours(hours), latitude, longitude));
        }

        /// <summary>
        /// Starts the app on the folder; with a new database unless it goes on from the last one.
        /// </summary>
        public static async Task<App> StartApp(string pictures, bool newDatabase = true)
        {
            string local = TestEnvironment.LocalFolder;
            Assert.NotNull(TestServers.Url);
            if (newDatabase)
            {
                File.Delete(Path.Combine(local, App.DatabaseFile));
                // The pooled connections of the last test still hold the deleted file.
                SQLite.SQLiteAsyncConnection.ResetPool();
            }
            var app = new App(pictures, Environment.GetEnvironmentVariable("LOCAL_FOLDER"));
            await app.StartUp();
            return app;
        }

        public static string IdOf(App app, string name)
        {
            return app.Library.GetMediaFiles().Single(f => Path.GetFileName(f.FilePath) == name).Id;
        }
    }
}
