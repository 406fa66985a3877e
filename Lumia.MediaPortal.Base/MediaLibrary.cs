/*
 * Builds the photo and video list by walking the root folder and its subfolders, keyed by a hash
 * of each file's lower-cased relative path. Each rescan keeps the MediaFile objects from the last
 * scan whose UTC write time is unchanged and reads metadata only for new or changed files. Lookups
 * by id scan once on first use, and a lookup by path rescans when the file exists but is unknown.
 * Favourites are a lazily loaded set of ids, saved to the local folder on every change. One lock
 * guards both the file map and the favourites, and each MediaFile calls back into its library for
 * its favourite flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MediaMetadata;
using MetaDataLibrary;
using Windows.Devices.Geolocation;
using Windows.Foundation;
using Windows.Storage;

namespace Lumia.MediaPortal.Base
{
    /// <summary>
    /// The media library over the pictures folder: its photos and videos, found by their file name
    /// extensions in the folder and its subfolders (the camera's high resolution copies are side
    /// files of their photos). The favourite flags are kept in the local folder.
    /// </summary>
    public class MediaLibrary : IMediaPortal
    {
        /// <summary>
        /// The file lives in the app's local folder and holds one id per line.
        /// </summary>
        private const string FavoritesFile = "MediaLibraryFavorites.txt";

        /// <summary>
        /// Stored as a full path so that GetRelativePath in IdOf gives the same result however
        /// callers spell the root.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// C# lock is reentrant on the same thread, so GetMediaFileById can call GetMediaFiles
        /// while it holds this lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// This is null until the first scan, and each scan replaces the whole map.
        /// </summary>
        private Dictionary<string, MediaFile> _files;
        private HashSet<string> _favorites;

        public MediaLibrary()
            : this(KnownFolders.PicturesLibrary.Path)
        {
        }

        public MediaLibrary(string root)
        {
            _root = Path.GetFullPath(root);
        }

        /// <summary>
        /// Scans the pictures folder again and gives all its photos and videos.
        /// </summary>
        public IList<IMediaFile> GetMediaFiles()
        {
            lock (_lock)
            {
                // The previous map serves only as a cache. A file deleted from the folder is not
                // enumerated, so it drops out of the new map.
                var previous = _files ?? new Dictionary<string, MediaFile>();
                _files = new Dictionary<string, MediaFile>();
                if (Directory.Exists(_root))
                {
                    foreach (var path in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
                    {
                        // Lower-casing lets ".JPG" match the lower-case extension lists.
                        var extension = Path.GetExtension(path).ToLowerInvariant();
                        bool video = Extensions.Videos.Contains(extension);
                        // The camera's high resolution copies belong to their photo.
                        if (!video && !Extensions.Photos.Contains(extension) || path.ToLowerInvariant().Contains("__highres"))
                        {
                            // && binds tighter than ||, so a file is skipped when it is neither a
                            // video nor a photo, or whenever its path contains "__highres". This
                            // means a video with that text in its path is skipped too.
                            continue;
                        }
                        var id = IdOf(path);
                        MediaFile file;
                        // A file is reread when it is new or its UTC write time differs. For
                        // example, a photo re-saved by an editor gets a new MediaFile, and an
                        // untouched one keeps its old object.
                        if (!previous.TryGetValue(id, out file) || file.Modified != File.GetLastWriteTimeUtc(path))
                        {
                            file = MediaFile.Read(this, id, path, video ? MediaType.Video : MediaType.Image);
                        }
                        // Two paths that differ only in letter case give the same id, and the one
                        // enumerated last wins.
                        _files[id] = file;
                    }
                }
                // The list is sorted by the hash id, so its order is stable across scans but
                // unrelated to date or name.
                return _files.Values.OrderBy(f => f.Id, StringComparer.Ordinal).Cast<IMediaFile>().ToList();
            }
        }

        public IMediaFile GetMediaFileById(string id)
        {
            lock (_lock)
            {
                // The first lookup runs a full scan, still under the lock.
                if (_files == null)
                {
                    GetMediaFiles();
                }
                MediaFile file;
                // The entry comes from the last scan, so the file's existence is checked again. A
                // file deleted since then gives null.
                return id != null && _files.TryGetValue(id, out file) && File.Exists(file.FilePath) ? file : null;
            }
        }

        public IAsyncOperation<IMediaFile> GetMediaFileByIdAsync(string id)
        {
            // This runs the synchronous lookup on the thread pool, and it takes the same lock.
            return Task.Run(() => GetMediaFileById(id)).AsAsyncOperation();
        }

        /// <summary>
        /// The file at the path; a file that is new in the folder is added to the library.
        /// </summary>
        public IMediaFile GetMediaFileByFilePath(string filePath)
        {
            // The fast path uses the cached map. A new file, or one missing from the last scan,
            // falls through to a rescan.
            var file = GetMediaFileById(IdOf(filePath));
            if (file == null && File.Exists(filePath))
            {
                // The rescan costs a walk of the whole folder. A file whose extension is not
                // listed, or that is a high resolution copy, still ends as null.
                GetMediaFiles();
                file = GetMediaFileById(IdOf(filePath));
            }
            return file;
        }

        /// <summary>
        /// The id of a file: a hash of its path in the library, ignoring the case of letters as
        /// the phone's file system does.
        /// </summary>
        private string IdOf(string path)
        {
            // For example, with root C:\Pictures and path C:\Pictures\Camera Roll\WP_1.JPG,
            // relative is "camera roll/wp_1.jpg", which is hashed to 32 lowercase hex characters.
            // A path outside the root gives a "../" form whose id is never in the map.
            var relative = Path.GetRelativePath(_root, Path.GetFullPath(path)).Replace('\\', '/').ToLowerInvariant();
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(relative)).Select(b => b.ToString("x2")));
            }
        }

        internal bool IsFavorite(string id)
        {
            lock (_lock)
            {
                return Favorites().Contains(id);
            }
        }

        internal void SetFavorite(string id, bool value)
        {
            lock (_lock)
            {
                var favorites = Favorites();
                // HashSet.Add returns false when the id is already there, and Remove returns false
                // when it is absent, so the file is written only on a real change.
                if (value ? favorites.Add(id) : favorites.Remove(id))
                {
                    // The whole set is rewritten, in the HashSet's own order.
                    File.WriteAllLines(Path.Combine(ApplicationData.Current.LocalFolder.Path, FavoritesFile), favorites);
                }
            }
        }

        private HashSet<string> Favorites()
        {
            if (_favorites == null)
            {
                var path = Path.Combine(ApplicationData.Current.LocalFolder.Path, FavoritesFile);
                // With no file the set starts empty. Ids of files removed from the folder stay in
                // it.
                _favorites = new HashSet<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            }
            return _favorites;
        }

        private sealed class MediaFile : IMediaFile
        {
            /// <summary>
            /// This back reference gives IsFavorite the library's favourite set and lock.
            /// </summary>
            private MediaLibrary _library;

            public string Id { get; private set; }

            public string FilePath { get; private set; }

            public DateTimeOffset DateCreated { get; private set; }

            public BasicGeoposition Location { get; private set; }

            public MediaType MediaType { get; private set; }

            public bool IsFavorite
            {
                // Each read takes the library lock, and the first one also reads the favourites
                // file.
                get { return _library.IsFavorite(Id); }
                set { _library.SetFavorite(Id, value); }
            }

            public string ThumbnailLargePath
            {
                // The file itself stands in as its large thumbnail.
                get { return FilePath; }
            }

            public Size Dimensions { get; private set; }

            public int Orientation { get; private set; }

            public Guid CaptureAppId
            {
                get { return Guid.Empty; }
            }

            /// <summary>
            /// This is the UTC write time at read, which GetMediaFiles compares to decide whether
            /// to reuse the object.
            /// </summary>
            public DateTime Modified { get; private set; }

            /// <summary>
            /// Reads the file's time, place, size and orientation from the EXIF of a JPEG and the place
            /// of an MP4 from its boxes; other times are the file's own (the sync reads a video's).
            /// </summary>
            public static MediaFile Read(MediaLibrary library, string id, string path, MediaType type)
            {
                // These are the defaults that survive any failure below. DateCreated is the local
                // write time, and Location stays the all-zero struct, meaning unknown.
                var file = new MediaFile
                {
                    _library = library, Id = id, FilePath = path, MediaType = type,
                    Modified = File.GetLastWriteTimeUtc(path),
                    DateCreated = new DateTimeOffset(File.GetLastWriteTime(path)),
                };
                // Exceptions are swallowed so that one bad file does not stop the scan.
                try
                {
                    var extension = Path.GetExtension(path).ToLowerInvariant();
                    if (extension == ".jpg" || extension == ".jpeg")
                    {
                        file.ReadJpeg();
                    }
                    else if (extension == ".mp4")
                    {
                        file.ReadMp4();
                    }
                    else if (type == MediaType.Image)
                    {
                        // This blocks on the WinRT calls through Result and only runs for .png and
                        // .gif. Videos other than .mp4 keep just the defaults.
                        var properties = StorageFile.GetFileFromPathAsync(path).AsTask().Result.Properties.GetImagePropertiesAsync().AsTask().Result;
                        file.Dimensions = new Size(properties.Width, properties.Height);
                    }
                }
                catch (Exception)
                {
                    // An unreadable file keeps its file time and no place.
                }
                return file;
            }

            private void ReadJpeg()
            {
                // Exif opens and reads the file on its own, separate from the stream opened below.
                var exif = new ExifTagReader.Exif(FilePath);
                Orientation = exif.Orientation;
                if (exif.LocationAvailable)
                {
                    Location = new BasicGeoposition { Latitude = exif.Latitude, Longitude = exif.Longitude };
                }
                var metaData = new MetaDataLib();
                using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    if (!metaData.LoadMetaData(stream))
                    {
                        // If the metadata does not load, the orientation and place taken from Exif
                        // stay, but Dimensions stays zero.
                        return;
                    }
                }
                Dimensions = new Size(metaData.Width, metaData.Height);
                DateTime taken;
                var original = metaData.HasExif() ? metaData.GetIFDValue(ExifLibrary.ExifTag.DateTimeOriginal) as string : null;
                // An EXIF time reads like "2014:05:17 13:45:02", sometimes padded with NUL or
                // spaces, which are trimmed first. It is taken as local time, so the offset is the
                // phone's.
                if (original != null && DateTime.TryParseExact(original.TrimEnd('\0', ' '), "yyyy:MM:dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out taken))
                {
                    DateCreated = new DateTimeOffset(taken);
                }
            }

            private void ReadMp4()
            {
                using (var video = new Mp4Video(FilePath))
                {
                    var position = video.GetGPSLocation();
                    // A NaN latitude means no position. A NaN altitude is stored as 0.
                    if (position != null && !double.IsNaN(position.Latitude))
                    {
                        Location = new BasicGeoposition
                        {
                            Latitude = position.Latitude,
                            Longitude = position.Longitude,
                            Altitude = double.IsNaN(position.Altitude) ? 0 : position.Altitude,
                        };
                    }
                }
            }
        }
    }
}
