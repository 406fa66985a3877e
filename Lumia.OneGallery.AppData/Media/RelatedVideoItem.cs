/*
 * Gives album views a container's related video and its preview as MediaContentSource objects,
 * created on first request and then cached. It also reports whether flash fired, read once from
 * the EXIF of the container's source when the item is built.
 */
using AlbumUserControlInterface;
using ExifTagReader;

namespace Lumia.OneGallery.AppData.Media
{
    public class RelatedVideoItem : IRelatedVideoItem
    {
        private readonly MediaContainer _container;
        private readonly bool _useFlash;

        private MediaContentSource _source;
        private MediaContentSource _preview;

        public RelatedVideoItem(MediaContainer container)
        {
            _container = container;
            try
            {
                var exif = new Exif(container.Source);
                // Bit 0 of the EXIF Flash value marks that the flash fired: 0x19 & 1 = 1 gives
                // true, while 0x10 gives false. Any failure while reading EXIF leaves the field
                // false.
                _useFlash = exif.FlashTagExists && (exif.Flash & 1u) != 0u;
            }
            catch {}
        }

        public IMediaContentSource GetVideoPreviewSource()
        {
            // While the container has no preview path this returns null and tries again on the
            // next call; once created, the same source is reused.
            if (_preview == null
                && !string.IsNullOrEmpty(_container.RelatedVideoPreview))
            {
                _preview = new MediaContentSource(_container, MediaContentSource.SourceType.RelatedPreview);
            }
            return _preview;
        }

        public IMediaContentSource GetVideoSource()
        {
            if (_source == null 
                && !string.IsNullOrEmpty(_container.RelatedVideoPath))
            {
                _source = new MediaContentSource(_container, MediaContentSource.SourceType.Related);
            }
            return _source;
        }

        public bool UseFlash()
        {
            return _useFlash;
        }
    }
}
