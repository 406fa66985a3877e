// Stand-in for WinRT's file system (Windows.Storage): files and folders over System.IO. The app's local folder is
// the application's isolated store, as on the phone, kept under the folder given by the setting LOCAL_FOLDER.
using System;
using System.IO;
using System.IO.IsolatedStorage;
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
