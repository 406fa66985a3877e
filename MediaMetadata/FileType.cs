using System.ComponentModel;

namespace MediaMetadata
{
    /// <summary>
    /// File types that this library can identify and read meta data from. 
    /// Appended are the 3g and 3g2 variants mapping back to the ISO 
    /// Base Media File Format standard.
    /// </summary>
    public enum FileType
    {
        /// <summary>undetermined file type</summary>
        NONE,

        /// <summary>Mpeg4 movies - Lumia Camera default format</summary>
        [Description("Mpeg4 movies: Lumia Camera")]
        MP42,

        /// <summary>Mpeg4 movies - Apple/iPhone/iPad default format</summary>
        [Description("Mpeg4 movies: iPhone or iPad")]
        QT,

        /// <summary>Mpeg4 movies - Android HTC default format</summary>
        [Description("Mpeg4 movies: Andriod phone HTC")]
        ISOM,

        /// <summary>Mpeg movies with Dolby sound</summary>
        [Description("Mpeg4 movies: with Dolby sound")]
        DBY1,

        /// <summary>
        /// Declaration order sets the values, so new members must be appended to keep stored values
        /// stable.
        /// </summary>
        M4A, // audio variant

        /// <summary>Jpeg files - has variety 'headers' EXIF, JFIF JPEG  </summary>
        [Description("Jpeg images")]
        EXIF,

        /// <summary>Jpeg file format header variant</summary>
        JFIF,

        /// <summary>Jpeg file format header variant</summary>
        JPEG,

        /// <summary>Http headers used by some phones and digicams</summary>
        HTTP,

        ADOBE,

        /// <summary>Portable Network Graphics file format</summary>
        [Description("Portable Network Graphics")]
        PNG,

        /// <summary>
        /// Leading underscores are needed because identifiers cannot start with a digit.
        /// </summary>
        [Description("3rd Generation Phone video variants")]
        _3G2A,
        _3GP4,
        _3GP5, // Basic 3gpp 
        _3GS6, // Basic 3gpp2 
        _3GR6
    }
}
