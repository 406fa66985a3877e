// Stand-in for the native media packaging component (Lumia.Media.Packaging), which reads the content packaged into a
// photo file. The package here is in its plainest form: a ZIP archive appended right after the JPEG's end-of-image
// marker (FF D9), holding either a living image (video.mp4 and thumbnail.jpg) or a relive sequence (relive.xml and
// the frames it names), or both.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lumia.Media.Packaging
{
    /// <summary>The package types.</summary>
    public static class Features
    {
        public const string ItemTypeLivingImage = "LivingImage";
        public const string ItemTypeLivingImageWithRichCapture = "LivingImageWithRichCapture";
        public const string ItemTypeRelive = "Relive";
    }

    /// <summary>The files of one kind of packaged content.</summary>
    public sealed class MediaPackageContent
    {
        internal MediaPackageContent(Dictionary<string, byte[]> files)
        {
            Files = files;
        }

        internal Dictionary<string, byte[]> Files { get; private set; }
    }

    public interface IMediaPackage
    {
        /// <summary>The living image, or null.</summary>
        MediaPackageContent LivingImage { get; }

        /// <summary>The relive sequence, or null.</summary>
        MediaPackageContent Relive { get; }
    }

    internal sealed class MediaPackage : IMediaPackage
    {
        public MediaPackageContent LivingImage { get; set; }

        public MediaPackageContent Relive { get; set; }
    }

    public static class MediaPackageFactory
    {
        internal const string Video = "video.mp4";
        internal const string Thumbnail = "thumbnail.jpg";
        internal const string ReliveXml = "relive.xml";

        /// <summary>The package in the photo file, or null when it holds none.</summary>
        public static IAsyncOperation<IMediaPackage> OpenPackageAsync(StorageFile file)
        {
            return Task.Run(() => Read(file.Path)).AsAsyncOperation();
        }

        /// <summary>The package type (a Features constant), or null when the file holds no package.</summary>
        public static IAsyncOperation<string> GetMediaPackageTypeAsync(StorageFile file)
        {
            return Task.Run(() =>
            {
                IMediaPackage package = Read(file.Path);
                if (package == null)
                {
                    return null;
                }
                if (package.LivingImage != null)
                {
                    return package.Relive != null ? Features.ItemTypeLivingImageWithRichCapture : Features.ItemTypeLivingImage;
                }
                return package.Relive != null ? Features.ItemTypeRelive : null;
            }).AsAsyncOperation();
        }

        private static IMediaPackage Read(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int start = -1;
            for (int i = 2; i + 6 <= data.Length; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD9 && data[i + 2] == 'P' && data[i + 3] == 'K' && data[i + 4] == 3 && data[i + 5] == 4)
                {
                    start = i + 2;
                    break;
                }
            }
            if (start < 0)
            {
                return null;
            }

            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (var archive = new ZipArchive(new MemoryStream(data, start, data.Length - start, false), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream input = entry.Open())
                    using (var output = new MemoryStream())
                    {
                        input.CopyTo(output);
                        files[entry.FullName] = output.ToArray();
                    }
                }
            }
            return new MediaPackage
            {
                LivingImage = files.ContainsKey(Video) && files.ContainsKey(Thumbnail) ? new MediaPackageContent(files) : null,
                Relive = files.ContainsKey(ReliveXml) ? new MediaPackageContent(files) : null,
            };
        }
    }

    /// <summary>Reads a packaged living image.</summary>
    public sealed class LivingImageReader
    {
        private readonly MediaPackageContent content;

        public LivingImageReader(MediaPackageContent content)
        {
            this.content = content;
        }

        public IRandomAccessStream GetThumbnail()
        {
            return new RandomAccessStream(new MemoryStream(content.Files[MediaPackageFactory.Thumbnail], false));
        }

        public IRandomAccessStream GetVideo()
        {
            return new RandomAccessStream(new MemoryStream(content.Files[MediaPackageFactory.Video], false));
        }
    }

    /// <summary>Reads a packaged relive sequence.</summary>
    public sealed class ReliveReader
    {
        private readonly MediaPackageContent content;

        public ReliveReader(MediaPackageContent content)
        {
            this.content = content;
        }

        /// <summary>A file of the sequence by name, or null.</summary>
        public IBuffer GetFileAsBuffer(string name)
        {
            byte[] data;
            return content.Files.TryGetValue(name, out data) ? data.AsBuffer() : null;
        }

        public byte[] GetReliveXmlData()
        {
            return content.Files[MediaPackageFactory.ReliveXml];
        }
    }
}
