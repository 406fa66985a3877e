using System;
using System.Linq;
using AlbumUserControlInterface;
using Nokia.NAR;
using Nokia.Relive.Xml;

namespace Lumia.OneGallery.AppData.Media
{
    /// <summary>
    /// The relive sequence of a Nar container: from the relive XML packaged into the photo, or
    /// from the NAR file beside it.
    /// </summary>
    public class MediaContentPlayableSource : IMediaContentPlayableSource
    {
        private NarReader _nar;
        private ReliveSequence _relive;

        public MediaContentPlayableSource(MediaContainer container)
        {
            try
            {
                var xml = container.Xml;
                if (xml == null && container.RelatedNar != null)
                {
                    var nar = new NarReader();
                    nar.Open(container.RelatedNar);
                    _nar = nar;
                    if (_nar.ContainsDataFile(Nokia.Relive.ReliveSequence.ReliveFilename))
                    {
                        xml = _nar.LoadFile(Nokia.Relive.ReliveSequence.ReliveFilename);
                    }
                }
                _relive = xml == null ? null : ReliveXml.Read(xml);
            }
            catch (Exception)
            {
                // An unreadable NAR or relive XML leaves the source unsupported.
                _relive = null;
            }
        }

        /// <summary>
        /// True when the container holds a relive sequence that reads and has scenes.
        /// </summary>
        public bool IsSupported()
        {
            return _relive != null && _relive.m_scenes != null && _relive.m_scenes.Any();
        }

        public void Dispose()
        {
            if (_nar != null)
            {
                _nar.Dispose();
                _nar = null;
            }
        }
    }
}
