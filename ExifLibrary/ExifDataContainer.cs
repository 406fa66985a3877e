/*
 * Holds the Exif content as a list of IFDs, with index 0 for the main image and index 1, if
 * present, for the thumbnail. It also holds the thumbnail bytes and the byte order used for values
 * packed here. SetTagValue builds fields from plain .NET values and inserts them in tag order,
 * while GetTagValue turns a field back into a byte array, a number or an array of rationals.
 * Size() predicts the length Encode allocates, so it must count each byte EncodeIFD writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExifLibrary
{
    internal partial class Exif
    {
        //
        // Stores data in an IFD structure.
        //
        private class ExifDataContainer
        {
            private List<List<IfdField>> mIFD = new List<List<IfdField>>();   // Top level container.  Each item is a List<IfdField> which is an IFD.
            private byte[] mThumbnailJpeg;
            /// <summary>
            /// 1 for little-endian, anything else big-endian; used when packing and unpacking
            /// rationals.
            /// </summary>
            private Int32 mByteOrder;

            public List<List<IfdField>> IFD
            {
                get { return mIFD; }
                set { mIFD = value; }
            }

            public byte[] ThumbnailJpeg
            {
                get { return mThumbnailJpeg; }
                set { mThumbnailJpeg = value; }
            }

            public Int32 ByteOrder
            {
                get { return mByteOrder; }
                set { mByteOrder = value; }
            }

            //
            // Returns the expected size in bytes
            //
            public Int32 Size()
            {
                // File signature(not JPEG marker) + APP1 + Exif + TiffHeader + Thumbnail
                Int32 returnValue = (Int32)((JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE) + (ExifIdentifier.Count()) + (TIFF_HEADER_LENGTH));

                // Each IFD adds 2 bytes of count, its fields' sizes and a 4-byte next offset. For
                // example, one IFD with two inline fields gives 4 + 6 + 8 + 2 + 24 + 4 = 48.
                foreach (var ifd in mIFD)
                {
                    returnValue += 2;   // nFields

                    foreach (var field in ifd)
                    {
                        returnValue += field.EncodedSize();
                    }
                    returnValue += 4;   // nextOffset
                }

                // The thumbnail counts once, after all IFDs, which matches where Encode writes it.
                if (mThumbnailJpeg != null)
                {
                    returnValue += mThumbnailJpeg.Count();
                }
                return returnValue;
            }

            public override String ToString()
            {
                String output = "\n=============\nExif contents\n=============";
                foreach (var ifd in IFD)
                {
                    if (ifd != null)
                    {
                        output += "\nIFD\n---\n";
                        foreach (var field in ifd)
                        {
                            output += field.ToString();
                        }
                    }
                }
                if (mThumbnailJpeg != null)
                {
                    output += "\nThumbnail\n---------\n" + (mThumbnailJpeg.Count() + " bytes" + "\n");
                }
                return output;
            }

            /// <summary>
            /// Adds or replaces one tag, keeping the list sorted by tag. A null list or null value
            /// does nothing. The field type comes from exifType when it is given, or else from the
            /// value's runtime type. Unsupported values throw NotSupportedException, and an
            /// exifType that disagrees with the value throws on the cast.
            /// </summary>
            public void SetTagValue(List<IfdField> fields, UInt16 tag, object value, ExifType exifType = ExifType.Unknown)
            {
                if (fields == null || value == null)
                {
                    return;
                }

                Int32 i;
                Boolean foundInFields = false;
                // When the loop ends without a match, i is the insert point; a list sorted by tag
                // stays sorted after the insert.
                for (i = 0; i < fields.Count(); i++)
                {
                    Int32 tag1 = fields[i].Tag;
                    if (tag1 < tag)
                    {
                        continue;
                    }
                    if (tag1 > tag)
                    {
                        break;
                    }
                    foundInFields = true;
                    break;
                }

                IfdField field1;

                // These checks run in order. For example, an int value with Unknown type skips the
                // first two and becomes SLong.
                if (exifType == ExifType.Short || value.GetType() == typeof(UInt16))
                {
                    field1 = new IfdField(tag, (UInt16)ExifType.Short, 0x01, (UInt16)value);
                }
                else if (exifType == ExifType.Long || value.GetType() == typeof(UInt32))
                {
                    field1 = new IfdField(tag, (UInt16)ExifType.Long, 0x01, (UInt32)value);
                }
                else if (exifType == ExifType.SLong || value.GetType() == typeof(Int32))
                {
                    // The signed value keeps its bit pattern; −1 is stored as 0xFFFFFFFF.
                    field1 = new IfdField(tag, (UInt16)ExifType.SLong, 0x01, (UInt32)Convert.ToInt64(value));
                }
                else if (exifType == ExifType.Rational || value.GetType() == typeof(Tuple<UInt32, UInt32>))
                {
                    // The value must be a Tuple<UInt32, UInt32> holding numerator and denominator;
                    // it is written out of line as 8 bytes.
                    Tuple<UInt32, UInt32> data = value as Tuple<UInt32, UInt32>;
                    byte[] valueData = new byte[0x08];
                    ExifBinaryData.WriteLong(valueData, 0x00, data.Item1, ByteOrder);
                    ExifBinaryData.WriteLong(valueData, 0x04, data.Item2, ByteOrder);
                    field1 = new IfdField(tag, (UInt16)ExifType.Rational, 0x01, 0x00, valueData);
                }
                else if (value.GetType() == typeof(Byte[]))
                {
                    if (exifType == ExifType.Unknown)
                    {
                        exifType = ExifType.Ascii;
                    }

                    byte[] data = value as byte[];
                    Int32 length = data.Count();
                    // Arrays longer than 4 bytes keep the array itself as ValueData, with count
                    // equal to its length.
                    if (length > TAG_MAX_INTERNAL_DATA_LENGTH)
                    {
                        field1 = new IfdField(tag, (UInt16)exifType, (UInt32)(data.Count()), 0x00, data);
                    }
                    else // hold the data inside the value offset
                    {
                        // Short arrays are packed first byte highest. For example, {0x41, 0x42}
                        // gives 0x41420000, which GetTagValue and EncodeIFD unpack in the same
                        // order.
                        Int32 valueOffsetAsInt = 0;
                        for (Int32 j = 0; j < length; j++)
                        {
                            valueOffsetAsInt |= (((Int32)(data[j])) << (24 - (8 * j)));
                        }
                        field1 = new IfdField(tag, (UInt16)exifType, (UInt32)(data.Count()), (UInt32)valueOffsetAsInt);
                    }
                }
                else if (value.GetType() == typeof(String))
                {
                    // Strings are stored as UTF-8 with type Undefined and no terminator.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes((String)value);
                    Int32 length = data.Length;
                    field1 = new IfdField(tag, (UInt16)ExifType.Undefined, (UInt32)length, 0x00, data);
                }
                else
                {
                    throw new NotSupportedException();
                }

                // An existing field is replaced whole, so any ChildFields it had are dropped.
                if (foundInFields)
                {
                    fields[i] = field1;
                }
                else
                {
                    fields.Insert(i, field1);
                }
            }

            /// <summary>
            /// Returns the child list of the first field with that tag in the chosen IFD. It is
            /// null when the IFD, the tag or its children are missing. The list is the tree's own,
            /// so changes to it show in later encodes.
            /// </summary>
            public List<IfdField> GetIFD(Int32 ifdIndex, UInt16 ifdTag)
            {
                // Iterates through the list
                if (mIFD != null &&
                    ifdIndex < mIFD.Count &&
                    mIFD[ifdIndex] != null)
                {
                    var field = mIFD[ifdIndex].FirstOrDefault(fld => fld.Tag == ifdTag);
                    if (field != null)
                    {
                        return field.ChildFields;
                    }
                }
                return null;
            }

            /// <summary>
            /// Converts a field to a .NET value and returns null when the list or tag is missing. A
            /// single Short gives UInt16, a single Long gives UInt64, and other inline numbers
            /// throw. Out-of-line rationals give a UInt32 array of pairs, and out-of-line byte
            /// types give ValueData itself.
            /// </summary>
            public Object GetTagValue(List<IfdField> fields, UInt16 tag)
            {
                if (fields != null)
                {
                    // Iterates through the list
                    var field2 = fields.FirstOrDefault(fld => fld.Tag == tag);

                    if (field2 != null)
                    {
                        Int32 type = field2.Type;
                        Int32 count = (Int32)(field2.Count);
                        Int32 size = ExifTypeInfo[field2.Type].Size;
                        UInt32 valueOffset = field2.ValueOffset;

                        if (count * size <= TAG_MAX_INTERNAL_DATA_LENGTH)
                        {
                            if (type == (Int32)ExifType.Ascii || type == (Int32)ExifType.Byte || type == (Int32)ExifType.Undefined)
                            {
                                byte[] buffer1 = new byte[count * size];
                                for (Int32 k = 0; k < count; k++)
                                {
                                    // Unpacks byte k from bits 24 − 8k, the reverse of the packing
                                    // in SetTagValue. For example, 0x41420000 with count 2 gives
                                    // {0x41, 0x42}.
                                    buffer1[k] = (byte)((valueOffset >> (8 * (3 - k))) & 0x00ff);
                                }
                                return buffer1;
                            }
                            else if (type == (Int32)ExifType.Short)
                            {
                                if (count == 1)
                                {
                                    return (UInt16)valueOffset;//convert to UInt16 (2 bytes)
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            }
                            else if (type == (Int32)ExifType.Long)
                            {
                                if (count == 1)
                                {
                                    // Callers that unbox this value must use UInt64.
                                    return (UInt64)valueOffset;//convert to UInt64 (8 bytes)
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            }
                            else
                            {
                                throw new NotSupportedException();
                            }
                        }
                        else if (type == (Int32)ExifType.Rational || type == (Int32)ExifType.SRational)
                        {
                            // Each rational fills two slots, so count 3 yields 6 numbers:
                            // numerator then denominator.
                            UInt32[] buffer = new UInt32[2 * count];
                            for (Int32 m = 0; m < count; m++)
                            {
                                buffer[m * 2] = ExifBinaryData.ReadLong(field2.ValueData, (UInt32)(m * size), mByteOrder);
                                buffer[m * 2 + 1] = ExifBinaryData.ReadLong(field2.ValueData, (UInt32)(m * size + (size / 2)), mByteOrder);
                            }
                            return buffer;
                        }
                        else if (type == (Int32)ExifType.Ascii || type == (Int32)ExifType.Byte || type == (Int32)ExifType.Undefined)
                        {
                            // The stored array is returned as is, so changing it changes the
                            // field.
                            return field2.ValueData;
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
