using System;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace AlbumUserControlInterface
{
    /// <summary>
    /// A list of media content that the album viewer control shows.
    /// </summary>
    public interface IMediaContentList
    {
        IAsyncOperation<int> CountAsync();

        /// <summary>The item at the index, or null past the end.</summary>
        IAsyncOperation<IMediaContentItem> GetAtAsync(int index);
    }

    public struct RGBColor
    {
        public byte R;
        public byte G;
        public byte B;
    }

    public struct DominantColorData
    {
        public RGBColor RGB;
    }

    /// <summary>
    /// One photo or video of a content list, with its side content.
    /// </summary>
    public interface IMediaContentItem
    {
        string Id { get; }

        string Path { get; }

        Guid CaptureAppId { get; }

        bool CaptionEditingAllowed { get; }

        string CaptionText { get; set; }

        DateTimeOffset CaptureTime { get; }

        DominantColorData DominantColor { get; set; }

        bool LoopVideoPlayback { get; }

        bool ShowPlayButton { get; }

        bool IsCinemagraph { get; }

        bool IsVideo { get; }

        bool IsRichContent { get; }

        bool IsProcessing { get; }

        string GetNarFile { get; }

        void DisposeSources();

        IMediaContentPlayableSource GetMediaContentPlayableSource();

        IMediaContentSource GetPreviewSource();

        IMediaContentSource GetRichContentSource();

        IMediaContentSource GetSource();

        IRelatedVideoItem GetRelatedVideoItem();
    }

    /// <summary>
    /// The data of a photo or video, or of its preview.
    /// </summary>
    public interface IMediaContentSource
    {
        string MimeType { get; }

        string Uri { get; }

        int OriginalWidth { get; }

        int OriginalHeight { get; }

        int OriginalOrientation { get; }

        IAsyncOperation<IBuffer> GetDataAsync();

        IAsyncOperation<IRegionOfInterest> GetFramedAreaAsync();

        IAsyncOperation<IRandomAccessStream> GetRandomAccessStreamAsync();

        IAsyncOperation<int> GetSharpeningStrengthAsync();
    }

    /// <summary>
    /// The video that belongs to a photo.
    /// </summary>
    public interface IRelatedVideoItem
    {
        IMediaContentSource GetVideoPreviewSource();

        IMediaContentSource GetVideoSource();

        bool UseFlash();
    }

    /// <summary>
    /// The framed area of a photo.
    /// </summary>
    public interface IRegionOfInterest
    {
        Point Centre { get; }

        Size Size { get; }

        float Angle { get; }
    }

    /// <summary>
    /// Rich content that plays: a relive sequence.
    /// </summary>
    public interface IMediaContentPlayableSource : IDisposable
    {
        bool IsSupported();
    }
}
