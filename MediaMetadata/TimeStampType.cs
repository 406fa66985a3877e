namespace MediaMetadata
{
    [System.Flags]
    public enum TimeStampType
    {
        /// <summary>
        /// Mask covers only the video bits; image stamps sit at 0x100 and PNG stamps at 0x200.
        /// </summary>
        Mask = 0xff,
        Creation = 1,
        Modification = 2,
        Preview = 4,
        Poster = 8,
        Selection = 0x10,
        Current = 0x20,
        Scale = 0x40,

        /// <summary>Creation and modification time stamps of videos.</summary>
        AllVideoDateTime = Creation | Modification,

        /// <summary>
        /// (is image time) EXIF DateTimeOriginal data.
        /// For images only.
        /// </summary>
        ExifOriginal = 0x100 + 1,

        /// <summary>(is image time) EXIF DateTimeDigitized data</summary>
        ExifDigitized = 0x100 + 2,

        TiffDateTime = 0x100 + 4,

        /// <summary>(is image time) all tiff and exif image times</summary>
        AllImageDateTime = TiffDateTime | ExifOriginal | ExifDigitized,

        /// <summary>PNG tIME time stamp</summary>
        PngOriginal = 0x200 + 1,

        /// <summary>(image file creation time) Usually not the time of scene creation.</summary>
        PngCreation = 0x200 + 2,

        PngOriginalAfter = 0x200 + 4,
    };
}
