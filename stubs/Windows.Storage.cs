// Stand-in for WinRT's file system (Windows.Storage): files and folders over System.IO. The app's local folder is
// the application's isolated store, as on the phone, kept under the folder given by the setting LOCAL_FOLDER.
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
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

    public enum StorageDeleteOption
    {
        Default = 0,
        PermanentDelete = 1,
    }

    /// <summary>The application's data folders.</summary>
    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();
        private StorageFolder localFolder;

        public static ApplicationData Current
        {
            get { return current; }
        }

        /// <summary>
        /// The isolated store's folder. The store is kept under LOCAL_FOLDER when that is set
        /// (the platform keeps it under XDG_DATA_HOME), and it is fixed for the process once used.
        /// </summary>
        public StorageFolder LocalFolder
        {
            get
            {
                lock (this)
                {
                    if (localFolder == null)
                    {
                        string setting = Environment.GetEnvironmentVariable("LOCAL_FOLDER");
                        if (!string.IsNullOrEmpty(setting))
                        {
                            Directory.CreateDirectory(setting);
                            Environment.SetEnvironmentVariable("XDG_DATA_HOME", global::System.IO.Path.GetFullPath(setting));
                        }
                        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            PropertyInfo root = typeof(IsolatedStorageFile).GetProperty("RootDirectory", BindingFlags.NonPublic | BindingFlags.Instance);
                            localFolder = new StorageFolder(((string)root.GetValue(store)).TrimEnd('/'));
                        }
                    }
                    return localFolder;
                }
            }
        }
    }

    /// <summary>The user's libraries: the folder given by the setting PICTURES_FOLDER.</summary>
    public static class KnownFolders
    {
        public static StorageFolder PicturesLibrary
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PICTURES_FOLDER");
                return new StorageFolder(string.IsNullOrEmpty(path) ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) : path);
            }
        }
    }

    /// <summary>A folder given by its path.</summary>
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return global::System.IO.Path.GetFileName(Path); }
        }

        /// <summary>The file of that name in this folder; fails with FileNotFoundException when there is none.</summary>
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return StorageFile.GetFileFromPathAsync(global::System.IO.Path.Combine(Path, name));
        }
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
            get { return global::System.IO.Path.GetFileName(Path); }
        }

        public StorageItemContentProperties Properties
        {
            get { return new StorageItemContentProperties(this); }
        }

        /// <summary>
        /// The file at the path, whatever the case of its letters (the phone's file system ignores
        /// it); fails with FileNotFoundException when there is none.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return Task.Run(() =>
            {
                string found = FindIgnoringCase(global::System.IO.Path.GetFullPath(path));
                if (found == null || !File.Exists(found))
                {
                    throw new FileNotFoundException("File not found", path);
                }
                return new StorageFile(found);
            }).AsAsyncOperation();
        }

        private static string FindIgnoringCase(string path)
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                return path;
            }
            string parent = global::System.IO.Path.GetDirectoryName(path);
            parent = parent == null ? null : FindIgnoringCase(parent);
            if (parent == null || !Directory.Exists(parent))
            {
                return null;
            }
            string name = global::System.IO.Path.GetFileName(path);
            return Directory.EnumerateFileSystemEntries(parent)
                .FirstOrDefault(e => string.Equals(global::System.IO.Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        }

        public IAsyncAction DeleteAsync(StorageDeleteOption option = StorageDeleteOption.Default)
        {
            return Task.Run(() => File.Delete(Path)).AsAsyncAction();
        }

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.FromResult<IRandomAccessStream>(new RandomAccessStream(
                new FileStream(Path, FileMode.Open, accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite))).AsAsyncOperation();
        }
    }
}

namespace System.IO
{
    /// <summary>Opens WinRT files as .NET streams.</summary>
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this global::Windows.Storage.StorageFile file)
        {
            return Task.FromResult<Stream>(new FileStream(file.Path, FileMode.Open, FileAccess.Read));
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
    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
        ReadAhead = 2,
    }

    /// <summary>A block of bytes: its capacity and the length in use.</summary>
    public interface IBuffer
    {
        uint Capacity { get; }

        uint Length { get; set; }
    }

    /// <summary>A buffer over a byte array.</summary>
    public sealed class Buffer : IBuffer
    {
        public Buffer(uint capacity)
            : this(new byte[capacity], 0)
        {
        }

        internal Buffer(byte[] data, uint length)
        {
            Data = data;
            Length = length;
        }

        internal byte[] Data { get; private set; }

        public uint Capacity
        {
            get { return (uint)Data.Length; }
        }

        public uint Length { get; set; }
    }

    public interface IInputStream : IDisposable
    {
        /// <summary>Reads up to count bytes into the buffer; its length tells how many came.</summary>
        IAsyncOperation<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    /// <summary>A random access stream.</summary>
    public interface IRandomAccessStream : IInputStream
    {
        ulong Size { get; }
    }

    /// <summary>A random access stream over a .NET stream.</summary>
    public sealed class RandomAccessStream : IRandomAccessStream
    {
        public RandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; private set; }

        public ulong Size
        {
            get { return (ulong)Stream.Length; }
        }

        public IAsyncOperation<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            return Task.Run<IBuffer>(() =>
            {
                var target = (Buffer)buffer;
                int read = 0, n;
                while (read < count && (n = Stream.Read(target.Data, read, (int)count - read)) > 0)
                {
                    read += n;
                }
                target.Length = (uint)read;
                return target;
            }).AsAsyncOperation();
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    /// <summary>Reads bytes from an input stream.</summary>
    public sealed class DataReader : IDisposable
    {
        private readonly IInputStream input;
        private byte[] loaded = new byte[0];

        public DataReader(IInputStream input)
        {
            this.input = input;
        }

        /// <summary>Loads count bytes from the stream; gives how many came.</summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return Task.Run(async () =>
            {
                var buffer = new Buffer(count);
                await input.ReadAsync(buffer, count, InputStreamOptions.None);
                loaded = buffer.Data.Take((int)buffer.Length).ToArray();
                return buffer.Length;
            }).AsAsyncOperation();
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(loaded, value, Math.Min(loaded.Length, value.Length));
        }

        public void Dispose()
        {
        }
    }
}
