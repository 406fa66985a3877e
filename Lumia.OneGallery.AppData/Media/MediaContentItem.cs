using AlbumUserControlInterface;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;
using System;
using System.Threading.Tasks;

namespace Lumia.OneGallery.AppData.Media
{
    /// <summary>
    /// Implementation of the IMediaContentItem which is used in AppData.
    /// </summary>
    public class MediaContentItem : IMediaContentItem
    {
        /// <summary>
        /// Media item from lower layer.
        /// </summary>
        private IMediaFile _delegate;

        /// <summary>
        /// Delegate for Orphan item.
        /// </summary>
        private IOrphanTimelineItem _dbDelegate;
        private MediaContentSource _source;
        private MediaContentSource _previewSource;
        private MediaContentSource _richSource;
        private RelatedVideoItem _relatedVideo;
        private MediaContainer _media;
        private MediaContentPlayableSource _playableSource;

        /// <summary>
        /// Captions are read and written through the provider on every access and are never cached
        /// here.
        /// </summary>
        private readonly ICaptionProvider _captionProvider;

        /// <summary>
        /// Initializes a new instance of the MediaContentItem class.
        /// </summary>
        /// <param name="id">Identifier.</param>
        /// <param name="captionProvider">Component (AppData) which provides captions asynchronously.</param>
        public MediaContentItem(string id, ICaptionProvider captionProvider)
        {
            this.Id = id;

            _captionProvider = captionProvider;
        }

        #region Properties

        /// <summary>
        /// Gets media content item identifier.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets the path to the media file.
        /// </summary>
        public string Path
        {
            get
            {
                // Until Initialize has run, the item reports a null path and an empty capture app
                // id.
                return _delegate == null ? null : _delegate.FilePath;
            }
        }

        /// <summary>
        /// Gets the capture app Id.
        /// </summary>
        public Guid CaptureAppId
        {
            get
            {
                return _delegate == null ? Guid.Empty : _delegate.CaptureAppId;
            }
        }

        /// <summary>
        /// Gets a flag indicating if caption editing is allowed for the image.
        /// </summary>
        public bool CaptionEditingAllowed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the media item caption text.
        /// </summary>
        public string CaptionText
        {
            get { return _captionProvider.GetCaption(Id); }
            set { _captionProvider.SetCaption(Id, value); }
        }

        /// <summary>
        /// Gets the media capture time.
        /// </summary>
        public DateTimeOffset CaptureTime
        {
            get
            {
                // The stored timeline item's timestamp wins over the file's creation date. Reading
                // this before Initialize fails, because _delegate is then null.
                if (_dbDelegate == null)
                {
                    return new DateTimeOffset(_delegate.DateCreated.UtcDateTime);
                }

                return new DateTimeOffset(_dbDelegate.Timestamp);
            }
        }

        /// <summary>
        /// Gets or sets the dominant color.
        /// </summary>
        public DominantColorData DominantColor { get; set; }

        /// <summary>
        /// Gets a value indicating whether paused video-based items start playing from beginning once they are tapped or fully scrolled in view.
        /// It is true for bongo and cinemagraph case.
        /// </summary>
        public bool LoopVideoPlayback
        {
            // Only the newer cinemagraph loops; CinemagraphOld plays through the NAR path.
            get { return _media != null && _media.ContainerType == MediaContainerType.Cinemagraph; }
        }

        /// <summary>
        /// Gets a value indicating if the play button overlay should be shown for the media content item in short tap context.
        /// </summary>
        public bool ShowPlayButton
        {
            get
            {
            // CinemagraphOld always shows the button. Video and Cinemagraph show it only when
            // inline playback is not supported.
            if (_media != null &&
                (_media.ContainerType == MediaContainerType.CinemagraphOld
                || (_media.ContainerType == MediaContainerType.Video && !SupportedFeatures.Instance().InlineVideoPlayback)
                || (_media.ContainerType == MediaContainerType.Cinemagraph && !SupportedFeatures.Instance().InlineVideoPlayback)))
            {
                return true;
            }

            return false;
            }
        }
        
