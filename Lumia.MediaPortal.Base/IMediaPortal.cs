using System;
using Windows.Devices.Geolocation;
using Windows.Foundation;

namespace Lumia.MediaPortal.Base
{
    public enum MediaType
    {
        Image,
        Video,
    }

    /// <summary>
    /// A photo or video of the media library.
    /// </summary>
    public interface IMediaFile
    {
        /// <summary>Stable id of the file.</summary>
        string Id { get; }

        string FilePath { get; }

        /// <summary>When it was shot.</summary>
        DateTimeOffset DateCreated { get; }

        /// <summary>Where it was shot; all zero when that is not known.</summary>
        BasicGeoposition Location { get; }

        MediaType MediaType { get; }

        bool IsFavorite { get; set; }

        string ThumbnailLargePath { get; }

        /// <summary>Pixel size, or zero when not known.</summary>
        Size Dimensions { get; }

        /// <summary>EXIF orientation (1 to 8), or 0 when not known.</summary>
        int Orientation { get; }

        /// <summary>The application that took it, or empty.</summary>
        Guid CaptureAppId { get; }
    }

    /// <summary>
    /// The media library.
    /// </summary>
    public interface IMediaPortal
    {
        /// <summary>The file with the id, or null.</summary>
        IMediaFile GetMediaFileById(string id);

        IAsyncOperation<IMediaFile> GetMediaFileByIdAsync(string id);

        /// <summary>The file at the path, or null.</summary>
        IMediaFile GetMediaFileByFilePath(string filePath);
    }

    /// <summary>
    /// The file name extensions of the media library's photos and videos.
    /// </summary>
    public static class Extensions
    {
        public static readonly string[] Photos = { ".jpg", ".jpeg", ".png", ".gif" };

        public static readonly string[] Videos = { ".mp4", ".avi", ".wmv" };
    }
}
