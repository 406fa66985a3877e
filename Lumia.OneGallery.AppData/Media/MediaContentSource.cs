/*
 * Wraps a MediaContainer as an IMediaContentSource and serves one of its files, chosen by the
 * SourceType fixed at construction. Path() maps that type to one of the container's paths, and the
 * MIME type, Uri and GetDataAsync all work from that path. GetRandomAccessStreamAsync opens video
 * through FrankenWrapper, and it picks the call from the source type and container type rather
 * than from Path(). GetFramedAreaAsync and GetSharpeningStrengthAsync share one lazy XMP read,
 * which fills _roi and _sharpening and sets a flag so later calls reuse the cached values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using AlbumUserControlInterface;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Lumia.OneGallery.Common;
using Lumia.Performance.Utils;

namespace Lumia.OneGallery.AppData.Media
{
    public class MediaContentSource : IMediaContentSource
    {
        #region Public Types and Delegates

        /// <summary>
        /// Chooses which of the container's paths Path() returns; Normal matches no case there and
        /// falls through to Source.
        /// </summary>
        public enum SourceType
        {
            Preview,

            Normal,

            /// <summary>
            ///     The rich content
            /// </summary>
            Rich,

            Related,

            RelatedPreview,

            Nar
        }

        public string MimeType
        {
            // Follows the path of the chosen source type, so a Preview source reports the type of
            // the preview file and not of the main source.
            get { return MediaContainer.GetMimeTypeForSupportedFile(Path()); }
        }
        #endregion

        #region Fields

        private const string RotationXMPIdentifier = "RotationRad";
        private const string SharpeningStrengthXMPIdentifier = "SharpeningStrength";

        private readonly MediaContainer _delegate;

        private readonly SourceType _sourceType;

        /// <summary>
        /// Once the metadata has been parsed, later calls return the cached region and strength
        /// instead of reopening the file.
        /// </summary>
        private bool _hasReadROIAndSharpening;

        /// <summary>
        /// Stays null when the file is not a high-res one or its metadata has no point of interest.
        /// </summary>
        private IRegionOfInterest _roi;

        /// <summary>
        /// Also the value returned when no metadata was read, matching the fallback used when the
        /// tag is absent.
        /// </summary>
        private int _sharpening = 1;

        #endregion

        #region Constructors and Destructors

        public MediaContentSource(MediaContainer mediaFile, SourceType sourceType = SourceType.Normal)
        {
            _delegate = mediaFile;
            _sourceType = sourceType;
        }

        #endregion

        public int OriginalWidth
        {
            get { return _delegate.Width; }
        }

        public int OriginalHeight
        {
            get { return _delegate.Height; }
        }

        public int OriginalOrientation
        {
            get { return _delegate.Orientation; }
        }

        public string Uri { get { return Path(); } }

        #region Interface Implementations

        public IAsyncOperation<IBuffer> GetDataAsync()
        {
            return Task.Run<IBuffer>(async () =>
            {
                // Only the related preview of a living image comes from FrankenWrapper as a
                // thumbnail buffer; every other combination reads the raw bytes at Path().
                if (_delegate.ContainerType == MediaContainerType.FrankenLivingImage
                    && _sourceType == SourceType.RelatedPreview)
                {
                    return await FrankenWrapper.LivingThumbBuffer(this.Path());
                }
                else
                {
                    return Filesystem.ReadFile(Path());
                }
            }).AsAsyncOperation();
        }

        public IAsyncOperation<IRegionOfInterest> GetFramedAreaAsync()
        {
            // The task is created cold and started explicitly, so the metadata read runs on the
            // default scheduler and not on the caller's thread.
            var task = new Task<IRegionOfInterest>(() =>
            {
                GetROIAndSharpening(Path());
                return _roi;
            });

            task.Start();

            return task.AsAsyncOperation();
        }

        public IAsyncOperation<IRandomAccessStream> GetRandomAccessStreamAsync()
        {
            try
            {
                // Normal plays Source through GetVideo, and Related on a non-living container
                // plays the separate related video file; every other case, including Related on a
                // living image and Preview, extracts video from Source through GetLivingVideo.
                if (_sourceType == SourceType.Normal)
                {
                    return Task.Run(() => FrankenWrapper.GetVideo(_delegate.Source)).AsAsyncOperation();
                }

                if (_sourceType == SourceType.Related && _delegate.ContainerType != MediaContainerType.FrankenLivingImage)
                {
                    return Task.Run(() => FrankenWrapper.GetVideo(_delegate.RelatedVideoPath)).AsAsyncOperation();
                }

                return Task.Run(() => FrankenWrapper.GetLivingVideo(_delegate.Source)).AsAsyncOperation();
            }
            catch
            { }
            // Null comes back only if creating the task throws synchronously; failures inside the
            // task surface through the async operation instead.
            return null;
        }

        public IAsyncOperation<int> GetSharpeningStrengthAsync()
        {
            var task = new Task<int>(() =>
            {
                GetROIAndSharpening(Path());
                return _sharpening;
            });

            task.Start();

            return task.AsAsyncOperation();
        }

        #endregion

        #region Private Members

        private class RegionOfInterest : IRegionOfInterest
        {
            public Point Centre { get; set; }

            public Size Size { get; set; }
            public float Angle { get; set; }
        }


        /// <summary>
        /// For example, Nar returns RelatedNar, while Normal hits no case and returns Source.
        /// </summary>
        private string Path()
        {
            switch (_sourceType)
            {
                case SourceType.Preview:
                    return _delegate.SourcePreview;
                case SourceType.Rich:
                    return _delegate.RichContent;

                case SourceType.Related:
                    return _delegate.RelatedVideoPath;
                case SourceType.RelatedPreview:
                    return _delegate.RelatedVideoPreview;
                case SourceType.Nar:
                    return _delegate.RelatedNar;
            }
            return _delegate.Source;
        }

        private void GetROIAndSharpening(string fileName)
        {
            // Only names containing "__highres" are parsed. For any other name the flag stays
            // false, so each call re-checks the name and callers get a null region and a strength
            // of 1.
            if (!_hasReadROIAndSharpening && fileName.Contains("__highres"))
            {
                // FileShare.Read lets other readers keep the file open, and the using block closes
                // the stream once parsing ends.
                using (
                    Stream stream = new FileStream(MediaContainer.OnDisk(fileName), FileMode.Open, FileAccess.Read, FileShare.Read)
                )
                {
                    this.GetROIAndSharpening(stream);
                }
            }
        }

        private void GetROIAndSharpening(Stream stream)
        {
            if (!_hasReadROIAndSharpening)
            {
                // Read XMP
                var dataReader = new MetaDataLibrary.MetaDataLib();
                dataReader.LoadMetaData(stream);

                // The value is nullable so that an absent tag can be told apart from a stored
                // value.
                int? sharpeningStrengthValue =
                    dataReader.GetCustomPropertyInNokiaImagingNameSpace<int?>(SharpeningStrengthXMPIdentifier);
                // Only the first point of interest is used; any others are ignored.
                var poi = dataReader.PoiList.FirstOrDefault();

                if (sharpeningStrengthValue.HasValue)
                {
                    _sharpening = sharpeningStrengthValue.Value;
                }
                else
                {
                    // The default strength when the tag is absent from metadata that was read.
                    _sharpening = 1;
                }

                if (poi != null)
                {
                    // Get focus rectangle data
                    string rotationAsString = poi.GetDetail(RotationXMPIdentifier);
                    // The angle defaults to 0 when the detail is missing or empty. Invariant
                    // culture makes "0.5" parse the same on a comma-decimal locale, and
                    // non-numeric text throws out of the task.
                    float rotation = 0;
                    if (!string.IsNullOrEmpty(rotationAsString))
                    {
                        rotation = Convert.ToSingle(rotationAsString, CultureInfo.InvariantCulture);
                    }

                    // The centre comes from X and Y and the size from W and H, both taken directly
                    // from the first point of interest.
                    _roi = new RegionOfInterest
                    {
                        Angle = rotation,
                        Centre = new Point(poi.X, poi.Y),
                        Size=new Size(poi.W, poi.H)
                    };
                }

                // This is set even when no point of interest was found, so such a file is not
                // parsed again; an exception earlier leaves it unset.
                _hasReadROIAndSharpening = true;
            }
        }

        #endregion
    }
}
