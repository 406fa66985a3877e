/*
 * Converts between Exif segment bytes and the ExifDataContainer tree. Decode checks the
 * identifier, reads the byte order and the offsets of IFD0 and IFD1, then walks each IFD and its
 * pointer tags recursively; it copies out-of-line values and the thumbnail. Encode allocates a
 * buffer of the container's size, writes the identifier and header, lays each IFD out with its
 * data right after its entries, and appends the thumbnail. The byte order found by Decode stays in
 * mByteOrder, so encoding an instance that was decoded writes the same order back. Every offset in
 * the format counts from the TIFF header, which starts TIFF_OFFSET bytes into the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExifLibrary
{
    internal partial class Exif
    {
        private class ExifBinaryData
        {
            private byte[] mExifData;
            private Int32 mByteOrder;
            private readonly List<UInt16> mOpenIFDTags = new List<UInt16>();    // IFD pointer tags on the current decode path

            public ExifBinaryData(byte[] data)
            {
                mExifData = data;
            }

            /// <summary>
            /// Must run on an instance built with segment bytes. Bad identifiers or byte-order
            /// marks throw FormatException, and truncated data throws on array access.
            /// </summary>
            public ExifDataContainer Decode()
            {
                EnsureExifIdentifier();

                List<UInt32> offsetsIFD = DecodeTiffHeaderAndIFDAddresses();

                ExifDataContainer returnValue = new ExifDataContainer();
                foreach (var offsetIFD in offsetsIFD)
                {
                    // IFD offsets are relative to the TIFF header, so TIFF_OFFSET is added to get
                    // buffer positions.
                    returnValue.IFD.Add(DecodeIFD((UInt32)(TIFF_OFFSET + offsetIFD)));
                }

                if (returnValue.IFD.Count > 1)
                {
                    // Only IFD1 is searched for the thumbnail location; both fields are single
                    // Longs, so ValueOffset holds the values themselves.
                    IfdField offsetField     = returnValue.IFD[1].FirstOrDefault(field => field.Tag == (UInt16)Basic.JPEGInterchangeFormat);
                    IfdField lengthField     = returnValue.IFD[1].FirstOrDefault(field => field.Tag == (UInt16)Basic.JPEGInterchangeFormatLength);
                    if (offsetField != null && lengthField != null)
                    {
                        // The sum is done in 64 bits so that large offsets cannot wrap around and
                        // slip past the check.
                        if ((Int64)ExifIdentifier.Length + offsetField.ValueOffset + lengthField.ValueOffset > mExifData.Length)
                        {
                            throw new FormatException("Thumbnail data exceeds the Exif segment");
                        }
                        int     offsetValue  = (int)offsetField.ValueOffset;        // offset
                        int     length       = (int)lengthField.ValueOffset;         // length
                        returnValue.ThumbnailJpeg = new byte[length];
                        System.Buffer.BlockCopy(mExifData, ExifIdentifier.Length + offsetValue, returnValue.ThumbnailJpeg, 0, length);
                    }
                }
                // The container keeps the byte order so its SetTagValue and GetTagValue read and
                // write rationals the same way.
                returnValue.ByteOrder = mByteOrder;
                return returnValue;
            }

            /// <summary>
            /// Overwrites mExifData with a fresh buffer. Size() counts 4 bytes more than Encode
            /// writes, and the check at the end requires exactly that gap.
            /// </summary>
            public byte[] Encode(ExifDataContainer exifData)
            {
                mExifData = new byte[exifData.Size()];

                UInt32 startOffset = 0;

                // Write identifier
                WriteBytes(startOffset, Encoding.UTF8.GetBytes(ExifIdentifier));
                startOffset += (UInt32)ExifIdentifier.Length;

                // TIFF Header
                WriteShort(startOffset, ((mByteOrder == 1) ? TIFF_LITTLE_ENDIAN : TIFF_BIG_ENDIAN));
                // The 42 is written in the same byte order as the mark before it, which is how
                // DecodeTiffHeaderAndIFDAddresses recognizes the order.
                WriteShort(startOffset + OFFS_TIFF_42, TIFF_42);
                WriteLong(startOffset + OFFS_TIFF_OFFSET_OF_IFD, TIFF_OFFSET_OF_IFD);
                startOffset += TIFF_HEADER_LENGTH;

                // Adjust offset value for JPEGInterchangeFormat in thumbnail
                if (exifData.ThumbnailJpeg != null && exifData.IFD.Count > 1)
                {
                    // Fixed before the IFDs are written, so IFD1 carries the thumbnail's new
                    // position and length; the thumbnail is placed last in the buffer.
                    IfdField offsetField = exifData.IFD[1].FirstOrDefault(field => field.Tag == (UInt16)Basic.JPEGInterchangeFormat);
                    IfdField lengthField = exifData.IFD[1].FirstOrDefault(field => field.Tag == (UInt16)Basic.JPEGInterchangeFormatLength);
                    if (offsetField == null || lengthField == null)
                    {
                        throw new InvalidOperationException("JPEGInterchangeFormat or JPEGInterchangeFormatLength tag was not detected");
                    }
                    offsetField.ValueOffset = (UInt32)(exifData.Size() - exifData.ThumbnailJpeg.Count() - (OFFSET_OF_IFD + JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE));
                    lengthField.ValueOffset = (UInt32)exifData.ThumbnailJpeg.Count();
                }

                int index = 0;
                foreach (var ifd in exifData.IFD)
                {
                    // The last IFD has no next IFD
                    uint offset = EncodeIFD(startOffset, ifd, index == exifData.IFD.Count() - 1);
                    // EncodeIFD returns the bytes used, entries and data included, so the next IFD
                    // starts right where the previous one's next-offset points.
                    startOffset += offset;
                    ++index;
                }

                // Write thumbnail Image
                if (exifData.ThumbnailJpeg != null)
                {
                    WriteBytes(startOffset, exifData.ThumbnailJpeg);
                    startOffset += (UInt32)exifData.ThumbnailJpeg.Count();
                }

                // Fails when the layout written disagrees with Size(), for example when a field's
                // ValueData length differs from count times type size.
                if (startOffset + 0x0004 != mExifData.Count())
                    throw new InvalidOperationException();

                return mExifData;
            }

            /// <summary>
            /// Reads one IFD starting at a buffer position, not a TIFF offset. Pointer tags get
            /// their sub-IFD attached as ChildFields, and fields of unhandled types are left out.
            /// </summary>
            private List<IfdField> DecodeIFD(UInt32 offsetIFD)
            {
                UInt16 field_count = ReadShort(mExifData, offsetIFD, mByteOrder);

                UInt32 offsetIFDField = offsetIFD + IFD_FIELD_COUNT_SIZE;

                var returnValue = new List<IfdField>();
                for (int i = 0; i < field_count; i++)
                {
                    UInt16 tag = ReadShort(mExifData, offsetIFDField, mByteOrder);
                    UInt16 type = ReadShort(mExifData, offsetIFDField + IFD_TYPE_OFFSET, mByteOrder);
                    UInt32 count  = ReadLong(mExifData, offsetIFDField + IFD_COUNT_OFFSET, mByteOrder);
                    UInt32 offset = offsetIFDField;

                    UInt32 valueOffset;
                    byte[] data = null;

                    // A type outside the table is read as an offset here and skipped below.
                    if (type < ExifTypeInfo.Count() && count * ExifTypeInfo[type].Size <= TAG_MAX_INTERNAL_DATA_LENGTH)
                    {
                        if (type == (Int32)ExifType.Ascii || type == (int)ExifType.Byte || type == (int)ExifType.Undefined)
                        {
                            // Reading with byte order 2 packs inline bytes in file order, first
                            // byte highest, whatever the file's real order is. GetTagValue unpacks
                            // them that way.
                            valueOffset = ReadLong(mExifData, offsetIFDField + IFD_VALUEOFFSET_OFFSET, 2);
                        }
                        else
                        {
                            if (type == (Int32)ExifType.Short)
                            {
                                valueOffset = ReadShort(mExifData, offsetIFDField + IFD_VALUEOFFSET_OFFSET, mByteOrder);
                                if (count == 2)
                                {
                                    // Two inline Shorts are packed with the first one in the high
                                    // 16 bits; EncodeIFD splits them back the same way.
                                    valueOffset = (valueOffset << 16) | ReadShort(mExifData, offsetIFDField + IFD_VALUEOFFSET_OFFSET + 0x02, mByteOrder);
                                }
                            }
                            else
                            {
                                valueOffset = ReadLong(mExifData, offsetIFDField + IFD_VALUEOFFSET_OFFSET, mByteOrder);
                            }
                        }
                    }
                    else
                    {
                        valueOffset = ReadLong(mExifData, offsetIFDField + IFD_VALUEOFFSET_OFFSET, mByteOrder);
                    }

                    // Types with Size 0 are dropped here, so they never enter the tree.
                    if (type < ExifTypeInfo.Count() && ExifTypeInfo[type].Size != 0)
                    {
                        Int64 dataSize = (Int64)ExifTypeInfo[type].Size * count;
                        if (dataSize > TAG_MAX_INTERNAL_DATA_LENGTH)
                        {
                            // A field whose data would run past the end of the buffer is discarded
                            // instead of throwing.
                            if ((Int64)TIFF_OFFSET + valueOffset + dataSize > mExifData.Length)
                            {
                                offsetIFDField += IFD_FIELD_SIZE;
                                continue;   // discard
                            }

                            // Read data from somewhere
                            int dataLength = (Int32)dataSize;
                            data = new byte[dataLength];
                            for (int j = 0; j < dataLength; j++)
                            {
                                data[j] = mExifData[TIFF_OFFSET + valueOffset + j];
                            }
                        }

                        // Create ifd field
                        returnValue.Add(new IfdField(tag, type, count, valueOffset, data, offset));

                        // An IFD of a given kind does not nest inside another IFD of the same kind
                        if ( (type == (Int32)ExifType.Long && count == 1) &&
                             ((tag == (UInt16)Basic.ExifOffset) || (tag == (UInt16)ExifTag.GPSInfo) ||
                              (tag == (UInt16)Basic.InteroperabilityOffset)) &&
                             !mOpenIFDTags.Contains(tag) )
                        {
                            // The tag is marked as open while its sub-IFD is decoded, so an offset
                            // that points back into an IFD of the same kind is not followed again.
                            // This stops an endless recursion on looping data.
                            mOpenIFDTags.Add(tag);
                            try
                            {
                                // The pointer's offset is relative to the TIFF header, hence the
                                // added TIFF_OFFSET.
                                returnValue.Last().ChildFields = DecodeIFD(TIFF_OFFSET + valueOffset);
                            }
                            finally
                            {
                                mOpenIFDTags.Remove(tag);
                            }
                        }
                    }

                    offsetIFDField += IFD_FIELD_SIZE;
                }

                return returnValue;
            }

            private UInt32 EncodeIFD(UInt32 startOffset, List<IfdField> fields, Boolean nextIFDIsZero)
            {
                // Out-of-line data and child IFDs start right after the entries and the next-IFD
                // slot. For example, 3 fields at startOffset 14 give 14 + 2 + 36 + 4 = 56.
                UInt32 dataOffset = (UInt32)(startOffset + IFD_FIELD_COUNT_SIZE + ((Int64)fields.Count() * IFD_FIELD_SIZE) + NEXT_IFD_OFFSET_SIZE);

                UInt32 offset = startOffset;
                WriteShort(offset, (UInt16)fields.Count());
                offset += IFD_FIELD_COUNT_SIZE;

                foreach (var field in fields)
                {
                    WriteShort(offset, field.Tag);
                    WriteShort(offset + IFD_TYPE_OFFSET, field.Type);
                    WriteLong(offset + IFD_COUNT_OFFSET, field.Count);

                    // Count may not be the size of the data payload
                    if ((Int64)field.Count * ExifTypeInfo[field.Type].Size <= TAG_MAX_INTERNAL_DATA_LENGTH)
                    {
                        if (field.Type == (Int32)ExifType.Ascii || field.Type == (Int32)ExifType.Byte || field.Type == (Int32)ExifType.Undefined)
                        {
                            // Byte order 2 writes the packed value high byte first, which puts the
                            // bytes back in their original order.
                            WriteLong(offset + IFD_VALUEOFFSET_OFFSET, field.ValueOffset, 2);    // occupy 2 bytes left
                        }
                        else if (field.Type == (Int32)ExifType.Short)
                        {
                            // A single Short sits in the low 16 bits of ValueOffset and goes in
                            // the first two bytes, followed by zero.
                            if (field.Count == 1)
                            {
                                WriteShort(offset + IFD_VALUEOFFSET_OFFSET, (UInt16)((field.ValueOffset & 0xffff)));     // 1 unsigned short
                                WriteShort(offset + IFD_VALUEOFFSET_OFFSET + 0x02, 0);
                            }
                            else
                            {
                                WriteShort(offset + IFD_VALUEOFFSET_OFFSET, (UInt16)((field.ValueOffset >> 16) & 0xffff));  // occupy 2 unsigned short
                                WriteShort(offset + IFD_VALUEOFFSET_OFFSET + 0x02, (UInt16)(field.ValueOffset & 0xffff));
                            }
                        }
                        else
                        {
                            WriteLong(offset + IFD_VALUEOFFSET_OFFSET, field.ValueOffset);
                        }
                    }
                    else
                    {
                        WriteLong(offset + IFD_VALUEOFFSET_OFFSET, field.ValueOffset);
                    }

                    // A pointer field is written inline first, then its slot is overwritten with
                    // the child's offset. The child is laid out at dataOffset, ahead of later
                    // fields' data.
                    if (field.IsIFD())
                    {
                        // The child IFD has its NEXT IFD OFFSET set to zero
                        WriteLong(offset + IFD_VALUEOFFSET_OFFSET, (UInt32)(dataOffset - TIFF_OFFSET));
                        dataOffset += EncodeIFD(dataOffset, field.ChildFields, true);
                    }
                    else    // data offset
                    {
                        // The length comes from count and type size, not from ValueData, so the
                        // two must agree.
                        UInt32 dataLength = (UInt32)(field.Count * ExifTypeInfo[field.Type].Size);
                        if (dataLength > TAG_MAX_INTERNAL_DATA_LENGTH)
                        {
                            // Write data
                            WriteLong(offset + IFD_VALUEOFFSET_OFFSET, (UInt32)(dataOffset - TIFF_OFFSET));
                            WriteBytes(dataOffset, field.ValueData);
                            dataOffset += dataLength;

                            // Odd-length data gets one zero byte so the next item starts at an
                            // even offset. EncodedSize counts this byte too.
                            if ((dataLength & 0x01) == 0x01)
                            {
                                WriteByte(dataOffset, PADDING_BYTE);
                                dataOffset += dataLength & 0x01;
                            }
                        }
                    }
                    
                    offset += IFD_FIELD_SIZE;
                }

                // NEXT IFD OFFSET
                WriteLong(offset, (nextIFDIsZero) ? 0 : (UInt32)(dataOffset - TIFF_OFFSET));

                // Return the total length in bytes
                return (UInt32)(dataOffset - startOffset);
            }

            /// <summary>
            /// For example, bytes 0x12, 0x34 give 0x3412 when byteOrder is 1, and 0x1234 for any
            /// other value.
            /// </summary>
            public static UInt16 ReadShort(byte[] data, UInt32 index, int byteOrder)
            {
                byte byte0 = data[index];
                byte byte1 = data[index + 1];

                // byteOrder == 1 = Little Endian (Intel), byteOrder == 2 = Big Endian (Motorola)
                return (UInt16)((byteOrder == 1) ? ((byte1 << 8) | byte0) : ((byte0 << 8) | byte1));
            }

            /// <summary>
            /// Any byteOrder other than 1, including 0, reads big-endian.
            /// </summary>
            public static UInt32 ReadLong(byte[] data, UInt32 index, int byteOrder)
            {
                byte byte0 = data[index];
                byte byte1 = data[index + 1];
                byte byte2 = data[index + 2];
                byte byte3 = data[index + 3];

                // byteOrder == 1 = Little Endian (Intel), byteOrder == 2 = Big Endian (Motorola)
                return (UInt32)((byteOrder == 1) ? (byte3 << 24 | byte2 << 16 | byte1 << 8 | byte0) : (byte0 << 24 | byte1 << 16 | byte2 << 8 | byte3));
            }

            /// <summary>
            /// Static, so callers can fill their own arrays, such as the rational buffers in
            /// SetGPSLocation and SetTagValue.
            /// </summary>
            public static void WriteLong(byte[] data, UInt32 index, UInt32 value, Int32 byteOrder)
            {
                if (byteOrder == 1)   // little endian
                {
                    data[index    ] = ((byte)((value      ) & 0xff));
                    data[index + 1] = ((byte)((value >>  8) & 0xff));
                    data[index + 2] = ((byte)((value >> 16) & 0xff));
                    data[index + 3] = ((byte)((value >> 24) & 0xff));
                }
                else
                {
                    data[index    ] = ((byte)((value >> 24) & 0xff));
                    data[index + 1] = ((byte)((value >> 16) & 0xff));
                    data[index + 2] = ((byte)((value >>  8) & 0xff));
                    data[index + 3] = ((byte)((value      ) & 0xff));
                }
            }

            private void WriteByte(UInt32 index, byte value)
            {
                mExifData[index] = value;
            }

            /// <summary>
            /// Uses mByteOrder, which is 0 (big-endian) unless Decode ran on this instance.
            /// </summary>
            private void WriteShort(UInt32 index, UInt16 value)
            {
                if (mByteOrder == 1)   // little endian
                {
                    mExifData[index    ] = ((byte)((value       ) & 0xff));
                    mExifData[index + 1] = ((byte)((value >>  8 ) & 0xff));
                }
                else
                {
                    mExifData[index    ] = ((byte)((value >> 8 ) & 0xff));
                    mExifData[index + 1] = ((byte)((value      ) & 0xff));
                }
            }

            private void WriteLong(UInt32 index, UInt32 value)
            {
                if (mByteOrder == 1)   // little endian
                {
                    mExifData[index    ] = ((byte)((value       ) & 0xff));
                    mExifData[index + 1] = ((byte)((value >>  8 ) & 0xff));
                    mExifData[index + 2] = ((byte)((value >> 16 ) & 0xff));
                    mExifData[index + 3] = ((byte)((value >> 24 ) & 0xff));
                }
                else
                {
                    mExifData[index    ] = ((byte)((value >> 24 ) & 0xff));
                    mExifData[index + 1] = ((byte)((value >> 16 ) & 0xff));
                    mExifData[index + 2] = ((byte)((value >>  8 ) & 0xff));
                    mExifData[index + 3] = ((byte)((value       ) & 0xff));
                }
            }

            /// <summary>
            /// Used with byte order 2 to write packed inline bytes high byte first.
            /// </summary>
            private void WriteLong(UInt32 index, UInt32 value, Int32 byteOrder)
            {
                if (byteOrder == 1)   // little endian
                {
                    mExifData[index    ] = ((byte)((value       ) & 0xff));
                    mExifData[index + 1] = ((byte)((value >>  8 ) & 0xff));
                    mExifData[index + 2] = ((byte)((value >> 16 ) & 0xff));
                    mExifData[index + 3] = ((byte)((value >> 24 ) & 0xff));
                }
                else
                {
                    mExifData[index    ] = ((byte)((value >> 24 ) & 0xff));
                    mExifData[index + 1] = ((byte)((value >> 16 ) & 0xff));
                    mExifData[index + 2] = ((byte)((value >>  8 ) & 0xff));
                    mExifData[index + 3] = ((byte)((value       ) & 0xff));
                }
            }

            /// <summary>
            /// Copies the whole array; a null array throws.
            /// </summary>
            private void WriteBytes(UInt32 index, byte[] data)
            {
                System.Buffer.BlockCopy(data, 0, mExifData, (int)index, data.Count());
            }

            /// <summary>
            /// Checks all characters of the identifier except the last NUL; a buffer shorter than
            /// that throws on indexing.
            /// </summary>
            private void EnsureExifIdentifier()
            {
                // Check exif identifier
                for (int i = 0; i < ExifIdentifier.Length - 1; i++)
                {
                    if (ExifIdentifier[i] != mExifData[i])
                    {
                        throw new FormatException("Exif identifier could not be detected");
                    }
                }
            }

            /// <summary>
            /// Returns the TIFF-relative offsets of IFD0 and IFD1 when present. Later IFDs in the
            /// chain are not read.
            /// </summary>
            private List<UInt32> DecodeTiffHeaderAndIFDAddresses()
            {
                // Get byte order
                if (mExifData[TIFF_OFFSET + 0] == 0x49 && mExifData[TIFF_OFFSET + 1] == 0x49 &&
                     mExifData[TIFF_OFFSET + 2] == 0x2a && mExifData[TIFF_OFFSET + 3] == 0x00)
                {
                    // Little endian (Intel)
                    mByteOrder = 1;
                }
                else if (mExifData[TIFF_OFFSET + 0] == 0x4D && mExifData[TIFF_OFFSET + 1] == 0x4D &&
                         mExifData[TIFF_OFFSET + 2] == 0x00 && mExifData[TIFF_OFFSET + 3] == 0x2a)
                {
                    // Big endian (Motorola)
                    mByteOrder = 2;
                }
                else
                {
                    mByteOrder = 0;
                    throw new FormatException("ByteOrder could not be detected");
                }

                var returnValue = new List<UInt32>();

                // Offset of IFD0
                UInt32 ifd0 = ReadLong(mExifData, 0x000a, mByteOrder);

                // The IFD0 offset is read at TIFF_OFFSET + 4. An offset of zero means there are no
                // IFDs, and Decode returns an empty container.
                if (ifd0 != 0)
                {
                    returnValue.Add(ifd0);

                    // Offset of IFD1 follows the fields of IFD0
                    UInt32 ifd0count = ReadShort(mExifData, (UInt32)(0x0006 + ifd0), mByteOrder);
                    // IFD1's offset follows IFD0's entries. For example, ifd0 = 8 with 10 fields
                    // reads at 6 + 8 + 2 + 120 = 136.
                    UInt32 ifd1 = ReadLong(mExifData, (UInt32)(0x0006 + ifd0 + IFD_FIELD_COUNT_SIZE + (ifd0count * IFD_FIELD_SIZE)), mByteOrder);

                    if (ifd1 != 0)
                    {
                        returnValue.Add(ifd1);
                    }
                }
                return returnValue;
            }
        }
    }
}
