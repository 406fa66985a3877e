using System;
using System.IO;
using Windows.Storage;

namespace Tests
{
    /// <summary>
    /// The local folder of the test process: one for the whole run, since the isolated store is
    /// fixed once used. Tests that use it take their own database file names.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object Gate = new object();

        public static string LocalFolder
        {
            get
            {
                lock (Gate)
                {
                    if (Environment.GetEnvironmentVariable("LOCAL_FOLDER") == null)
                    {
                        Environment.SetEnvironmentVariable("LOCAL_FOLDER", Path.Combine(TestMedia.TempFolder(), "local"));
                    }
                    return ApplicationData.Current.LocalFolder.Path;
                }
            }
        }

        public static string NewDatabaseName()
        {
            return "test-" + Guid.NewGuid().ToString("N") + ".db";
        }
    }
}
