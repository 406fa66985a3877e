/*
 * Models one IFD entry: tag, type, count and a 4-byte slot that holds either an inline value or an
 * offset. Data too long for the slot is kept in ValueData. A non-null ChildFields list marks the
 * entry as a pointer to a sub-IFD. EncodedSize reports the bytes the entry adds to the encoded
 * block, which ExifDataContainer.Size sums to size the encode buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExifLibrary
{
    internal partial class Exif
    {
        public class IfdField
        {
            private UInt16 mTag;
            private UInt16 mType;
            private UInt32 mCount;
            private UInt32 mOffset;         // location of this IfdField
            /// <summary>
            /// For inline values this holds the packed value itself rather than an offset.
            /// </summary>
            private UInt32 mValueOffset;    // offset of actual data
            private byte[] mValueData;      // var size

            private List<IfdField> mChild;      // References IfdField when .Type indicates that the value is another IFD.

            public IfdField(UInt16 tag, UInt16 type, UInt32 count, UInt32 valueOffset, byte[] valueData = null, UInt32 offset = 0x00)
            {
                mTag = tag;
                mType = type;
                mCount = count;
                mOffset = offset;
                mValueOffset = valueOffset;
                if (valueData != null)
                {
                    mValueData = valueData;
                }
            }

            /// <summary>
            /// Counts the 12-byte entry plus whatever EncodeIFD writes for it elsewhere. A pointer
            /// adds its child IFD's 2-byte count, its children and a 4-byte next offset. A field
            /// with ValueData adds the data plus one pad byte when the length is odd: 7 bytes give
            /// 12 + 7 + 1 = 20.
            /// </summary>
            public Int32 EncodedSize()
            {
                // Tag(2 bytes) + Type(2 bytes) + Count(4 bytes) + Value Offset(4 bytes) == 12 bytes
                Int32 returnValue = (Int32)(2 + 2 + 4 + 4);
                if (IsIFD())
                {
                    returnValue += 2;
                    foreach (var child in mChild)
                    {
                        returnValue += child.EncodedSize();
                    }
                    returnValue += 4;
                }
                else if (mValueData != null)
                {
                    // At this point the value in the .ValueOffset is not used
                    returnValue += mValueData.Count() + ((Int32)mValueData.Count() & 1);
                }
                return returnValue;
            }

            /// <summary>
            /// Names the tag by its range: pointer tags, GPS tags below 0x0100, TIFF tags up to
            /// 0x0214, and Exif tags above that. It prints the data length when ValueData is set,
            /// or else the raw slot value, then lists the children one per line.
            /// </summary>
            public override String ToString()
            {
                String name = "";
                if (mTag == (UInt16)ExifTag.ExifOffset || mTag == (UInt16)ExifTag.GPSInfo ||
                    mTag == 0x9c90 || mTag == (UInt16)ExifTag.InteroperabilityOffset)
                {
                    name = ((IfdTag)mTag).ToString();
                }
                else if (mTag < 0x0100)    // Reserved for GPS
                {
                    name = ((GpsTag)mTag).ToString();
                }
                else if (mTag <= 0x0214)    // Reserved for TIFF
                {
                    name = ((TiffTag)mTag).ToString();
                }
                else    // Reserved for Exif
                {
                    name = ((ExifTag)mTag).ToString();
                }

                String data = String.Format("'{0:x}'", mValueOffset);
                if (mValueData != null)
                {
                    Int32 length = mValueData.Count();
                    data = length.ToString();
                }

                String output = String.Format("[{0}{7} '{1:x4}' ({2} {3}, {4}, 0x{5:x6}) {6}]", name, mTag, (ExifType)mType, mCount, EncodedSize(), mOffset, data, IsIFD() ? "[" + ChildFields.Count + "]" : "");
                if (IsIFD())
                {
                    foreach (var child in mChild)
                    {
                        output += "\n  " + child;
                    }
                }
                return output;
            }

            public List<IfdField> ChildFields
            {
                get { return mChild; }
                set { mChild = value; }
            }

            public UInt16 Tag
            {
                get { return mTag; }
            }
            public UInt16 Type
            {
                get { return mType; }
            }
            public UInt32 Count
            {
                get { return mCount; }
            }
            public UInt32 Offset
            {
                get { return mOffset; }
            }
            public UInt32 ValueOffset
            {
                get { return mValueOffset; }
                set { mValueOffset = value; }
            }
            public byte[] ValueData
            {
                get { return mValueData; }
            }
            /// <summary>
            /// Being a pointer depends only on ChildFields being set, not on the tag or type, so
            /// any field with children is encoded as a sub-IFD.
            /// </summary>
            public Boolean IsIFD()
            {
                return mChild != null;
            }
        }
    }
}
