// Stand-in for WinRT's file system (Windows.Storage): files and folders over System.IO. The app's local folder is
// the application's isolated store, as on the phone, kept under the folder given by the setting LOCAL_FOLDER.
using System;
using System.Collections.Generic;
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

        /// <summary>The "Saved Pictures" folder of the pictures folder.</summary>
        public static StorageFolder SavedPictures
        {
            get
            {
                var folder = new StorageFolder(global::System.IO.Path.Combine(PicturesLibrary.Path, "Saved Pictures"));
                Directory.CreateDirectory(folder.Path);
                return folder;
            }
        }
    }

    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3,
    }

    public enum NameCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
    }

    public interface IStorageItem
    {
        string Name { get; }

        string Path { get; }

        IAsyncAction DeleteAsync();

        IAsyncAction DeleteAsync(StorageDeleteOption option);
    }

    public interface IStorageFile : IStorageItem, IRandomAccessStreamReference
    {
        IAsyncOperation<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option);

        IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode);
    }

    /// <summary>Properties of an item beyond its name and path.</summary>
    public interface IStorageItemExtraProperties
    {
        IAsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> propertiesToRetrieve);
    }

    /// <summary>A folder given by its path.</summary>
    public sealed class StorageFolder : IStorageItem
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

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            return Task.Run(() =>
            {
                string path = Target(desiredName, option == CreationCollisionOption.GenerateUniqueName, option == CreationCollisionOption.FailIfExists);
                if (option != CreationCollisionOption.OpenIfExists || !File.Exists(path))
                {
                    File.WriteAllBytes(path, new byte[0]);
                }
                return new StorageFile(path);
            }).AsAsyncOperation();
        }

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            return Task.Run(() =>
            {
                string path = global::System.IO.Path.Combine(Path, desiredName);
                // GenerateUniqueName gets no new name in this stub: an existing folder of that
                // name is returned as it is, whereas WinRT creates the folder under a free name.
                if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (option == CreationCollisionOption.FailIfExists && Directory.Exists(path))
                {
                    throw new IOException("The folder exists: " + path);
                }
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            }).AsAsyncOperation();
        }

        /// <summary>The folder of that name in this folder; fails with FileNotFoundException when there is none.</summary>
        public IAsyncOperation<StorageFolder> GetFolderAsync(string name)
        {
            return Task.Run(() =>
            {
                string path = global::System.IO.Path.Combine(Path, name);
                if (!Directory.Exists(path))
                {
                    throw new FileNotFoundException("Folder not found", path);
                }
                return new StorageFolder(path);
            }).AsAsyncOperation();
        }

        public IAsyncAction DeleteAsync()
        {
            return DeleteAsync(StorageDeleteOption.Default);
        }

        /// <summary>
        /// The option is ignored: this stub always deletes the folder and its contents for good,
        /// where WinRT's Default moves the item to the recycle bin when there is one.
        /// </summary>
        public IAsyncAction DeleteAsync(StorageDeleteOption option)
        {
            return Task.Run(() => Directory.Delete(Path, true)).AsAsyncAction();
        }

        /// <summary>
        /// The path for a new item of that name: a free "name (2).ext" when asked for a unique one.
        /// </summary>
        internal string Target(string desiredName, bool unique, bool failIfExists)
        {
            string path = global::System.IO.Path.Combine(Path, desiredName);
            if (File.Exists(path) && failIfExists)
            {
                throw new IOException("The file exists: " + path);
            }
            string stem = global::System.IO.Path.GetFileNameWithoutExtension(desiredName);
            string extension = global::System.IO.Path.GetExtension(desiredName);
            for (int n = 2; unique && File.Exists(path); n++)
            {
                path = global::System.IO.Path.Combine(Path, stem + " (" + n + ")" + extension);
            }
            return path;
        }
    }

    /// <summary>A file given by its path.</summary>
    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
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

        public IAsyncAction DeleteAsync()
        {
            return DeleteAsync(StorageDeleteOption.Default);
        }

        /// <summary>
        /// Here too the option is ignored, and the file is always deleted for good.
        /// </summary>
        public IAsyncAction DeleteAsync(StorageDeleteOption option)
        {
            return Task.Run(() => File.Delete(Path)).AsAsyncAction();
        }

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.FromResult<IRandomAccessStream>(new RandomAccessStream(
                new FileStream(Path, FileMode.Open, accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite))).AsAsyncOperation();
        }

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return Task.FromResult<IRandomAccessStreamWithContentType>(new RandomAccessStream(
                new FileStream(Path, FileMode.Open, FileAccess.Read), ContentTypeOf(Path))).AsAsyncOperation();
        }

        public IAsyncOperation<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            return Task.Run(() =>
            {
                string target = destinationFolder.Target(desiredNewName, option == NameCollisionOption.GenerateUniqueName, option == NameCollisionOption.FailIfExists);
                File.Copy(Path, target, true);
                return new StorageFile(target);
            }).AsAsyncOperation();
        }

        /// <summary>Renames the file in its folder; fails when the name is taken.</summary>
        public IAsyncAction RenameAsync(string desiredName)
        {
            return Task.Run(() =>
            {
                string target = global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(Path), desiredName);
                File.Move(Path, target);
                Path = target;
            }).AsAsyncAction();
        }

        private static string ContentTypeOf(string path)
        {
            switch (global::System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".mp4":
                    return "video/mp4";
                default:
                    // Any other extension, such as .gif, gets application/octet-stream here, while
                    // WinRT reports the type that the system registers for it.
                    return "application/octet-stream";
            }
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

        /// <summary>The pixel size and bitrate of an MP4 video, read from its boxes; zero where unknown.</summary>
        public IAsyncOperation<VideoProperties> GetVideoPropertiesAsync()
        {
            return Task.Run(() => VideoProperties.Read(file.Path)).AsAsyncOperation();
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

    /// <summary>EXIF orientations, with the EXIF codes.</summary>
    public enum PhotoOrientation
    {
        Unspecified = 0,
        Normal = 1,
        FlipHorizontal = 2,
        Rotate180 = 3,
        FlipVertical = 4,
        Transpose = 5,
        Rotate270 = 6,
        Transverse = 7,
        Rotate90 = 8,
    }

    public sealed class VideoProperties
    {
        public uint Width { get; private set; }

        public uint Height { get; private set; }

        public uint Bitrate { get; private set; }

        /// <summary>
        /// Width and height from the first track header with a picture (moov/trak/tkhd), the
        /// bitrate from the file size and the movie header's duration (moov/mvhd).
        /// </summary>
        internal static VideoProperties Read(string path)
        {
            var properties = new VideoProperties();
            byte[] data = File.ReadAllBytes(path);
            var moov = Mp4.Child(data, 0, data.Length, "moov");
            if (moov == null)
            {
                return properties;
            }
            foreach (var trak in Mp4.Children(data, moov.Item1, moov.Item2, "trak"))
            {
                var tkhd = Mp4.Child(data, trak.Item1, trak.Item2, "tkhd");
                if (tkhd != null && properties.Width == 0)
                {
                    // The size is 16.16 fixed point at the end of the box.
                    properties.Width = Mp4.UInt32(data, tkhd.Item2 - 8) >> 16;
                    properties.Height = Mp4.UInt32(data, tkhd.Item2 - 4) >> 16;
                }
            }
            var mvhd = Mp4.Child(data, moov.Item1, moov.Item2, "mvhd");
            if (mvhd != null && data[mvhd.Item1] == 0)
            {
                uint scale = Mp4.UInt32(data, mvhd.Item1 + 12);
                uint duration = Mp4.UInt32(data, mvhd.Item1 + 16);
                if (scale > 0 && duration > 0)
                {
                    properties.Bitrate = (uint)Math.Min(uint.MaxValue, data.Length * 8.0 * scale / duration);
                }
            }
            return properties;
        }
    }

    /// <summary>Finds ISO media boxes: each as the start and end of its content.</summary>
    internal static class Mp4
    {
        public static uint UInt32(byte[] data, int offset)
        {
            return (uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);
        }

        public static IEnumerable<Tuple<int, int>> Children(byte[] data, int start, int end, string name)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                long size = UInt32(data, offset);
                int header = 8;
                if (size == 1 && offset + 16 <= end)
                {
                    size = ((long)UInt32(data, offset + 8) << 32) | UInt32(data, offset + 12);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - offset;
                }
                if (size < header || offset + size > end)
                {
                    yield break;
                }
                if (global::System.Text.Encoding.ASCII.GetString(data, offset + 4, 4) == name)
                {
                    yield return Tuple.Create(offset + header, (int)(offset + size));
                }
                offset += (int)size;
            }
        }

        public static Tuple<int, int> Child(byte[] data, int start, int end, string name)
        {
            return Children(data, start, end, name).FirstOrDefault();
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

        IAsyncOperation<bool> FlushAsync();
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
        string ContentType { get; }
    }

    /// <summary>Something a stream can be opened on.</summary>
    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    /// <summary>A random access stream over a .NET stream.</summary>
    public sealed class RandomAccessStream : IRandomAccessStreamWithContentType
    {
        public RandomAccessStream(Stream stream, string contentType = "application/octet-stream")
        {
            Stream = stream;
            ContentType = contentType;
        }

        public string ContentType { get; private set; }

        public IAsyncOperation<bool> FlushAsync()
        {
            return Stream.FlushAsync().ContinueWith(t => true).AsAsyncOperation();
        }

        internal Stream Stream { get; private set; }

        public ulong Size
        {
            get { return (ulong)Stream.Length; }
        }

        /// <summary>
        /// Only this file's Buffer type is accepted, and the options are ignored, so Partial still
        /// waits for count bytes or the end of the stream; WinRT takes any IBuffer and, with
        /// Partial, returns once some bytes have come.
        /// </summary>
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
                // Each load replaces what was loaded before, whereas WinRT's DataReader adds the
                // new bytes after those not yet read.
                loaded = buffer.Data.Take((int)buffer.Length).ToArray();
                return buffer.Length;
            }).AsAsyncOperation();
        }

        public void ReadBytes(byte[] value)
        {
            // Each call copies from the start of the last load without consuming bytes, and copies
            // fewer bytes when fewer were loaded; WinRT's ReadBytes moves past the bytes it reads
            // and fails when too few are loaded.
            Array.Copy(loaded, value, Math.Min(loaded.Length, value.Length));
        }

        /// <summary>
        /// Does nothing in this stub, so the input stream stays open; disposing WinRT's DataReader
        /// closes the stream unless it was detached.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
