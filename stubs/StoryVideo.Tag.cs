// Stand-in for the native story video tag reader (StoryVideo.Tag): a story video is an MP4 whose moov/udta holds an
// 'SVID' box (the story's GUID, 16 bytes) and an 'SVNM' box (the story's name, UTF-8). Results are HRESULT-style:
// 0 when found.
using System;
using System.IO;
using System.Text;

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
                byte[] moov = Child(data, 0, data.Length, "moov");
                byte[] udta = moov == null ? null : Child(moov, 0, moov.Length, "udta");
                return udta == null ? null : Child(udta, 0, udta.Length, name);
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static byte[] Child(byte[] data, int start, int end, string name)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                long size = ((long)data[offset] << 24) | ((long)data[offset + 1] << 16) | ((long)data[offset + 2] << 8) | data[offset + 3];
                string type = Encoding.ASCII.GetString(data, offset + 4, 4);
                int header = 8;
                if (size == 1 && offset + 16 <= end)
                {
                    size = 0;
                    for (int i = 8; i < 16; i++)
                    {
                        size = (size << 8) | data[offset + i];
                    }
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - offset;
                }
                if (size < header || offset + size > end)
                {
                    return null;
                }
                if (type == name)
                {
                    byte[] content = new byte[size - header];
                    Array.Copy(data, offset + header, content, 0, content.Length);
                    return content;
                }
                offset += (int)size;
            }
            return null;
        }
    }
}
