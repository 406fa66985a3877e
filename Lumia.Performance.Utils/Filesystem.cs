using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lumia.Performance.Utils
{
    /// <summary>
    /// Fast file operations.
    /// </summary>
    public static class Filesystem
    {
        /// <summary>
        /// Deletes the files; those that do not exist are passed over.
        /// </summary>
        public static void DeleteFiles(string[] files)
        {
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The whole content of the file, found whatever the case of its path as on the phone.
        /// </summary>
        public static IBuffer ReadFile(string path)
        {
            var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            return File.ReadAllBytes(file.Path).AsBuffer();
        }
    }
}
