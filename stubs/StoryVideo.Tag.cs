// Stand-in for the native story video tag reader (StoryVideo.Tag): a story video is an MP4 whose moov/udta holds an
// 'SVID' box (the story's GUID, 16 bytes) and an 'SVNM' box (the story's name, UTF-8). Results are HRESULT-style:
// 0 when found.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Windows.Storage.FileProperties;

namespace StoryVideo
{
    public static class Tag
    {
        private const int NotFound = unchecked((int)0x80070490);

        public static bool IsStoryVideo(string path)
        {
            return Find(path, "SVID") != null;
        }

        /// <summary>The story's name.</summary>
        public static int GetSVNM(string path, out string name)
        {
            byte[] box = Find(path, "SVNM");
            name = box == null ? string.Empty : Encoding.UTF8.GetString(box).TrimEnd('\0');
            return box == null ? NotFound : 0;
        }

        /// <summary>The story's GUID.</summary>
        public static int GetSVID(string path, out Guid id)
        {
            byte[] box = Find(path, "SVID");
            id = box != null && box.Length == 16 ? new Guid(box) : Guid.Empty;
            return box != null && box.Length == 16 ? 0 : NotFound;
        }

        /// <summary>The content of moov/udta/name, or null.</summary>
        private static byte[] Find(string path, string name)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                var moov = Mp4.Child(data, 0, data.Length, "moov");
                var udta = moov == null ? null : Mp4.Child(data, moov.Item1, moov.Item2, "udta");
                var box = udta == null ? null : Mp4.Child(data, udta.Item1, udta.Item2, name);
                return box == null ? null : data.Skip(box.Item1).Take(box.Item2 - box.Item1).ToArray();
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
