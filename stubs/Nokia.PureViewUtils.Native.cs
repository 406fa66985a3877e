// Stand-in for the native Nokia.PureViewUtils.Native component: an append-mode text file writer and a
// high-resolution timer over Stopwatch.
using System.Diagnostics;
using System.IO;

namespace Nokia.PureViewUtils.Native
{
    /// <summary>Appends text to one file.</summary>
    public sealed class FileHelper
    {
        private string path;

        /// <summary>Opens the file in the given fopen-style mode ("a" appends); 0 when it opened.</summary>
        public int OpenFile(string path, string mode)
        {
            try
            {
                using (FileStream stream = new FileStream(path, mode == "a" ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                }
                this.path = path;
                return 0;
            }
            catch (IOException)
            {
                return -1;
            }
            catch (System.UnauthorizedAccessException)
            {
                return -1;
            }
        }

        public int WriteFile(string text)
        {
            if (path == null)
            {
                return -1;
            }
            File.AppendAllText(path, text);
            return 0;
        }
    }

    /// <summary>The high-resolution performance counter.</summary>
    public static class HighResolutionTimer
    {
        public static long GetValue()
        {
            return Stopwatch.GetTimestamp();
        }
    }
}
