using System;
using System.IO;
using System.Linq;
using MetaDataLibrary;

namespace Lumia.JpegEditDetectionLibrary
{
    /// <summary>
    /// Tells whether a JPEG was edited after it was taken, from the editing application's name in
    /// its metadata.
    /// </summary>
    public static class JpegEditDetection
    {
        public enum EditDetectionResult
        {
            Unknown,
            NotEdited,
            Reframed,
            Edited,
            RemoveEditMark,
        }

        /// <summary>
        /// Names of editing applications as they write them into the EXIF Software tag.
        /// </summary>
        private static readonly string[] Editors =
        {
            "Photoshop", "GIMP", "Lightroom", "Paint", "Photo Editor", "Photos",
            "Snapseed", "Picasa", "Fhotoroom", "PhotoFunia", "Instagram", "Editor",
        };

        /// <summary>
        /// Edited when an editing application named itself in the Software tag; Reframed when the
        /// photo only carries a frame (an XMP region) over the original; NotEdited otherwise;
        /// Unknown when the metadata cannot be read.
        /// </summary>
        public static EditDetectionResult Detect(Stream stream)
        {
            var metaData = new MetaDataLib();
            if (!metaData.LoadMetaData(stream))
            {
                return EditDetectionResult.Unknown;
            }
            var software = metaData.HasExif() ? metaData.GetExifSoftwareTag() : null;
            if (!string.IsNullOrEmpty(software) &&
                Editors.Any(e => software.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return EditDetectionResult.Edited;
            }
            if (metaData.PoiList != null && metaData.PoiList.Count > 0)
            {
                return EditDetectionResult.Reframed;
            }
            return EditDetectionResult.NotEdited;
        }
    }
}
