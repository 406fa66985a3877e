// Stand-in for WinRT's file system (Windows.Storage): files over System.IO.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read = 0,
        ReadWrite = 1,
    }

    /// <summary>A file given by its path.</summary>
    public sealed class StorageFile
    {
        private StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return System.IO.Path.GetFileName(Path); }
        }

        public StorageItemContentProperties Properties
        {
            get { return new StorageItemContentProperties(this); }
        }

        /// <summary>The file at the path; fails with FileNotFoundException when there is none.</summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("File not found", path);
                }
                return new StorageFile(path);
            }).AsAsyncOperation();
        }

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.FromResult<IRandomAccessStream>(new RandomAccessStream(
                new FileStream(Path, FileMode.Open, accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite))).AsAsyncOperation();
        }
    }
}

namespace Windows.Storage.FileProperties
{
    /// <summary>The properties of a file's content.</summary>
    public sealed class StorageItemContentProperties
    {
        private readonly StorageFile file;

        internal StorageItemContentProperties(StorageFile file)
        {
            this.file = file;
        }

        /// <summary>The pixel size of an image file, read from its header.</summary>
        public IAsyncOperation<ImageProperties> GetImagePropertiesAsync()
        {
            return Task.Run(() =>
            {
                using (SKCodec codec = SKCodec.Create(file.Path))
                {
                    return codec == null
                        ? new ImageProperties(0, 0)
                        : new ImageProperties((uint)codec.Info.Width, (uint)codec.Info.Height);
                }
            }).AsAsyncOperation();
        }
    }

    public sealed class ImageProperties
    {
        internal ImageProperties(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        public uint Width { get; private set; }

        public uint Height { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A random access stream.</summary>
    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
    }

    internal sealed class RandomAccessStream : IRandomAccessStream
    {
        private readonly Stream stream;

        public RandomAccessStream(Stream stream)
        {
            this.stream = stream;
        }

        public ulong Size
        {
            get { return (ulong)stream.Length; }
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
