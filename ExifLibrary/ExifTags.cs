/*
 * Names the numeric tag ids and field type codes of TIFF and Exif metadata as enums, so that code
 * that reads or writes an IFD can name tags instead of numbers. ExifTag puts IFD0, Exif and GPS
 * tags into one ushort enum, and the smaller enums repeat parts of the same numbers, grouped by
 * IFD or by use. Nothing here reads data, and a number only has a meaning together with the IFD it
 * was found in.
 */
using System;

namespace ExifLibrary
{
    /// <summary>
    /// Exif, TIFF and GPS tag numbers (Exif 2.2). GPS tags share the small numbers of their own IFD.
    /// </summary>
    public enum ExifTag : ushort
    {
        /// <summary>
        /// GPS numbers start at zero inside their own IFD. They cannot clash with the other values
        /// here, the lowest of which is 0x10F, but a 0x1 read from IFD0 would still map to
        /// GPSLatitudeRef, so the IFD decides which name applies.
        /// </summary>
        GPSVersionID = 0x0,
        GPSLatitudeRef = 0x1,
        GPSLatitude = 0x2,
        GPSLongitudeRef = 0x3,
        GPSLongitude = 0x4,
        GPSAltitudeRef = 0x5,
        GPSAltitude = 0x6,
        Make = 0x10F,
        Model = 0x110,
        Orientation = 0x112,
        XResolution = 0x11A,
        YResolution = 0x11B,
        ResolutionUnit = 0x128,
        Software = 0x131,
        DateTime = 0x132,
        YCbCrPositioning = 0x213,
        Copyright = 0x8298,
        ExposureTime = 0x829A,
        FNumber = 0x829D,
        /// <summary>
        /// ExifOffset, GPSInfo and InteroperabilityOffset hold offsets of child IFDs rather than
        /// data, and IfdTag repeats these three numbers.
        /// </summary>
        ExifOffset = 0x8769,
        ExposureProgram = 0x8822,
        GPSInfo = 0x8825,
        ISOSpeedRatings = 0x8827,
        ExifVersion = 0x9000,
        DateTimeOriginal = 0x9003,
        DateTimeDigitized = 0x9004,
        ShutterSpeedValue = 0x9201,
        ApertureValue = 0x9202,
        BrightnessValue = 0x9203,
        ExposureBiasValue = 0x9204,
        MaxApertureValue = 0x9205,
        SubjectDistance = 0x9206,
        MeteringMode = 0x9207,
        LightSource = 0x9208,
        Flash = 0x9209,
        MakerNote = 0x927C,
        UserComment = 0x9286,
        XPComment = 0x9C9C,
        FlashPixVersion = 0xA000,
        /// <summary>
        /// This is a second name for 0xA000. Because two names share one value, ToString and
        /// Enum.GetName may return either of them, so compare values, not names.
        /// </summary>
        FlashpixVersion = FlashPixVersion,
        ColorSpaceInformation = 0xA001,
        /// <summary>
        /// This is a second name for 0xA001 and has the same naming caveat as FlashpixVersion.
        /// </summary>
        ColorSpace = ColorSpaceInformation,
        PixelXDimension = 0xA002,
        PixelYDimension = 0xA003,
        RelatedSoundFile = 0xA004,
        InteroperabilityOffset = 0xA005,
        FocalPlaneXResolution = 0xA20E,
        FocalPlaneYResolution = 0xA20F,
        FocalPlaneResolutionUnit = 0xA210,
        SensingMethod = 0xA217,
        ExposureMode = 0xA402,
        WhiteBalance = 0xA403,
        DigitalZoomRatio = 0xA404,
        FocalLengthIn35mmFilm = 0xA405,
        SceneCaptureType = 0xA406,
        Padding = 0xEA1C,
        OffsetSchema = 0xEA1D,
    }

