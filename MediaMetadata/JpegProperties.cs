/*
 * Holds one image's Exif values as public fields, filled by JpegImage.GetMetadata, and turns them
 * into a readable listing with one line per field. ToString walks the fields by reflection, so a
 * new field is listed with no further change. Byte array fields are decoded by field name, while
 * Rational, number and string fields print through their own ToString. Each kept field becomes a
 * line "  | Name: value", and fields whose text is null, empty or whitespace are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExifLibrary;
using System.Reflection;

namespace MediaMetadata
{
    public class JpegProperties
    {
        public string Title;
        public FileType Filetype;
        public long Filesize;
        public ushort PixelXDimension;
        public ushort PixelYDimension;
        public string CameraMake;
        public string CameraModel;
        public ushort Orientation;
        public Rational XResolution;
        public Rational YResolution;
        public ushort ResolutionUnit;
        public string Software;
        public ushort YCbCrPositioning;
        public Rational ExposureTime;
        public Rational FNumber;
        public Rational ApertureValue;
        public Rational DigitalZoomRatio;
        public ushort ISOSpeedRatings;
        public ushort MeteringMode;
        public ushort LightSource;
        public ushort Flash;
        public string DateTimeOriginal;
        public string DateTimeDigitized;
        public ushort ExposureMode;
        public ushort WhiteBalance;
        public ushort ColorSpaceInformation;
        public ushort SceneCaptureType;
        public Rational ShutterSpeedValue;
        public Rational ExposureBiasValue;
        public byte[] ExifVersion;
        public byte[] FlashPixVersion;
        public byte[] XPComment;
        public byte[] MakerNote;
        public string UserComment;
        public byte[] Padding;
        public int OffsetSchema;

        public string GPSVersionID;
        public string GPSLatitudeRef;
        public Rational GPSLatitude;
        public string GPSLongitudeRef;
        public Rational GPSLongitude;
        public uint GPSAltitudeRef;
        public Rational GPSAltitude;

        public override string ToString()
        {
            FieldInfo[] myFieldInfo = this.GetType().GetFields();
            string result = "";
            string value;
            for (int i = 0; i < myFieldInfo.Length; i++)
            {
                value = "";

                // Byte arrays are matched by type name and then split by field name, since each
                // holds a different kind of raw data.
                if (myFieldInfo[i].FieldType.Name.Equals(typeof(Byte[]).Name))
                {
                    Byte[] byteTmp = (byte[])myFieldInfo[i].GetValue(this);
                    // A null array leaves the text empty, so the field is dropped from the
                    // listing.
                    if (byteTmp == null)
                    {
                        value = "";
                    }
                    else if (myFieldInfo[i].Name.Equals("XPComment"))
                    {
                        // XPComment holds UTF-16 text, so it is decoded that way; NUL characters
                        // become spaces and are trimmed off.
                        value = System.Text.Encoding.Unicode.GetString(byteTmp, 0, byteTmp.Length).Replace('\0', ' ').Trim();
                    }
                    else if (myFieldInfo[i].Name.Equals("MakerNote")
                        || myFieldInfo[i].Name.Equals("Padding"))
                    {
                        // MakerNote and Padding are summarised rather than shown whole: their
                        // length, for Padding also the count of zero bytes, then at most the first
                        // 18 bytes in hex. For Padding bytes 00 00 01 00 this gives "(4 bytes with
                        // 3 '0's) 0x0,0x0,0x1,0x0,...".
                        string propByte = "(" + byteTmp.Length + " bytes";
                        if (myFieldInfo[i].Name.Equals("Padding"))
                        {
                            int total = 0;
                            foreach (byte b in byteTmp)
                            {
                                if (b == 0x00)
                                    total++;
                            }
                            propByte += " with " + total + " '0's";
                        }
                        for (int ii = 0; ii < Math.Min(18, byteTmp.Length); ii++)
                        {
                            value += String.Format("0x{0:x},", byteTmp[ii]);
                        }
                        value = propByte + ") " + value + "...";
                    }
                    else
                    {
                        // Version fields come from BitConverter.GetBytes in little-endian order;
                        // reading them backwards restores the stored character order, and leaves
                        // the array held in the field as it is.
                        foreach (byte tmp in Enumerable.Reverse(byteTmp))
                        {
                            value += (char)tmp;
                        }

                        // A zero version shows as "0000" instead of four NUL characters.
                        if (value == "\0\0\0\0")
                            value = "0000";
                    }
                }
                else
                {
                    // A null value, such as an unset string or Rational, concatenates to empty
                    // text and is then skipped.
                    value = myFieldInfo[i].GetValue(this) + "";
                }

                if (!string.IsNullOrWhiteSpace(value))
                    result += "  | " + myFieldInfo[i].Name + ": " + value + "\n";
            }

            // Drops the newline after the last line.
            return result.Remove(result.Length - 1, 1);
        }
    }
}
