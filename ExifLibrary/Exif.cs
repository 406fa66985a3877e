using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExifLibrary
{
    internal partial class Exif
    {
        // TIFF header offsets
        private const int OFFS_TIFF_BYTE_ORDER   = 0;
        /// <summary>
        /// Byte offsets inside the 8-byte TIFF header: the byte-order mark sits at 0, the constant
        /// 42 at 2 and the IFD0 offset at 4. Encode adds each one to the header's start.
        /// </summary>
        private const int OFFS_TIFF_42           = 2;
        private const int OFFS_TIFF_OFFSET_OF_IFD = 4;

        /// <summary>
        /// Both bytes of each mark are equal, so the mark comes out the same whichever byte order
        /// WriteShort uses.
        /// </summary>
        private const UInt16 TIFF_LITTLE_ENDIAN = 0x4949;
        private const UInt16 TIFF_BIG_ENDIAN = 0x4d4d;
        private const UInt16 TIFF_42 = 0x002a;
        /// <summary>
        /// Encode always puts IFD0 directly after the 8-byte header, so its offset, counted from
        /// the header start, is this fixed value.
        /// </summary>
        private const UInt32 TIFF_OFFSET_OF_IFD = 0x00000008U;

        private const UInt32 RATIONAL_DATA_LENGTH_IN_BYTES = 8;
        /// <summary>
        /// Latitude and longitude are three rationals, which makes six 32-bit numbers: the
        /// numerators of degrees, minutes and seconds, each followed by its denominator.
        /// </summary>
        private const Int32 GPS_DATA_LENGTH_IN_LONGS = 6;
        private const byte PADDING_BYTE = 0x00;
        private const UInt32 TIFF_HEADER_LENGTH = 8;
        private const UInt32 JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE = 0x4;
        /// <summary>
        /// A value whose total size is at most this many bytes sits inside the field's 4-byte value
        /// slot. A larger one is stored elsewhere, and the slot holds its offset from the TIFF
        /// header.
        /// </summary>
        private const UInt32 TAG_MAX_INTERNAL_DATA_LENGTH = 4;
        private const UInt32 NEXT_IFD_OFFSET_SIZE = 4;
        /// <summary>
        /// Each IFD entry is 12 bytes: tag at 0, type at 2, count at 4 and the value or offset at
        /// 8, as the constants below give.
        /// </summary>
        private const UInt32 IFD_FIELD_SIZE = 12;
        private const UInt32 IFD_FIELD_COUNT_SIZE = 2;
        private const UInt32 IFD_TAG_OFFSET = 0;
        private const UInt32 IFD_TYPE_OFFSET = 2;
        private const UInt32 IFD_COUNT_OFFSET = 4;
        private const UInt32 IFD_VALUEOFFSET_OFFSET = 8;

        // Offset of the TIFF structure behind the Exif identifier
        private const UInt32 TIFF_OFFSET = 6;
        /// <summary>
        /// Only used together with JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE, when Encode derives
        /// the thumbnail offset written into IFD1.
        /// </summary>
        private const UInt32 OFFSET_OF_IFD = 4;

        /// <summary>
        /// The identifier has six characters, so its length equals TIFF_OFFSET; Decode and Encode
        /// use either one to step past it to the TIFF header.
        /// </summary>
        private const string ExifIdentifier = "Exif\x0\x0";

        private const double minutesInDegree = 60d;
        private const double secondsInDegree = 3600d;
        /// <summary>
        /// Seconds are stored as a rational over this denominator, which keeps four decimal places
        /// of a second.
        /// </summary>
        private const int secondsDenominator = 10000;
        private const int denominatorOne = 1;

        /// <summary>
        /// Chooses which of the three date-time tags SetExifDateTimeTag writes; DateTimeAll is the
        /// OR of the other three.
        /// </summary>
        [Flags]
        public enum ExifDateTimeFlags
        {
            DateTimeOriginal = 0x01,
            DateTimeDigitized = 0x02,
            DateTimeTiff = 0x04,
            DateTimeAll = 0x07
        };


        /// <summary>
        /// One row of ExifTypeInfo: a field type number and the byte size of one value of that
        /// type.
        /// </summary>
        private class ExifTypeInfoStruct
        {
            public Int32 Id;
            public Int32 Size;
            public string Name;
        }

        /// <summary>
        /// Indexed directly by type number, so each row's Id equals its position. Rows with Size 0
        /// mark type numbers this code does not handle, and DecodeIFD drops fields of those types.
        /// </summary>
        private static ExifTypeInfoStruct[] ExifTypeInfo =
        {
            new ExifTypeInfoStruct { Id =  0, Size = 0, Name = null },
            new ExifTypeInfoStruct { Id =  1, Size = 1, Name = "BYTE" },
            new ExifTypeInfoStruct { Id =  2, Size = 1, Name = "ASCII" },
            new ExifTypeInfoStruct { Id =  3, Size = 2, Name = "SHORT" },
            new ExifTypeInfoStruct { Id =  4, Size = 4, Name = "LONG" },
            new ExifTypeInfoStruct { Id =  5, Size = 8, Name = "RATIONAL" },
            new ExifTypeInfoStruct { Id =  6, Size = 0, Name = null },
            new ExifTypeInfoStruct { Id =  7, Size = 1, Name = "UNDEFINED" },
            new ExifTypeInfoStruct { Id =  8, Size = 0, Name = null },
            new ExifTypeInfoStruct { Id =  9, Size = 4, Name = "SLONG" },
            new ExifTypeInfoStruct { Id = 10, Size = 8, Name = "SRATIONAL" }
        };

        /// <summary>
        /// Gives the field type that new placeholder fields get for a tag; any tag not listed falls
        /// to the default and yields ExifType.Unknown.
        /// </summary>
        public static ExifType GetExifType(ExifTag tag)
        {
            ExifType type = ExifType.Undefined;
            switch (tag)
            {
                // C# rejects duplicate case labels, so the GPS, TIFF and Exif tag values mixed in
                // this one switch are all distinct.
                case (ExifTag)GpsTag.GPSVersionID:
                    type = ExifType.Byte;
                    break;

                case (ExifTag)GpsTag.GPSLatitudeRef:
                    type = ExifType.Ascii;
                    break;

                case (ExifTag)GpsTag.GPSLatitude:
                    type = ExifType.Rational;
                    break;

                case (ExifTag)GpsTag.GPSLongitudeRef:
                    type = ExifType.Ascii;
                    break;

                case (ExifTag)GpsTag.GPSLongitude:
                    type = ExifType.Rational;
                    break;

                case (ExifTag)GpsTag.GPSAltitudeRef:
                    type = ExifType.Byte;
                    break;

                case (ExifTag)GpsTag.GPSAltitude:
                    type = ExifType.Rational;
                    break;

                case (ExifTag)TiffTag.ImageWidth:
                    type = ExifType.Long;
                    break;

                case (ExifTag)TiffTag.ImageLength:
                    type = ExifType.Long;
                    break;

                case (ExifTag)TiffTag.BitsPerSample:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.Compression:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.ImageDescription:
                    type = ExifType.Ascii;
                    break;

                case (ExifTag)TiffTag.Make:
                    type = ExifType.Ascii;
                    break;

                case (ExifTag)TiffTag.Model:
                    type = ExifType.Ascii;
                    break;

                case (ExifTag)TiffTag.StripOffsets:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.Orientation:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.SamplesPerPixel:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.XResolution:
                    type = ExifType.Rational;
                    break;

                case (ExifTag)TiffTag.YResolution:
                    type = ExifType.Rational;
                    break;

                case (ExifTag)TiffTag.PlanarConfiguration:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.ResolutionUnit:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.Software:
                    type = ExifType.Ascii;
                    break;

                case (ExifTag)TiffTag.DateTime:
                    type = ExifType.Ascii;
                    break;

                case (ExifTag)TiffTag.JPEGInterchangeFormat:
                    type = ExifType.Byte;
                    break;

                case (ExifTag)TiffTag.JPEGInterchangeFormatLength:
                    type = ExifType.Byte;
                    break;

                case (ExifTag)TiffTag.YCbCrCoefficients:
                    type = ExifType.Byte;
                    break;

                case (ExifTag)TiffTag.YCbCrSubSampling:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.YCbCrPositioning:
                    type = ExifType.Short;
                    break;

                case (ExifTag)TiffTag.ReferenceBlackWhite:
                    type = ExifType.Byte;
                    break;

                case ExifTag.Copyright:
                    type = ExifType.Ascii;
                    break;

                case ExifTag.ExposureTime:
                    type = ExifType.Rational;
                    break;

                case ExifTag.FNumber:
                    type = ExifType.Rational;
                    break;

                case ExifTag.ExposureProgram:
                    type = ExifType.Short;
                    break;

                case ExifTag.ISOSpeedRatings:
                    type = ExifType.Short;
                    break;

                case ExifTag.ExifVersion:
                    type = ExifType.Undefined;
                    break;

                case ExifTag.DateTimeOriginal:
                    type = ExifType.Ascii;
                    break;

                case ExifTag.DateTimeDigitized:
                    type = ExifType.Ascii;
                    break;

                case ExifTag.ShutterSpeedValue:
                    type = ExifType.Rational;
                    break;

                case ExifTag.ApertureValue:
                    type = ExifType.Rational;
                    break;

                case ExifTag.BrightnessValue:
                    type = ExifType.SRational;
                    break;

                case ExifTag.ExposureBiasValue:
                    type = ExifType.SRational;
                    break;

                case ExifTag.MaxApertureValue:
                    type = ExifType.Unknown;
                    break;

                case ExifTag.SubjectDistance:
                    type = ExifType.SRational;
                    break;

                case ExifTag.MeteringMode:
                    type = ExifType.Short;
                    break;

                case ExifTag.LightSource:
                    type = ExifType.Short;
                    break;

                case ExifTag.Flash:
                    type = ExifType.Short;
                    break;

                case ExifTag.MakerNote:
                    type = ExifType.Undefined;
                    break;

                case ExifTag.UserComment:
                    type = ExifType.Undefined;
                    break;

                case ExifTag.XPComment:
                    type = ExifType.Byte;
                    break;

                case ExifTag.FlashPixVersion:
                    type = ExifType.Undefined;
                    break;

                case ExifTag.ColorSpaceInformation:
                    type = ExifType.Short;
                    break;

                case ExifTag.PixelXDimension:
                    type = ExifType.Short;
                    break;

                case ExifTag.PixelYDimension:
                    type = ExifType.Short;
                    break;

                case ExifTag.RelatedSoundFile:
                    type = ExifType.Ascii;
                    break;

                case ExifTag.FocalPlaneXResolution:
                    type = ExifType.Byte;
                    break;

                case ExifTag.FocalPlaneYResolution:
                    type = ExifType.Byte;
                    break;

                case ExifTag.FocalPlaneResolutionUnit:
                    type = ExifType.Short;
                    break;

                case ExifTag.SensingMethod:
                    type = ExifType.Short;
                    break;

                case ExifTag.ExposureMode:
                    type = ExifType.Short;
                    break;

                case ExifTag.WhiteBalance:
                    type = ExifType.Short;
                    break;

                case ExifTag.SceneCaptureType:
                    type = ExifType.Short;
                    break;

                case ExifTag.DigitalZoomRatio:
                    type = ExifType.Rational;
                    break;

                case ExifTag.Padding:
                    type = ExifType.Undefined;
                    break;

                case ExifTag.OffsetSchema:
                    type = ExifType.SLong;
                    break;

                case ExifTag.FocalLengthIn35mmFilm:
                    type = ExifType.Unknown;
                    break;

                default:
                    type = ExifType.Unknown;
                    break;
            }
            return type;
        }
        /// <summary>
        /// Builds a zero-filled placeholder for a tag that is absent. The type comes from
        /// GetExifType, and both the count and the data length equal the byte size of one value of
        /// that type from ExifTypeInfo. The field is returned only and is not added to any IFD.
        /// </summary>
        public IfdField CreateEmptyIfdField(UInt16 tag)
        {
            ExifType type = GetExifType((ExifTag)tag);
            int size = ExifTypeInfo[(int)type].Size;
            byte[] data = new byte[size];

            return new IfdField(tag, (UInt16)type, (UInt32)size, 0, data);
        }

        /// <summary>
        /// Also keeps the byte order found by Decode, which Encode reuses when writing back.
        /// </summary>
        private ExifBinaryData mExifBinaryData;     // Used only for Decode and Encode
        /// <summary>
        /// The IFD tree that every getter and setter reads and changes, and that Encode serializes.
        /// </summary>
        private ExifDataContainer mExifData;

        /// <summary>
        /// Builds a minimal Exif block in memory; there are no source bytes, so the binary helper
        /// starts with a null buffer that Encode replaces.
        /// </summary>
        public Exif(String cameraMaker, UInt16 width, UInt16 height, UInt32 dpi)
        {
            mExifData = new ExifDataContainer();
            mExifBinaryData = new ExifBinaryData(null);
            // The container's ByteOrder stays 0 here. The read and write helpers treat any value
            // other than 1 as big-endian, so a block built this way is written big-endian.
            CreateBasicExif(cameraMaker, width, height, dpi);
        }

        /// <summary>
        /// Takes a whole JPEG buffer and the position and length of the APP1 marker, then decodes
        /// the payload right away; a malformed payload throws out of this constructor.
        /// </summary>
        public Exif(byte[] data, int markerOffset, int markerLength)
        {
            // The first 4 bytes (marker and length) are skipped. For example, markerLength 100
            // copies 96 bytes starting at markerOffset + 4, and that copy must begin with the Exif
            // identifier.
            int APP1SegmentLength = markerLength - (int)JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE;
            byte[] exifData = new byte[APP1SegmentLength];
            System.Buffer.BlockCopy(data, markerOffset + (int)JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE, exifData, 0, APP1SegmentLength);
            mExifBinaryData = new ExifBinaryData(exifData);
            mExifData = mExifBinaryData.Decode();
        }

        /// <summary>
        /// Serializes the current tree, including all edits, into a new byte array that starts with
        /// the Exif identifier.
        /// </summary>
        public byte[] GetExifByteArray()
        {
            return mExifBinaryData.Encode(mExifData);
        }

        /// <summary>
        /// Sums three rationals given as numerator/denominator pairs. For example,
        /// {10,1,30,1,281250,10000} gives 10 + 30/60 + 28.125/3600 = 10.5078125. A zero denominator
        /// yields infinity or NaN rather than an exception.
        /// </summary>
        private double ConvertGPSValueToDouble(UInt32[] data)
        {
            double degrees =     ((double)data[0] / (double)data[1]);
            double minutes = (((double)data[2] / (double)data[3]) / minutesInDegree);
            double seconds = (((double)data[4] / (double)data[5]) / secondsInDegree);

            return degrees + minutes + seconds;
        }

        /// <summary>
        /// Splits a decimal degree value into the six-number form read by ConvertGPSValueToDouble.
        /// For example, 10.5078125 gives remainder 0.5078125 and minutes floor(30.46875) = 30.
        /// Seconds come from 36,000,000 × (0.5078125 − 0.5) = 281250, so the result is
        /// {10,1,30,1,281250,10000}.
        /// </summary>
        private UInt32[] ConvertToDegreesMinutesSeconds(double value)
        {
            // The sign is dropped here; SetGPSLocation records it in the N/S and E/W reference
            // tags instead.
            value = Math.Abs(value);
            UInt32 degrees = (UInt32)Math.Floor(value);
            double remainder = value - degrees;
            UInt32 minutesInDegree = (UInt32)Math.Floor(remainder * Exif.minutesInDegree);
            // The locals shadow the class constants, so the Exif. prefix is needed to reach the
            // constants. Floor truncates any part smaller than 1/10000 of a second.
            UInt32 secondsInDegree = (UInt32)Math.Floor(Exif.secondsInDegree * secondsDenominator * (remainder - ((double)minutesInDegree / Exif.minutesInDegree)));
            UInt32[] dms = { 0, 1, 0, 1, 0, secondsDenominator };
            dms[0] = degrees;
            dms[2] = minutesInDegree;
            dms[4] = secondsInDegree;
            return dms;
        }

        /// <summary>
        /// Set GPS Latitude and longitude
        /// </summary>
        /// <param name="latitude">Latitude in degrees</param>
        /// <param name="longitude">Longitude in degrees</param>
        /// <param name="altitude">Altitude in metres, set to double.NaN to ignore</param>
        /// <param name="setDirection">set to true to set direction</param>
        /// <param name="imgDirectionAngle">Image direction clockwise in degrees (between 0 and 360)</param>
        /// <returns></returns>
        public Boolean SetGPSLocation(double latitude, double longitude, double altitude, Boolean setDirection = false, double imgDirectionAngle = 0.0d)
        {
            // Any exception yields false. The tree is only changed at the end, so a failure while
            // building fields leaves the GPS data as it was.
            try
            {
                UInt32[] latitudeData = ConvertToDegreesMinutesSeconds(latitude);
                UInt32[] longitudeData = ConvertToDegreesMinutesSeconds(longitude);

                byte[] latitudeByteArray = new byte[GPS_DATA_LENGTH_IN_LONGS * 4];
                byte[] longitudeByteArray = new byte[GPS_DATA_LENGTH_IN_LONGS * 4];
                byte[] altitudeByteArray = new byte[RATIONAL_DATA_LENGTH_IN_BYTES];

                for (int i = 0; i < GPS_DATA_LENGTH_IN_LONGS; i++)
                {
                    // Values are written in the container's byte order because GetTagValue reads
                    // rationals back with that same order.
                    ExifBinaryData.WriteLong(latitudeByteArray, (uint)(i * sizeof(UInt32)), latitudeData[i], mExifData.ByteOrder);
                    ExifBinaryData.WriteLong(longitudeByteArray, (uint)(i * sizeof(UInt32)), longitudeData[i], mExifData.ByteOrder);

                    if (!Double.IsNaN(altitude)) // if altitude is available, add it
                    {
                        // Altitude becomes a rational over 100 with the sign dropped. For example,
                        // −12.345 m gives 1234/100, since the cast truncates. The sign goes into
                        // the altitude reference tag.
                        ExifBinaryData.WriteLong(altitudeByteArray, (UInt32)0, (UInt32)Math.Abs((100 * altitude)), mExifData.ByteOrder);
                        ExifBinaryData.WriteLong(altitudeByteArray, sizeof(UInt32), 100, mExifData.ByteOrder);
                    }
                }

                // Latitude
                uint latitudeReference = (latitude >= 0) ? (byte)'N' : (byte)'S';
                // Inline ASCII is packed with the first character in the top byte. With count 2,
                // the next byte is zero and ends the string.
                latitudeReference <<= 24;

                // Longitude
                uint longitudeReference = (longitude >= 0) ? (byte)'E' : (byte)'W';
                longitudeReference <<= 24;

                // Altitude
                uint altitudeReference = 0;
                // Byte value 1 in the top byte means below sea level; GetGPSLocation tests the
                // first unpacked byte against 1.
                if (!Double.IsNaN(altitude) && altitude < 0) { altitudeReference = 0x01000000; }

                List<IfdField> ifdList = new List<IfdField>();
                // The four version bytes are packed high byte first, the same way SetTagValue
                // packs short byte arrays.
                ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSVERSIONID, (UInt16)ExifType.Byte, 4, 0x02020000));
                ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSLATITUDEREF, (UInt16)ExifType.Ascii, 2, latitudeReference));
                // Three rationals take 24 bytes, more than the 4-byte slot, so they travel in
                // ValueData and EncodeIFD writes them out of line.
                ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSLATITUDE, (UInt16)ExifType.Rational, 3, 0, latitudeByteArray));
                ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSLONGITUDEREF, (UInt16)ExifType.Ascii, 2, longitudeReference));
                ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSLONGITUDE, (UInt16)ExifType.Rational, 3, 0, longitudeByteArray));
                if (!Double.IsNaN(altitude))
                {
                    ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSALTITUDEREF, (UInt16)ExifType.Byte, 1, altitudeReference));
                    ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSALTITUDE, (UInt16)ExifType.Rational, 1, 0, altitudeByteArray));
                }

                // ImgDirection
                if (setDirection)
                {
                    UInt32 imgDirectionRef = 0x4D000000;//M

                    byte[] imgDirectionArray = new byte[RATIONAL_DATA_LENGTH_IN_BYTES];
                    // Adding 0.5 before the cast rounds to the nearest degree, so 359.6 gives 360.
                    // The value is not reduced into the 0–360 range.
                    UInt32 imgDirectionInt = (UInt32)(imgDirectionAngle + 0.5);// round to the nearest integer
                    UInt32 imgDirectionDem = 1;

                    ExifBinaryData.WriteLong(imgDirectionArray, 0, imgDirectionInt, mExifData.ByteOrder);
                    ExifBinaryData.WriteLong(imgDirectionArray, sizeof(UInt32), imgDirectionDem, mExifData.ByteOrder);

                    ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSIMGDIRECTIONREF, (UInt16)ExifType.Ascii, 2, imgDirectionRef));
                    ifdList.Add(new Exif.IfdField((UInt16)Advanced.GPSIMGDIRECTION, (UInt16)ExifType.Rational, 1, 0, imgDirectionArray));
                }

                // If the loop ends without a break, index equals the field count, and a new
                // GPSInfo field is appended at the end.
                int index     = 0;
                bool gpsIfdIsPresent = false;
                for (index = 0; index < mExifData.IFD[0].Count(); index++)
                {
                    int   tag   = mExifData.IFD[0][index].Tag;

                    // IFD0 is kept sorted by tag. A smaller tag means keep scanning; a larger one
                    // means GPSInfo is absent and index is where it belongs.
                    if (tag < (ushort)ExifTag.GPSInfo)
                        continue;
                    if (tag > (ushort)ExifTag.GPSInfo)
                        break;

                    gpsIfdIsPresent = true;
                    break;
                }

                if (gpsIfdIsPresent == true)
                {
                    // The whole GPS sub-IFD is replaced, so any GPS tags not built above are lost.
                    // The pointer's offset is computed again by EncodeIFD.
                    mExifData.IFD[0][index].ChildFields = ifdList;
                }
                else
                {
                    // Setting ChildFields is what makes the field an IFD pointer for EncodeIFD and
                    // EncodedSize.
                    IfdField gpsInfo = new IfdField((ushort)ExifTag.GPSInfo, (UInt16)ExifType.Long, 1, 0);
                    gpsInfo.ChildFields = ifdList;
                    mExifData.IFD[0].Insert(index, gpsInfo);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when latitude, longitude and both reference tags are present. On every
        /// other path, including a thrown exception, the outputs are zero and the result is false.
        /// </summary>
        public Boolean GetGPSLocation(out double latitude, out double longitude, out double altitude)
        {
            Boolean gpspresent = false;
            try
            {
                var gpsInfo     = mExifData.GetIFD(0, (ushort)ExifTag.GPSInfo);

                if (gpsInfo != null)
                {
                    // Rationals come back as UInt32 arrays holding numerator/denominator pairs.
                    UInt32[] latitudeDMS    = (UInt32[])mExifData.GetTagValue(gpsInfo, (UInt16)Advanced.GPSLATITUDE);
                    UInt32[] longitudeDMS   = (UInt32[])mExifData.GetTagValue(gpsInfo, (UInt16)Advanced.GPSLONGITUDE);
                    UInt32[] alti           = (UInt32[])mExifData.GetTagValue(gpsInfo, (UInt16)Advanced.GPSALTITUDE);

                    byte[] latitudeRef      = (byte[]  )mExifData.GetTagValue(gpsInfo, (UInt16)Advanced.GPSLATITUDEREF);
                    byte[]  longitudeRef    = (byte[]  )mExifData.GetTagValue(gpsInfo, (UInt16)Advanced.GPSLONGITUDEREF);
                    byte[]  altRef          = (byte[]  )mExifData.GetTagValue(gpsInfo, (UInt16)Advanced.GPSALTITUDEREF);

                    if (latitudeDMS != null && latitudeRef != null && longitudeDMS != null && longitudeRef != null)
                    {
                        // The FormatException is caught below, so a malformed location gives zeros
                        // and false instead of escaping.
                        if (latitudeDMS.Count() != GPS_DATA_LENGTH_IN_LONGS || longitudeDMS.Count() != GPS_DATA_LENGTH_IN_LONGS)
                        {
                            throw new FormatException("GPS data format not recognized");
                        }

                        // The first byte of the reference tag decides the sign: 'S' or 'W' makes
                        // the value negative, and any other letter leaves it positive.
                        latitude = ConvertGPSValueToDouble(latitudeDMS)  * ((latitudeRef[0] == 'S') ? -1 : 1);
                        longitude = ConvertGPSValueToDouble(longitudeDMS) * ((longitudeRef[0] == 'W') ? -1 : 1);

                        if (alti != null)
                        {
                            // An altitude reference byte of 1 negates the value. For example,
                            // 1234/100 with reference 1 gives −12.34.
                            altitude = ((altRef != null && altRef[0] == 1) ? -1 : 1) * ((double)alti[0] / (double)alti[1]);

                            // A zero denominator gives infinity (or NaN when the numerator is also
                            // zero), and infinity is turned into NaN too.
                            if (double.IsInfinity(altitude))
                            {
                                altitude = double.NaN;
                            }
                        }
                        else
                        {
                            // A location without an altitude tag reports altitude 0 and still
                            // returns true.
                            altitude = 0;
                        }
                        gpspresent = true;
                    }
                    else
                    {
                        latitude        = 0;
                        longitude       = 0;
                        altitude        = 0;
                        gpspresent      = false;
                    }
                }
                else
                {
                    latitude        = 0;
                    longitude       = 0;
                    altitude        = 0;
                }
            }
            catch
            {
                latitude        = 0;
                longitude       = 0;
                altitude        = 0;
            }
            return gpspresent;
        }

        /// <summary>
        /// Looks up a tag in the IFD where its number says it lives. The result is a live field
        /// from the tree, or a detached zero placeholder when the tag is absent, or null if an
        /// exception occurs.
        /// </summary>
        public IfdField GetIFDField(ExifTag tag)
        {
            try
            {
                IfdField ifd        = null;
                var exifInfo = mExifData.GetIFD(0, (UInt16)ExifTag.ExifOffset);

                // Without an Exif sub-IFD, every tag, TIFF tags included, gets a placeholder.
                if (exifInfo == null)
                {
                    return CreateEmptyIfdField((UInt16)tag);
                }

                // Tags whose high byte is 0x9c are looked up in IFD0 only, where SetIFDValueData
                // writes them.
                if (((UInt16)tag >> 8) == 0x9c)
                {
                    // Microsoft
                    ifd = mExifData.IFD[0].Find(x => x.Tag == (UInt16)tag);
                }
                else if ((UInt16)tag > (UInt16)ExifTag.Copyright)
                {
                    ifd = exifInfo.Find(x => x.Tag == (UInt16)tag);
                }
                else if ((UInt16)tag >= 0x0100)
                {
                    // TIFF
                    ifd = mExifData.IFD[0].Find(x => x.Tag == (UInt16)tag);
                    // A TIFF-range tag missing from IFD0 is also looked for in the Exif sub-IFD.
                    if (ifd == null)
                    {
                        ifd = exifInfo.Find(x => x.Tag == (UInt16)tag);
                    }
                }
                else
                {
                    // GPS
                    var gpsInfo = mExifData.GetIFD(0, (UInt16)ExifTag.GPSInfo);
                    if (gpsInfo != null)
                    {
                        ifd = gpsInfo.Find(x => x.Tag == (UInt16)tag);
                    }
                }

                // A missing GPS sub-IFD falls through to here as well.
                if (ifd == null)
                {
                    ifd = CreateEmptyIfdField((UInt16)tag);
                }

                return ifd;
            }
            catch (Exception e)
                {
                // Any exception gives null instead of a placeholder, so callers must handle both
                // results.
                return null;
            }
        }

        /// <summary>
        /// Stores a value under the same routing GetIFDField uses. It returns false when the Exif
        /// sub-IFD is missing, or when a GPS tag is set but no GPS sub-IFD exists. Exceptions from
        /// SetTagValue and from the string cast are not caught.
        /// </summary>
        public Boolean SetIFDValueData(ExifTag exifTag, object data)
        {
            var exifInfo = mExifData.GetIFD(0, (UInt16)ExifTag.ExifOffset);
            if (exifInfo == null)
            {
                return false;
            }

            if (((UInt16)exifTag >> 8) == 0x9c)
            {
                // Microsoft

                IfdField ifd    = exifInfo.Find(x => x.Tag == (UInt16)exifTag);

                if (ifd == null)
                {
                    ifd = mExifData.IFD[0].Find(x => x.Tag == (UInt16)exifTag);
                    if (ifd == null)
                    {
                        ifd = CreateEmptyIfdField((UInt16)exifTag);
                    }
                }

                // Written to IFD0, where it is read, also when the tag was found in the Exif IFD.
                byte[] unicodeData  = Encoding.Unicode.GetBytes((string)data);
                // Data must be a string, or the cast throws. It is stored as UTF-16 little-endian
                // bytes of type Byte, so "Hi" becomes 4 bytes and is packed inline.
                mExifData.SetTagValue(mExifData.IFD[0], (UInt16)exifTag, unicodeData, ExifType.Byte);
            }
            else
                if ((UInt16)exifTag > (UInt16)ExifTag.Copyright)
                {
                // With ExifType.Unknown, SetTagValue chooses the field type from the runtime type
                // of data.
                mExifData.SetTagValue(exifInfo, (UInt16)exifTag, data, ExifType.Unknown);
            }
            else if ((UInt16)exifTag >= 0x0100)
            {
                // TIFF
                mExifData.SetTagValue(mExifData.IFD[0], (UInt16)exifTag, data, ExifType.Unknown);
            }
            else
            {
                // GPS
                var gpsInfo = mExifData.GetIFD(0, (UInt16)ExifTag.GPSInfo);
                if (gpsInfo == null)
                {
                    return false;
                }
                mExifData.SetTagValue(gpsInfo, (UInt16)exifTag, data, ExifType.Unknown);
            }

            return true;
        }

        /// <summary>
        /// Replaces any existing tree with an IFD0 and an Exif sub-IFD holding the few tags listed.
        /// SetTagValue keeps each list sorted by tag.
        /// </summary>
        private void CreateBasicExif(String cameraMaker, UInt16 width, UInt16 height, UInt32 dpi = 72)
        {
            byte[] dataMaker            = Encoding.UTF8.GetBytes(cameraMaker + '\x0');
            Tuple<UInt32, UInt32> valueDPI = new Tuple<UInt32, UInt32>(dpi, 1);

            // Write EXIF SubIFD
            IfdField exifOffset     = new IfdField((UInt16)ExifTag.ExifOffset, (UInt16)ExifType.Long, 1, 0x0);
            // ChildFields must exist before the calls below, because SetTagValue ignores a null
            // list.
            exifOffset.ChildFields  = new List<IfdField>();

            mExifData.SetTagValue(exifOffset.ChildFields, (UInt16)Basic.ExifVersion             , new byte[] { 0x30, 0x32, 0x32, 0x30 }                 , ExifType.Undefined);
            mExifData.SetTagValue(exifOffset.ChildFields, (UInt16)Basic.ComponentsConfiguration , new byte[4]                                           , ExifType.Undefined);
            mExifData.SetTagValue(exifOffset.ChildFields, (UInt16)Basic.FlashpixVersion         , new byte[] { 0x30, 0x31, 0x30, 0x30 }                 , ExifType.Undefined);
            mExifData.SetTagValue(exifOffset.ChildFields, (UInt16)Basic.ColorSpace              , (UInt16)1                                             , ExifType.Short);
            mExifData.SetTagValue(exifOffset.ChildFields, (UInt16)Basic.PixelXDimension         , width                                                 , ExifType.Short);
            mExifData.SetTagValue(exifOffset.ChildFields, (UInt16)Basic.PixelYDimension         , height                                                , ExifType.Short);

            // Construct minimal IFD for thumbnail
            mExifData.IFD = new List<List<IfdField>>();
            // Any earlier IFD list, and with it any thumbnail IFD, is discarded.
            mExifData.IFD.Add(new List<IfdField>());

            // The maker name gets a trailing NUL that is counted. For example, "Cam" becomes 4
            // bytes and fits inline.
            mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.Make                          , dataMaker                                             , ExifType.Ascii);
            mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.XResolution                   , valueDPI                                              , ExifType.Rational);
            mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.YResolution                   , valueDPI                                              , ExifType.Rational);
            mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.ResolutionUnit                , (UInt16)2                                             , ExifType.Short);
            mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.YCbCrPositioning              , (UInt16)1                                             , ExifType.Short);
            // The pointer is appended after the other IFD0 tags rather than placed by SetTagValue.
            mExifData.IFD[0].Add(exifOffset);
        }

        /// <summary>
        /// Returns 0 when the tag is missing (null cannot be unboxed) or when it is stored as
        /// anything but a single Short, since unboxing needs the exact UInt16 type.
        /// </summary>
        public UInt16 GetOrientationTag()
        {
            try
            {
                return (UInt16)(mExifData.GetTagValue(mExifData.IFD[0], (UInt16)Basic.Orientation));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Stored as a single Short because the value is a UInt16. Failures are swallowed.
        /// </summary>
        public void SetExifOrientation(UInt16 exifOrientation)
        {
            try
            {
                mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.Orientation, exifOrientation, ExifType.Unknown);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// A byte array with Unknown type is stored as Ascii. The caller supplies any NUL
        /// terminator, and GetExifSoftwareTag strips a final byte.
        /// </summary>
        public void SetExifSoftwareTag(byte[] text)
        {
            try
            {
                mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.Software, text, ExifType.Unknown);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Writes the same bytes to each tag chosen by the flags. Nothing is written, not even the
        /// IFD0 DateTime tag, unless IFD0 has an Exif sub-IFD pointer.
        /// </summary>
        public void SetExifDateTimeTag(byte[] dateTime, ExifDateTimeFlags exifDateTimeFlags = ExifDateTimeFlags.DateTimeAll)
        {
            try
            {
                for (int i = 0; i < mExifData.IFD[0].Count(); i++)
                {
                    if (mExifData.IFD[0][i].Tag == (UInt16)ExifTag.ExifOffset)
                    {
                        if ((exifDateTimeFlags & ExifDateTimeFlags.DateTimeOriginal) != 0)
                        {
                            mExifData.SetTagValue(mExifData.IFD[0][i].ChildFields, (UInt16)Advanced.DateTimeOriginal, dateTime, ExifType.Unknown);
                        }

                        if ((exifDateTimeFlags & ExifDateTimeFlags.DateTimeDigitized) != 0)
                        {
                            mExifData.SetTagValue(mExifData.IFD[0][i].ChildFields, (UInt16)Advanced.DateTimeDigitized, dateTime, ExifType.Unknown);
                        }

                        if ((exifDateTimeFlags & ExifDateTimeFlags.DateTimeTiff) != 0)
                        {
                            mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.DateTime, dateTime, ExifType.Unknown);
                        }
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both tags go to IFD0 as Ascii. If the first call throws, the model is not written.
        /// </summary>
        public void SetExifMakeAndModelTags(byte[] make, byte[] model)
        {
            try
            {
                mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.Make , make, ExifType.Unknown);
                mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.Model, model, ExifType.Unknown);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the first Exif sub-IFD pointer in IFD0 is updated; without one, the call does
        /// nothing.
        /// </summary>
        public void SetExifWidthAndHeight(int width, int height)
        {
            try
            {
                for (int i = 0; i < mExifData.IFD[0].Count(); i++)
                {
                    if (mExifData.IFD[0][i].Tag == (UInt16)ExifTag.ExifOffset)
                    {
                        // The casts keep only the low 16 bits of each int, which SetTagValue then
                        // stores as Short.
                        mExifData.SetTagValue(mExifData.IFD[0][i].ChildFields, (UInt16)Basic.PixelXDimension, (UInt16)width, ExifType.Unknown);
                        mExifData.SetTagValue(mExifData.IFD[0][i].ChildFields, (UInt16)Basic.PixelYDimension, (UInt16)height, ExifType.Unknown);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
            }
            
        }

        /// <summary>
        /// Returns null when the tag is missing, empty or not a byte array, because each of those
        /// throws inside the try.
        /// </summary>
        public string GetExifSoftwareTag()
        { 
            string ret = null;
            try
            {
                byte[] data = (byte[])mExifData.GetTagValue(mExifData.IFD[0], ((UInt16)Basic.Software));
                // The last byte, taken to be the NUL terminator, is dropped before decoding as
                // UTF-8.
                ret = System.Text.Encoding.UTF8.GetString(data, 0, data.Count() - 1);
            }
            catch
            { 
            }

            return ret;
        }

        /// <summary>
        /// Stored in IFD0 as Ascii; failures are swallowed.
        /// </summary>
        public void SetExifImageDescriptionTag(byte[] text)
        { 
            try
            {
                mExifData.SetTagValue(mExifData.IFD[0], (UInt16)Basic.ImageDescription, text, ExifType.Unknown);
            }
            catch
            {
            }
        }

        public string GetExifImageDescriptionTag()
        {
            string ret = null;

            try
            {
                byte[] data = (byte[])mExifData.GetTagValue(mExifData.IFD[0], ((UInt16)Basic.ImageDescription));
                // Drops the final byte as a terminator, as GetExifSoftwareTag does; a missing tag
                // gives null.
                ret = System.Text.Encoding.UTF8.GetString(data, 0, data.Count() - 1);
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Removes IFD1 and the thumbnail bytes together, so Encode writes a single IFD with a zero
        /// next-IFD offset.
        /// </summary>
        public void DeleteThumbnail()
        {
            if (mExifData != null &&
                mExifData.IFD != null &&
                mExifData.IFD.Count > 1)
            {
                mExifData.IFD.RemoveAt(1);
                mExifData.ThumbnailJpeg = null;
            }
        }

        public override String ToString()
        {
            return mExifData.ToString();
        }

        /// <summary>
        /// Removes only the first match. Each IFD's top-level fields are searched, and for each
        /// field its children are checked too. Sub-IFDs nested deeper than one level are not
        /// searched.
        /// </summary>
        public Boolean DeleteTag(UInt16 tag)
        {
            foreach (var ifd in mExifData.IFD)
            {
                foreach (var f in ifd)
                {
                    if (tag == f.Tag)
                    {
                        // Returning right after Remove keeps the foreach from going on over a list
                        // that was changed, which would throw.
                        ifd.Remove(f);
                        return true;
                    }
                    if (f.ChildFields != null)
                    {
                        var itemToRemove = f.ChildFields.Find(x => x.Tag == tag);
                        if (itemToRemove != null)
                        {
                            f.ChildFields.Remove(itemToRemove);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public void PrintTree()
        {
            foreach (var ifd in mExifData.IFD)
            {
                foreach (var p in ifd)
                {
                }
            }
        }

        /// <summary>
        /// 1 for little-endian and 2 for big-endian input; 0 for a block built from scratch, which
        /// is written big-endian.
        /// </summary>
        public Int32 ByteOrder
        {
            get { return mExifData.ByteOrder; }
        }
    }
}