        /// <summary>
        /// Gets a value indicating if the media content item is cinemagraph based.
        /// </summary>
        public bool IsCinemagraph
        {
            get
            {
                if (_media != null)
                {
                    if (_media.ContainerType == MediaContainerType.Cinemagraph ||
                        _media.ContainerType == MediaContainerType.CinemagraphOld)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        
        /// <summary>
        /// Gets a value indicating if the media content item is video.
        /// </summary>
        public bool IsVideo
        {
            get
            {
                if (_media != null && _media.ContainerType == MediaContainerType.Video)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating if the media content item is rich (sRGB type).
        /// </summary>
        public bool IsRichContent
        {
            get
            {
                if (_media != null && _media.ContainerType == MediaContainerType.Rich)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating the path to the NAR file associated with the media content item.
        /// </summary>
        public string GetNarFile
        {
            get
            {
                if (_media != null)
                {
                    // The NAR lookup is repeated on disk on every read, so a ".nar" file added
                    // after Initialize is still found. Before Initialize this returns an empty
                    // string, not null.
                    return MediaContainer.GetNarFile(_media.Source);
                }
                return string.Empty;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Clears all the sources immediately to keep memory usage at bay.
        /// </summary>
        public void DisposeSources()
        {
            // Release source objects
            _previewSource = null;
            // Clearing _media means every getter returns null until Initialize rebuilds the
            // container.
            _source = null;
            _relatedVideo = null;
            _richSource = null;
            _media = null;

            if (_playableSource != null)
            {
                _playableSource.Dispose();
                _playableSource = null;
            }
        }

        /// <summary>
        /// Gets the playable source for the media content item.
        /// </summary>
        /// <returns>If content has playable source, the source. Otherwise null.</returns>
        public IMediaContentPlayableSource GetMediaContentPlayableSource()
        {
            // Only Nar containers get a playable source, and it is created once and cached. An
            // unsupported source is cached too, and every call returns null for it.
            if (_media != null && _media.ContainerType == MediaContainerType.Nar && _playableSource == null)
            {
                // Create new playback source
                _playableSource = new MediaContentPlayableSource(_media);

                if (!_playableSource.IsSupported())
                {
                    return null;
                }
            }

            return _playableSource != null && _playableSource.IsSupported() ? _playableSource : null;
        }

        /// <summary>
        /// Gets a preview source for displaying preview.
        /// </summary>
        /// <returns>The source (null if not available).</returns>
        public IMediaContentSource GetPreviewSource()
        {
            if (_previewSource == null && _media != null)
            {
                if (!string.IsNullOrEmpty(_media.SourcePreview))
                {
                    _previewSource = new MediaContentSource(_media, MediaContentSource.SourceType.Preview);
                }
            }

            return _previewSource;
        }

        /// <summary>
        /// Gets media content's related video item.
        /// </summary>
        /// <returns>Media content item (null if not available).</returns>
        public IRelatedVideoItem GetRelatedVideoItem()
        {
            if (_relatedVideo == null && _media != null)
            {
                // A Cinemagraph's video is served through GetSource as a Related source and not as
                // a related video item.
                if (_media.ContainerType != MediaContainerType.Cinemagraph && (!string.IsNullOrEmpty(_media.RelatedVideoPath)))
                {
                    _relatedVideo = new RelatedVideoItem(_media);
                }
            }

            return _relatedVideo;
        }

        /// <summary>
        /// Gets a rich content source.
        /// </summary>
        /// <returns>The source (null if not available).</returns>
        public IMediaContentSource GetRichContentSource()
        {
            if (_richSource == null && _media != null)
            {
                if (!string.IsNullOrEmpty(_media.RichContent))
                {
                    _richSource = new MediaContentSource(_media, MediaContentSource.SourceType.Rich);
                }
            }

            return _richSource;
        }

        /// <summary>
        /// Gets a source for displaying the media content (or it's related source).
        /// </summary>
        /// <returns>The source (null if not available).</returns>
        public IMediaContentSource GetSource()
        {
            if (_source == null && _media != null)
            {
                // A Cinemagraph with a video shows the video as its main source in place of the
                // still image.
                if (_media.ContainerType == MediaContainerType.Cinemagraph && !string.IsNullOrEmpty(_media.RelatedVideoPath))
                {
                    _source = new MediaContentSource(_media, MediaContentSource.SourceType.Related);
                }
                else if (!string.IsNullOrEmpty(_media.Source))
                {
                    _source = new MediaContentSource(_media, MediaContentSource.SourceType.Normal);
                }
            }

            return _source;
        }

        /// <summary>
        /// The function that checks if the image is being processed -> converted to smart media.
        /// </summary>
        public bool IsProcessing
        {
            get { return false; }
        }

        /// <summary>
        /// Initializes the MediaContentItem.
        /// </summary>
        /// <param name="mediaPortal">The media portal instance.</param>
        /// <param name="storage">The persistent storage instance.</param>
        /// <param name="isRichContentEnabled">True if rich content should be parsed, false otherwise.</param>
        /// <returns>Task awaiter.</returns>
        public async Task Initialize(IMediaPortal mediaPortal, IPersistentStorage storage, bool isRichContentEnabled)
        {
            // The lookups run only once. If the portal returns null, Create fails when it reads
            // the file path.
            if (_delegate == null)
            {
                _delegate = mediaPortal.GetMediaFileById(Id);
                _dbDelegate = await storage.GetItem(Id);
            }

            // The container is rebuilt after DisposeSources, with the current isRichContentEnabled
            // value.
            if (_media == null)
            {
                _media = await MediaContainer.Create(_delegate, isRichContentEnabled);
            }
        }
        #endregion
    }
}
