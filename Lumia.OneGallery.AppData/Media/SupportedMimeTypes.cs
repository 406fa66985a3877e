/*
 * Maps a file path to a MIME type by matching its lower-cased ending against a fixed extension
 * table; a null path or an unmatched extension gives null.
 */
namespace Lumia.OneGallery.AppData.Media
{
    internal class SupportedMimeTypes
    {
        private static string[,] SupportedPairs =
        {
            { "avi", "video/avi" },
            { "mp4", "video/mp4" },
            { "mp4.thm", "video/mp4" },
            { "wmv", "video/x-ms-wmv" },
            { "jpg", "image/jpeg" },
            { "jpeg", "image/jpeg" },
            { "gif", "image/gif" },
            { "png", "image/png" },
            { "mp4.tnl", "image/jpg" }
        };

        internal static string GetMimeTypeForSupportedFile(string filePath)
        {
            if (filePath != null)
            {
                filePath = filePath.ToLower();
                // Pairs are tried in table order and the first match wins, e.g. "Clip.MP4.THM"
                // becomes "clip.mp4.thm", misses ".mp4" and matches ".mp4.thm".
                for (int i = 0; i < SupportedPairs.GetLength(0); i++)
                {
                    if (filePath.EndsWith("." + SupportedPairs[i, 0]))
                    {
                        return SupportedPairs[i, 1];
                    }
                }
            }

            return null;
        }
    }
}