    /// <summary>
    /// TIFF field types, with the TIFF type codes.
    /// </summary>
    public enum ExifType
    {
        /// <summary>
        /// Unknown is not a TIFF code. The others are the codes stored in each IFD entry, so a code
        /// read from a file casts straight to this enum. Rational is two 32-bit unsigned integers,
        /// numerator first, so an ExposureTime of 1/60 is stored as 1 and 60.
        /// </summary>
        Unknown = 0,
        Byte = 1,
        Ascii = 2,
        Short = 3,
        Long = 4,
        Rational = 5,
        Undefined = 7,
        SLong = 9,
        SRational = 10,
    }

    /// <summary>
    /// Tags of the GPS IFD.
    /// </summary>
    public enum GpsTag : ushort
    {
        GPSVersionID = 0x0,
        GPSLatitudeRef = 0x1,
        GPSLatitude = 0x2,
        GPSLongitudeRef = 0x3,
        GPSLongitude = 0x4,
        GPSAltitudeRef = 0x5,
        GPSAltitude = 0x6,
    }

    /// <summary>
    /// Baseline TIFF tags of IFD0 and IFD1.
    /// </summary>
    public enum TiffTag : ushort
    {
        ImageWidth = 0x100,
        ImageLength = 0x101,
        BitsPerSample = 0x102,
        Compression = 0x103,
        ImageDescription = 0x10E,
        Make = 0x10F,
        Model = 0x110,
        StripOffsets = 0x111,
        Orientation = 0x112,
        SamplesPerPixel = 0x115,
        XResolution = 0x11A,
        YResolution = 0x11B,
        PlanarConfiguration = 0x11C,
        ResolutionUnit = 0x128,
        Software = 0x131,
        DateTime = 0x132,
        /// <summary>
        /// In IFD1 these two tags give the offset and byte length of the embedded JPEG thumbnail.
        /// </summary>
        JPEGInterchangeFormat = 0x201,
        JPEGInterchangeFormatLength = 0x202,
        YCbCrCoefficients = 0x211,
        YCbCrSubSampling = 0x212,
        YCbCrPositioning = 0x213,
        ReferenceBlackWhite = 0x214,
    }

    /// <summary>
    /// Tags that point to a child IFD.
    /// </summary>
    public enum IfdTag : ushort
    {
        ExifOffset = 0x8769,
        GPSInfo = 0x8825,
        InteroperabilityOffset = 0xA005,
    }

    /// <summary>
    /// The tags of a basic Exif block written for images that have none.
    /// </summary>
    public enum Basic : ushort
    {
        ImageDescription = 0x10E,
        Make = 0x10F,
        Model = 0x110,
        Orientation = 0x112,
        XResolution = 0x11A,
        YResolution = 0x11B,
        ResolutionUnit = 0x128,
        Software = 0x131,
        DateTime = 0x132,
        JPEGInterchangeFormat = 0x201,
        JPEGInterchangeFormatLength = 0x202,
        YCbCrPositioning = 0x213,
        ExifOffset = 0x8769,
        ExifVersion = 0x9000,
        ComponentsConfiguration = 0x9101,
        FlashpixVersion = 0xA000,
        ColorSpace = 0xA001,
        PixelXDimension = 0xA002,
        PixelYDimension = 0xA003,
        InteroperabilityOffset = 0xA005,
    }

    /// <summary>
    /// GPS and capture time tags.
    /// </summary>
    public enum Advanced : ushort
    {
        GPSVERSIONID = 0x0,
        GPSLATITUDEREF = 0x1,
        GPSLATITUDE = 0x2,
        GPSLONGITUDEREF = 0x3,
        GPSLONGITUDE = 0x4,
        GPSALTITUDEREF = 0x5,
        GPSALTITUDE = 0x6,
        GPSIMGDIRECTIONREF = 0x10,
        GPSIMGDIRECTION = 0x11,
        DateTimeOriginal = 0x9003,
        DateTimeDigitized = 0x9004,
    }
}
