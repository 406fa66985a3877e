using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Globalization;
using System.Device.Location;
using System.Threading.Tasks;
using ExifLibrary;


namespace MetaDataLibrary
{
    public class MetaDataLib
    {

        //Constants for Jpeg markers.
        //Naming conventios used in MetaDataLib may differ from those used in official Jpeg specifications.
        private const byte JPEG_MARKER_STARTCODE = 0xFF;
        private const byte JPEG_MARKER_APP0 = 0xE0;
        private const byte JPEG_MARKER_APP1 = 0xE1;

        private const byte JPEG_MARKER_SOF0 = 0xC0; // Frame markers start here
        private const byte JPEG_MARKER_DHT = 0xC4;  // (Differential) Huffman table definition
        private const byte JPEG_MARKER_JPG = 0xC8;  // JPEG extension
        private const byte JPEG_MARKER_DAC = 0xCC;  // Define arithmetic coding conditioning
        private const byte JPEG_MARKER_SOF15 = 0xCF;   // Frame markers end

        private const byte JPEG_MARKER_SOI = 0xD8;     // Jpeg marker
        private const byte JPEG_MARKER_EOI = 0xD9;     // Jpeg marker

        private const int JPEG_MARKER_LENGTH = 2;   // JPEG marker length (excluding size byte)
        private const int JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE = 4;   // JPEG marker length (including size bytes)

        private const int SOF_WIDTH_OFFSET = 7;     //  In Sof marker, bytes 7 & 8 contains width of image
        private const int SOF_HEIGHT_OFFSET = 5;    //  In Sof marker, bytes 5 & 6 contains height of image

        private const int BYTE_MASK = 0xFF;
        private const int MAX_16BIT_VALUE = 65535;
        private const int HEX_BASE = 16;

        //Namespaces used in XMP metadata
        static private XNamespace NsXmp = "adobe:ns:meta/";
        static private XNamespace NsNokia = "Nokia:ns:imaging/1.0/";
        static private XNamespace NsRdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        static private XNamespace NsStdim = "http://ns.adobe.com/xap/1.0/sType/Dimensions#";
        static private XNamespace NsMwg = "http://www.metadataworkinggroup.com/schemas/regions/";
        static private XNamespace NsStArea = "http://ns.adobe.com/xmp/sType/Area#";


        //Module specific constants.
        private const string identifierJfif = "JFIF\0";
        private const string identifierExif = "Exif\0\0";
        private const string identifierXmp = "http://ns.adobe.com/xap/1.0/";

        private TiffByteOrder mByteOrder;                   // Byte order of Tiff tags in the image (EXIF part).
        private byte[] mDataArray;                          //  copy of the complete image
        private JpegMarkerSet mJpegMarkerSet;
        private Exif mExif;                                 // We have our own Exif class
        private byte[] mXmpByteArray;                       //  Raw XMP metadata

        private XDocument mDocXmp;                          // XML document that holds XMP metadata
        private NokiaImagingXmpContainer mNokiaImagingXmpContainer = new NokiaImagingXmpContainer(NsNokia, null);

        //Need this name when storing XMP metadata to XML document. Other methods also use this name when reading XMP metadata.
        static private string NokiaNs_CameraLocationDescription = "CameraLocationDescription";

        //Private class for offset and length in byte arrays.
        private class OffsetAndLength
        {
            public OffsetAndLength(int offset, int length)
            {
                // Negative values are rejected, which is why the -1 "not found" offset cannot be
                // wrapped in this type.
                if (offset >= 0 && length >= 0)
                {
                    Offset = offset;
                    Length = length;
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }

            public int Offset { get; private set; }
            public int Length { get; private set; }
        }

        private enum MetaDataType
        {
            Jfif = 0x1,
            Exif = 0x2,
            Xmp = 0x4
        }

        private class JpegMarker
        {
            /// <summary>
            /// Defaults of -1 mark a segment with no bytes in the loaded image. Such a marker must
            /// be written from freshly built metadata, never copied from mDataArray.
            /// </summary>
            public JpegMarker(byte code, MetaDataType metaDataType, int offset = -1, int length = -1)
            {
                Type = metaDataType;
                Code = code;
                Offset = offset;
                Length = length;
            }

            public override string ToString()
            {
                switch (Type)
                {
                    case MetaDataType.Jfif: return "JFIF";
                    case MetaDataType.Exif: return "EXIF";
                    case MetaDataType.Xmp: return "XMP";
                    default: return "";
                }
            }

           public MetaDataType Type { get; private set; }
           public byte Code { get; private set; }
           public int Offset { get; private set; }
           public int Length { get; private set; }
        }


        //Private class to collect details about the jpeg markers in the image stream.
        private class JpegMarkerSet
        {
            private bool mSofMarkerFound;           // true if start of frame marker is found.
            private int mExifOffset;                // Offset and length of exif meta data.
            private int mExifLength;
            private int mXmpOffset;                 // Offset and length of xmp meta data.
            private int mXmpLength;
            public int mXmpIdentifierLength;        // Length of the xmp identifier in bytes.
            
            public JpegMarkerSet(byte[] jpegData)
            {
                Success = FindJpegMarkerSegments(jpegData);
            }

            public override string ToString()
            {
                string s = "JpegMarkerSet contents:\n";
                if (JpegMarkerList != null)
                {
                    foreach (JpegMarker jpgMarker in JpegMarkerList)
                    {
                        if (jpgMarker.Type != 0)
                        {
                            s += Convert.ToString(jpgMarker.Code, HEX_BASE) + " (" + jpgMarker.ToString() + ")" + "\n";
                        }
                        else
                        {
                            s += Convert.ToString(jpgMarker.Code, HEX_BASE) + "\n";
                        }
                    }
                }
                return s;
            }
            
            //Width and heights
            public int Width { get; private set; }
            public int Height { get; private set; }

            //Whole jpeg structure in a list of markers
            public List<JpegMarker> JpegMarkerList { get; private set; }

            //Success of the parsing of jpeg data
            public bool Success { get; private set; }

            public bool ExifExists
            {
                get
                {
                    // A found segment always has a length of at least 2, so a zero length means
                    // the segment was not seen.
                    return mExifLength != 0;
                }
            }

            public bool XmpExist
            {
                get
                {
                    return mXmpLength != 0;
                }
            }

            /// <summary>
            /// Call this only when ExifExists or XmpExist is true. With no XMP, the stored offset
            /// of -1 makes the OffsetAndLength constructor throw.
            /// </summary>
            public OffsetAndLength GetOffsetAndLength(MetaDataType metaDataType)
            {
                OffsetAndLength offsetAndLength = null;

                switch (metaDataType)
                {
                    case MetaDataType.Exif:
                        {
                            offsetAndLength = new OffsetAndLength(mExifOffset, mExifLength);
                            break;
                        }
                    case MetaDataType.Xmp:
                        {
                            offsetAndLength = new OffsetAndLength(mXmpOffset, mXmpLength);
                            break;
                        }
                    default:
                        {
                            offsetAndLength = null;
                            break;
                        }
                }
                return offsetAndLength;
            }

            //  This is the main method in this class.
            //  This method goes through the image data to find out where all the metadata is.
            //  Information about the metadata is collected in a array of JPEG markers.
            //  Returns true if a start of frame marker was found.
            private bool FindJpegMarkerSegments(byte[] jpegData)
            {
                mSofMarkerFound = false;
                mXmpIdentifierLength = 0;
                mXmpLength = 0;
                // An offset of -1 means no XMP. CopyXmpData treats any offset that is not above
                // zero as "not found".
                mXmpOffset = -1;

                JpegMarkerList = new List<JpegMarker>();

                if (jpegData.Length == 0)
                {
                    return false;    // Empty image
                }

                // Scanning starts at index 2 because ExtractMetaData has already checked for SOI
                // at bytes 0 and 1. SOI is therefore never added to JpegMarkerList, and the store
                // methods write it themselves before the list.
                for (int i = JPEG_MARKER_LENGTH; i < jpegData.Length; i++)
                {
                    MetaDataType metaDataType = (MetaDataType)0;    // Normal JPEG marker

                    // It is assumed that marker codes will not be the stuffing bytes/codes as described in the 
                    // JPEG standard because those are not expected to be in the "header section"
                    if (jpegData[i] == BYTE_MASK && jpegData[i + 1] != BYTE_MASK && jpegData[i + 1] != 0) //check for 0xFFXX
                    {
                        int offset = i;
                        byte bJpegMarkerCode = jpegData[i + 1];

                        // Segment length as stored in the file is big-endian and counts the two
                        // length bytes but not the 0xFF marker pair, so 2 is added to cover the
                        // whole segment from offset. For example, length bytes 0x00 0x10 give 16 +
                        // 2 = 18 bytes from the 0xFF.
                        int length = (jpegData[i + 2] << 8 | jpegData[i + 3]) + 2;  // length of JPEG marker should also include the JPEG marker itself. Hence + 2.

                        //variable "bJpegMarkerCode" holds JPEG marker value, try to find out whether this segment contains Exif, JFIF or XMP data
                        if (bJpegMarkerCode == JPEG_MARKER_APP1)    //App1 segments hold either EXIF or XMP data - search to find out
                        {
                            int j = 0;
                            for (; j < identifierExif.Length; j++)
                            {
                                // The identifier starts right after the marker and length bytes,
                                // at offset + 4.
                                if (identifierExif[j] != jpegData[i + JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE + j])
                                {
                                    break;
                                }
                            }
                            if (j == identifierExif.Length)
                            {   //Exif marker found
                                mExifOffset = offset;
                                mExifLength = length;
                                metaDataType = MetaDataType.Exif;
                            }
                            else
                            {   //Not Exif marker, check whether it is XMP marker
                                // The identifier length is recorded before it is known whether the
                                // segment is XMP. It is only used when XmpExist is true, where it
                                // matches the matched identifier.
                                mXmpIdentifierLength = identifierXmp.Length;
                                j = 0;
                                for (; j < identifierXmp.Length; j++)
                                {
                                    if (identifierXmp[j] != jpegData[i + JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE + j])
                                    {
                                        break;
                                    }
                                }
                                if (j == identifierXmp.Length)
                                {
                                    mXmpOffset = offset;
                                    mXmpLength = length;
                                    metaDataType = MetaDataType.Xmp;
                                }
                            }
                        }
                        else if (bJpegMarkerCode == JPEG_MARKER_APP0)   //app zero segments hold often JFIF data
                        {
                            bool bJfifFound = false;
                            for (int ii = 0; ii < identifierJfif.Length; ii++)
                            {
                                bJfifFound = true;
                                if (identifierJfif[ii] != jpegData[i + JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE + ii])
                                {
                                    bJfifFound = false;
                                    break;
                                }
                            }
                            if (bJfifFound)
                            {
                                // Jfif marker found
                                metaDataType = MetaDataType.Jfif;
                            }
                        }
                        else //Check for start of frame segments when bJpegMarkerCode is not APP1 nor APP0
                        {
                            // SOF markers are 0xC0 to 0xCF, except 0xC4, 0xC8 and 0xCC, which
                            // share that range but are not frames.
                            if (bJpegMarkerCode >= JPEG_MARKER_SOF0 && bJpegMarkerCode <= JPEG_MARKER_SOF15 &&
                                bJpegMarkerCode != JPEG_MARKER_DHT && bJpegMarkerCode != JPEG_MARKER_JPG && bJpegMarkerCode != JPEG_MARKER_DAC)
                            {
                                // Start of frame segment found - from there we can grab width and height information, and do not need go any further in this method.
                                JpegMarkerList.Add(new JpegMarker(bJpegMarkerCode, metaDataType, offset, length));
                                // Height sits big-endian at marker offset + 5 and + 6. Width sits
                                // at + 7 and + 8, after the marker (2), length (2) and sample
                                // precision (1) bytes. For example, 0x01 0xE0 at + 5 gives a
                                // height of 480.
                                Height = (jpegData[i + SOF_HEIGHT_OFFSET] << 8) | jpegData[i + SOF_HEIGHT_OFFSET + 1];
                                Width = (jpegData[i + SOF_WIDTH_OFFSET] << 8) | jpegData[i + SOF_WIDTH_OFFSET + 1];
                                mSofMarkerFound = true;
                                // The list ends at the first SOF. Everything from there to the end
                                // of the file, including the scan data, is later copied as one
                                // block.
                                break;
                            }

                            // Length of the markers with no embedded data are 2.
                            if (bJpegMarkerCode == JPEG_MARKER_SOI || bJpegMarkerCode == JPEG_MARKER_EOI)
                            {
                                length = JPEG_MARKER_LENGTH;
                            }
                        }

                        //  Jump over the segment, -1 so that the for loop can succeed with the increment of i. 
                        i += length - 1; 
                        JpegMarkerList.Add(new JpegMarker(bJpegMarkerCode, metaDataType, offset, length));
                    }
                    else if (jpegData[i] != BYTE_MASK && jpegData[i] != 0)
                    {
                        return false;   //  Not an image, allocation issue or some other error. Do NOT continue to parse more data.
                    }
                }
                // Parsing counts as successful only when an SOF was reached. A buffer truncated
                // before the frame header fails, and Load then falls back to reading the full
                // stream.
                return mSofMarkerFound;
            }
        } // End of private class JpegMarkerSet

        //  ~~~~  END of PRIVATE Jpeg marker CLASSES and ENUM ~~~~    //

        //PUBLIC methods.

        //  Constructor
        public MetaDataLib()
        {
            PoiList = new List<PointOfInterest>(); // empty list
        }
    
        // Public access method for PoiList.
        public List<PointOfInterest> PoiList { get; set; }

        public int Width 
        { 
            get
            {
                int w = 0;

                // Before an image is loaded, or after Reset, both size properties return 0.
                if (mJpegMarkerSet != null)
                {
                    w = mJpegMarkerSet.Width;
                }

                return w;
            }
        }

        public int Height 
        { 
            get
            {
                int h = 0;

                if (mJpegMarkerSet != null)
                {
                    h = mJpegMarkerSet.Height;
                }

                return h;
            }
        }

        private void Error(string errorString)
        {
        }

        // Overridden ToString  - for debug print
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();

            if (PoiList != null && PoiList.Count > 0)
            {
                foreach (PointOfInterest poi in PoiList)
                {
                    stringBuilder.Append(poi.ToString());
                }
            }

            return stringBuilder.ToString();
        }


        //  Reset the whole MetaDataLib object.
        public void Reset()
        {
            PoiList.Clear();
            mDataArray = null;
            mJpegMarkerSet = null;
            mExif = null;
            mXmpByteArray = null;
            mDocXmp = null;
        }
        // Load metadata and image a stream into MetaDataLib class
        //  The whole stream is read and searched for metadata.
        public bool LoadImageAndMetaData(Stream imageStream)
        {
            //  Reset all metadata before loading from stream.
            Reset();

            bool bSucceeded = false;

            if (imageStream != null)
            {
                try
                {
                    // Reads the whole stream at once, skipping the 64 KB first pass.
                    bSucceeded = Load(imageStream, true);    // Read full stream
                }
                catch
                {
                    bSucceeded = false;
                }
            }

            return bSucceeded;
        }

        //  Loads image and metadata from byte array.
        public bool LoadImageAndMetaData(byte[] data)
        {
            //  Resert all metadata before loading from byte array. 
            Reset();

            bool bSucceeded = false;

            try
            {
                if (data != null)
                {
                    mDataArray = data;
                    // The caller's array is kept without copying, and stores read segments from
                    // it.
                    bSucceeded =  ExtractMetaData(mDataArray, MetaDataType.Exif | MetaDataType.Xmp);
                }
            }
            catch
            {
            }
            return bSucceeded;
        }


        //  Loads metadata from image. I.e. point of interests, EXIF data, etc.
        //  For speed up, this method tries to load metadata from the beginning of image stream.
        //  If the metadata is not there, the whole stream is searched for metadata.
        public bool LoadMetaData(Stream imageStream)
        {
            //  Resert all metadata before loading.
            Reset();

            bool bSucceeded = false;

            if (imageStream != null)
            {
                try
                {
                    bSucceeded = Load(imageStream); //Read full stream only if necessary
                }
                catch
                {
                    bSucceeded = false;
                }
            }

            return bSucceeded;
        }

        /*  Creates new Exif with basic Exif tags. Useful when the image to be processed doesn't already have Exif, and Exif is required.
            Example of usage:
            createBasicExif("KokamiCameraCo", 400, 200, 350);
        */
        public void CreateBasicExif(string cameraMaker, UInt16 width, UInt16 height, UInt32 dpi)
        {
            mExif = new Exif(cameraMaker, width, height, dpi);
        }

        //  Loads new image, without loading the metadata from old image. Most suited when using this library to add metadata to the image.
        //  Returns true on successful image loading/storing.
        public bool LoadNewImageData(byte[] imageData)
        {
            using (MemoryStream imageStream = new MemoryStream(imageData))
            {
                return LoadNewImageData(imageStream);
            }
        }

        //  Loads new jpeg image from a stream. This method should be used when we store new picture, yet we want to preserve possible metadata.
        //  Returns true on successful image loading/storing.
        public bool LoadNewImageData(Stream imageStream)
        {
            bool success = false;
            try
            {
                if (imageStream != null && imageStream.Length > 0 && imageStream.CanRead && imageStream.CanSeek)
                {
                    imageStream.Position = 0;
                    int imageDataLength = (int)imageStream.Length;
                    
                    //Load image file into a buffer.
                    mDataArray = new byte[imageDataLength];
                    // The whole image must arrive in one Read. The parsed offsets refer to this
                    // buffer.
                    imageStream.Read(mDataArray, 0, imageDataLength);

                    mJpegMarkerSet = new JpegMarkerSet(mDataArray);

                    // A basic Exif created beforehand replaces any Exif in the new image. Its size
                    // is set from the new SOF, and orientation is reset to 1.
                    if (mExif != null)  //  CreateBasicExif() has been called                        
                    {
                        mExif.SetExifWidthAndHeight(mJpegMarkerSet.Width, mJpegMarkerSet.Height); //EXIF could be read from the image that is going to be replaced. Adjust height and widt to match the new image.
                        mExif.DeleteThumbnail();    //Just in case the thumbnail is not inside the app1(EXIF) section, but in another segment.
                        mExif.SetExifOrientation(1); // Set normal orientation for the photo

                         //Remove old Jfif & Exif marker (in case the image has one) 
                        JpegMarker jfifMarker = mJpegMarkerSet.JpegMarkerList.FirstOrDefault(x => x.Type == MetaDataType.Jfif);
                        if (jfifMarker != null)
                        {
                            mJpegMarkerSet.JpegMarkerList.Remove(jfifMarker);
                        }

                        JpegMarker exifMarker = mJpegMarkerSet.JpegMarkerList.FirstOrDefault(x => x.Type == MetaDataType.Exif);
                        if (exifMarker != null)
                        {
                            mJpegMarkerSet.JpegMarkerList.Remove(exifMarker);
                        }

                        //Insert Exif marker 
                        mJpegMarkerSet.JpegMarkerList.Insert(0, new JpegMarker(JPEG_MARKER_APP1, MetaDataType.Exif)); //JPEG_MARKER_APP1 = Exif
                    }
                    else if (mJpegMarkerSet.ExifExists)  //Image had old Exif, we may want to peek it.
                    {
                        // Without a prepared Exif, the new image's own Exif is loaded and written
                        // back on store.
                        mExif = ExtractExif(mDataArray);
                    }

                    //Remove old XMP marker (in case the image has one)
                    JpegMarker xmpMarker = mJpegMarkerSet.JpegMarkerList.FirstOrDefault(x => x.Type == MetaDataType.Xmp);
                    if (xmpMarker != null)
                    {
                        mJpegMarkerSet.JpegMarkerList.Remove(xmpMarker);
                    }
                    // Clearing this makes the next store insert a new XMP segment instead of
                    // editing the old one.
                    mXmpByteArray = null;

                    // Data that does not parse as a JPEG is reported, so nothing is stored from it.
                    success = mJpegMarkerSet.Success;
                }
            }
            catch
            {
                success = false;
            }

            return success;
        }

        //Stores modified image and metadata into stream.
        public bool StoreImageAndMetaData(Stream stream, bool addXmp = true)
        {
            try
            {
                if (stream == null || stream.CanWrite == false || stream.CanSeek == false)
                {
                    return false;
                }

                //Get Exif data of the image.
                byte[] exifByteArray = null;

                if (mExif != null)
                {
                    exifByteArray = mExif.GetExifByteArray();
                }


                //Create or update XMP metadata
                if (addXmp)
                {
                    // First the existing XMP document is tried with all point-of-interest details.
                    // If that fails or grows too large, a fresh document is built that stores only
                    // each point's Id.
                    byte[] xmpArray = CreateNewXmp(false, mXmpByteArray);

                    if (xmpArray == null)
                    {
                        xmpArray = CreateNewXmp(true);
                    }

                    if (xmpArray == null)
                    {
                        Error("Could not create XMP");
                    }

                    // If xmp data did not exist in the original image we need to add segment for it in JpegMarkerArray.
                    // We might not be introducing any new metadata but we might have modified XMP metadata.
                    if (mXmpByteArray == null)
                    {
                        //Xmp byte array can't be empty - we might not still add xmp data to image.
                        if (xmpArray != null)
                        {
                            int index = 0, jfifIndex = -1, exifInd = -1;

                            foreach (JpegMarker segment in mJpegMarkerSet.JpegMarkerList)
                            {
                                if (segment.Type == MetaDataType.Exif)  // Check if Exif is present in the image
                                {
                                    exifInd = index;
                                }
                                else if (segment.Type == MetaDataType.Jfif) // Check if APP0 is present
                                {
                                    jfifIndex = index;
                                }
                                index++;
                            }

                            // Insert Xmp segment to the segment list. Insert either after exif if found otherwise after App0 if found otherwise at 0 location
                            mJpegMarkerSet.JpegMarkerList.Insert(((exifInd < 0) ? jfifIndex : exifInd) + 1, new JpegMarker(JPEG_MARKER_APP1, MetaDataType.Xmp));
                        }
                    }

                    // Copy updated Xmp datastream
                    if (xmpArray != null)
                    {
                        // Keeping the new packet means a later store reuses it as xmpOld and edits
                        // the same document instead of starting over.
                        mXmpByteArray = xmpArray;
                    }
                }

                // Start of actual writing to the stream -------------------->

                // Set stream length to zero so that there is no left over data
                stream.SetLength(0);
                stream.Seek(0, SeekOrigin.Begin);

                // Write SOI marker
                stream.Write(new byte[] { BYTE_MASK, JPEG_MARKER_SOI }, 0, JPEG_MARKER_LENGTH);

                foreach (JpegMarker segment in mJpegMarkerSet.JpegMarkerList)
                {
                    // Convert to hex
                    Convert.ToString(segment.Code, HEX_BASE);

                    // Start of Frame markers indicate the end of "header part", thus no need to go further!
                    // Start of Frame markers start at 0xFFC0 and end with 0xFFCF
                    if ((segment.Code < JPEG_MARKER_SOF0) || (segment.Code > JPEG_MARKER_SOF15) ||
                        (segment.Code == JPEG_MARKER_DHT) || (segment.Code == JPEG_MARKER_DAC))
                    {
                        // Type 0 covers every segment that is not metadata: tables, comments and
                        // other APPn segments. These are copied byte for byte from the loaded
                        // image.
                        if ((int)segment.Type == 0) // Not EXIF, XMP nor JFIF
                        {
                            stream.Write(mDataArray, segment.Offset, segment.Length);
                        }
                        // Update XMP
                        else if ((segment.Type == MetaDataType.Xmp) && (mXmpByteArray != null))
                        {
                            byte[] identifierXmpb = System.Text.Encoding.UTF8.GetBytes(identifierXmp);  // identifierXmp is URI

                            // The segment consists of FF E1, two length bytes, the 28-byte
                            // identifier, one null byte and the XMP packet. For a 1000-byte
                            // packet, storeLength is 4 + 29 + 1000 = 1033, and the length field
                            // holds 1031.
                            int storeLength = (identifierXmpb.Length + 1) + 4 + mXmpByteArray.Length; // 1 is the trailing '0' after the identifier (+1), 4 is the app(1) length bits (+4)

                            int Length2 = storeLength - 2; // APP marker length does not include the marker itself

                            byte[] length2Bytes = { BYTE_MASK, JPEG_MARKER_APP1, (byte)((Length2>>8) & BYTE_MASK), (byte)(Length2 & BYTE_MASK) };
                            stream.Write(length2Bytes, 0, 4);                             // 4 bytes:  Marker code 2 + APP1 length 2, the rest we still have to write

                            stream.Write(identifierXmpb, 0, identifierXmpb.Length);       // URI
                            stream.WriteByte(0);                                          // trailing NULL character in the identifier

                            // The length field is only 16 bits, so anything above 65535 cannot be
                            // encoded. The shifted bytes written above would hold a wrapped value.
                            if ((storeLength - 2) > MAX_16BIT_VALUE)
                            {
                                return false; // Too big, the length has 16 bits only
                            }
                            stream.Write(mXmpByteArray, 0, mXmpByteArray.Length);
                        }
                        //  Update EXIF
                        else if ((segment.Type == MetaDataType.Exif) && (exifByteArray != null))
                        {
                            // The Exif segment length is 4 header bytes plus the array from
                            // GetExifByteArray. The length field excludes the FF E1 pair, so 500
                            // bytes of Exif give a field value of 502.
                            int storeLength = 4 + exifByteArray.Length; // 4 is the app(1) length bits
                            int Length2 = storeLength - 2; // APP marker length does not include the marker itself

                            byte[] length2Bytes = { BYTE_MASK, JPEG_MARKER_APP1, (byte)((Length2>>8) & BYTE_MASK), (byte)(Length2 & BYTE_MASK) };
                            stream.Write(length2Bytes,0,4);                    // 4 bytes:  Marker code 2 + length 2

                            if ((storeLength - 2) > MAX_16BIT_VALUE)
                            {
                                return false; // Too big, the length has 16 bits only
                            }
                            stream.Write(exifByteArray, 0, exifByteArray.Length);
                        }
                        else // Store the original content from the buffer mDataArray
                        {
                            stream.Write(mDataArray, segment.Offset, segment.Length);
                        }
                    }
                    else
                    {
                        // Copies from the SOF offset to the end of the buffer. Any segments listed
                        // after this one would be written a second time, but the parser never
                        // lists anything after the SOF.
                        int imageDataLength = mDataArray.Length - segment.Offset;
                        stream.Write(mDataArray, segment.Offset, imageDataLength);
                    }
                }

                stream.Flush();
                // The stream is rewound so the caller, including GetImageAndMetaData, can read the
                // result from the start.
                stream.Seek(0, SeekOrigin.Begin);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same steps as StoreImageAndMetaData, using awaited writes. Keep both in step when
        /// changing the segment layout.
        /// </summary>
        public async Task<bool> StoreImageAndMetaDataAsync(Stream stream, bool addXmp = true)
        {
            try
            {
                if (stream == null || stream.CanWrite == false || stream.CanSeek == false)
                {
                    return false;
                }

                //Get Exif data of the image.
                byte[] exifByteArray = null;

                if (mExif != null)
                {
                    exifByteArray = mExif.GetExifByteArray();
                }


                //Create or update XMP metadata
                if (addXmp)
                {
                    byte[] xmpArray = CreateNewXmp(false, mXmpByteArray);

                    if (xmpArray == null)
                    {
                        xmpArray = CreateNewXmp(true);
                    }

                    if (xmpArray == null)
                    {
                        Error("Could not create XMP");
                    }

                    // If xmp data did not exist in the original image we need to add segment for it in JpegMarkerArray.
                    // We might not be introducing any new metadata but we might have modified XMP metadata.
                    if (mXmpByteArray == null)
                    {
                        //Xmp byte array can't be empty - we might not still add xmp data to image.
                        if (xmpArray != null)
                        {
                            int index = 0, jfifIndex = -1, exifInd = -1;

                            foreach (JpegMarker segment in mJpegMarkerSet.JpegMarkerList)
                            {
                                if (segment.Type == MetaDataType.Exif)  // Check if Exif is present in the image
                                {
                                    exifInd = index;
                                }
                                else if (segment.Type == MetaDataType.Jfif) // Check if APP0 is present
                                {
                                    jfifIndex = index;
                                }
                                index++;
                            }

                            // Insert Xmp segment to the segment list. Insert either after exif if found otherwise after App0 if found otherwise at 0 location
                            mJpegMarkerSet.JpegMarkerList.Insert(((exifInd < 0) ? jfifIndex : exifInd) + 1, new JpegMarker(JPEG_MARKER_APP1, MetaDataType.Xmp));
                        }
                    }

                    // Copy updated Xmp datastream
                    if (xmpArray != null)
                    {
                        mXmpByteArray = xmpArray;
                    }
                }

                // Start of actual writing to the stream -------------------->

                // Set stream length to zero so that there is no left over data
                stream.SetLength(0);
                stream.Seek(0, SeekOrigin.Begin);

                // Write SOI marker
                await stream.WriteAsync(new byte[] { BYTE_MASK, JPEG_MARKER_SOI }, 0, JPEG_MARKER_LENGTH);

                foreach (JpegMarker segment in mJpegMarkerSet.JpegMarkerList)
                {
                    // Convert to hex
                    Convert.ToString(segment.Code, HEX_BASE);

                    // Start of Frame markers indicate the end of "header part", thus no need to go further!
                    // Start of Frame markers start at 0xFFC0 and end with 0xFFCF
                    if ((segment.Code < JPEG_MARKER_SOF0) || (segment.Code > JPEG_MARKER_SOF15) ||
                        (segment.Code == JPEG_MARKER_DHT) || (segment.Code == JPEG_MARKER_DAC))
                    {
                        if ((int)segment.Type == 0) // Not EXIF, XMP nor JFIF
                        {
                            await stream.WriteAsync(mDataArray, segment.Offset, segment.Length);
                        }
                        // Update XMP
                        else if ((segment.Type == MetaDataType.Xmp) && (mXmpByteArray != null))
                        {
                            byte[] identifierXmpb = System.Text.Encoding.UTF8.GetBytes(identifierXmp);  // identifierXmp is URI

                            int storeLength = (identifierXmpb.Length + 1) + 4 + mXmpByteArray.Length; // 1 is the trailing '0' after the identifier (+1), 4 is the app(1) length bits (+4)

                            int Length2 = storeLength - 2; // APP marker length does not include the marker itself

                            byte[] length2Bytes = { BYTE_MASK, JPEG_MARKER_APP1, (byte)((Length2 >> 8) & BYTE_MASK), (byte)(Length2 & BYTE_MASK) };
                            await stream.WriteAsync(length2Bytes, 0, 4);                             // 4 bytes:  Marker code 2 + APP1 length 2, the rest we still have to write

                            await stream.WriteAsync(identifierXmpb, 0, identifierXmpb.Length);       // URI
                            // This single byte is written synchronously between the awaited
                            // writes.
                            stream.WriteByte(0);                                          // trailing NULL character in the identifier

                            if ((storeLength - 2) > MAX_16BIT_VALUE)
                            {
                                return false; // Too big, the length has 16 bits only
                            }
                            await stream.WriteAsync(mXmpByteArray, 0, mXmpByteArray.Length);
                        }
                        //  Update EXIF
                        else if ((segment.Type == MetaDataType.Exif) && (exifByteArray != null))
                        {
                            int storeLength = 4 + exifByteArray.Length; // 4 is the app(1) length bits
                            int Length2 = storeLength - 2; // APP marker length does not include the marker itself

                            byte[] length2Bytes = { BYTE_MASK, JPEG_MARKER_APP1, (byte)((Length2 >> 8) & BYTE_MASK), (byte)(Length2 & BYTE_MASK) };
                            await stream.WriteAsync(length2Bytes, 0, 4);                    // 4 bytes:  Marker code 2 + length 2

                            if ((storeLength - 2) > MAX_16BIT_VALUE)
                            {
                                return false; // Too big, the length has 16 bits only
                            }
                            await stream.WriteAsync(exifByteArray, 0, exifByteArray.Length);
                        }
                        else // Store the original content from the buffer mDataArray
                        {
                            await stream.WriteAsync(mDataArray, segment.Offset, segment.Length);
                        }
                    }
                    else
                    {
                        int imageDataLength = mDataArray.Length - segment.Offset;
                        await stream.WriteAsync(mDataArray, segment.Offset, imageDataLength);
                    }
                }

                await stream.FlushAsync();
                stream.Seek(0, SeekOrigin.Begin);
                return true;
            }
            catch
            {
                return false;
            }
        }

        //Function that returns the metadata modified image as byte array. 
        public byte[] GetImageAndMetaData()
        {
            byte[] data = null;

            using (MemoryStream outputStream = new MemoryStream())
            {
                bool success = StoreImageAndMetaData(outputStream);

                // StoreImageAndMetaData leaves the position at 0, so this Read starts at the first
                // byte.
                int length = (int)outputStream.Length;

                if(success)
                {
                   data = new byte[length];
                   outputStream.Read(data, 0, length);

                }
            }
            return data;
        }

        //  Exif GPS Location methods
        public void SetGPSLocation( GeoCoordinate geoCoordinate)
        {
            if (mExif != null && geoCoordinate != null)
            {
                // The direction flag is false, so the angle argument is ignored.
                mExif.SetGPSLocation(geoCoordinate.Latitude, geoCoordinate.Longitude, geoCoordinate.Altitude, false, 0);
            }
        }

        public void SetGPSLocation(GeoCoordinate geoCoordinate, double imgDirectionAngle)
        {
            if (mExif != null && geoCoordinate != null)
            {
                mExif.SetGPSLocation(geoCoordinate.Latitude, geoCoordinate.Longitude, geoCoordinate.Altitude, true, imgDirectionAngle);
            }
        }

        public GeoCoordinate GetGPSLocation()
        {
            double latitude = 0, longitude = 0, sealevel =0; 

            // Returns null if there is no Exif or it holds no GPS position.
            if (mExif != null && mExif.GetGPSLocation(out latitude, out longitude, out sealevel))
            {
                return new GeoCoordinate(latitude, longitude, sealevel);
            }

            return null;
        }

        //Functions to handle Exif tags.
        //Parses the value from ifd and returns the same kind of type as defined by exifTag.
        //If exifTag doesn't have entry in the original image it returns dummy value according to spec.
        public object GetIFDValue(ExifTag exifTag)
        {
            object result = null;

            try
            {
                Exif.IfdField ifd = null;
                // Eight bytes fit the largest single value read here, one rational made of two
                // 32-bit integers.
                byte[] array = new byte[8];//size of uint * 2 (all others covered with this)

                //If mExif = null then return dummy value
                if (mExif == null)
                {
                    // Without Exif a zero-filled field of the tag's type is built, so callers get
                    // a default value of the right type rather than null.
                    ifd = new Exif.IfdField((UInt16)exifTag, (UInt16)(Exif.GetExifType(exifTag)), (UInt32)array.Length, 0, array, 0);
                }
                else
                {
                    ifd = mExif.GetIFDField(exifTag);
                }


                //For rationals we return array of uint * 2 bytes (span over two entries)
                switch (ifd.Type)
                {
                    case (int)ExifType.Byte:

                        // Tags whose upper byte is 0x9C return raw bytes. A single zero byte is
                        // widened to two zeros.
                        if ((((UInt16)(exifTag)) >> 8) == 0x9C) //Byte array is in xp padding
                        {
                            if (ifd.ValueData.Length == 1 && ifd.ValueData[0] == 0)
                            {
                                result = new byte[] { 0, 0 };
                            }
                            else
                            {
                                result = ifd.ValueData;
                            }
                        }
                        else if (exifTag == ExifTag.GPSVersionID)
                        {
                            if (ifd.ValueData != null && ifd.ValueData.Length == 1 && ifd.ValueData[0] == 0)
                            {
                                result = "0000";
                            }
                            else
                            {
                                array = BitConverter.GetBytes(ifd.ValueOffset);
                                // The four version bytes are joined highest byte first, with no
                                // separators. A ValueOffset of 0x02020000 gives "2200".
                                result = array[3].ToString() + array[2].ToString() + array[1].ToString() + array[0].ToString();
                            }
                        }
                        else
                        {
                            result = ifd.ValueOffset;
                        }
                        break;
                    case (int)ExifType.Ascii:
                        if (ifd.ValueData == null)//Check if we have offset as non-array
                        {
                            array = BitConverter.GetBytes(ifd.ValueOffset);
                        }
                        else
                        {
                            array = ifd.ValueData;
                        }
                        result = Encoding.UTF8.GetString(array, 0, array.Length);
                        break;
                    case (int)ExifType.Short:
                        if (ifd.ValueData == null)
                        {
                            result = (UInt16)ifd.ValueOffset;
                        }
                        else
                        {
                            result = BitConverter.ToUInt16(ifd.ValueData, 0);
                        }

                        break;
                    case (int)ExifType.Long:

                        //Width and Height are returned as short values
                        if (exifTag == ExifTag.PixelXDimension || exifTag == ExifTag.PixelYDimension)
                        {
                            // Dimensions are cut to 16 bits, so values above 65535 wrap.
                            result = (UInt16)ifd.ValueOffset;
                        }
                        else
                        {
                            result = ifd.ValueOffset;
                        }
                        break;
                    case (int)ExifType.SLong:
                        result = (int)ifd.ValueOffset;
                        break;
                    case (int)ExifType.Rational:
                    case (int)ExifType.SRational:
                        array = new byte[ifd.ValueData.Length];
                        Array.Copy(ifd.ValueData, array, ifd.ValueData.Length);
                        // Rational values are read as 4-byte words. For a big-endian image on a
                        // little-endian host, each word is reversed so BitConverter reads it
                        // correctly. For example, 00 00 00 48 becomes 48 00 00 00, which reads as
                        // 72.
                        if (mByteOrder == TiffByteOrder.BigEndian && BitConverter.IsLittleEndian)
                        {
                            //Reverse bytes for rationals
                            uint numRationals = (uint)array.Length / 4;

                            for (int iend = 0; iend < numRationals; iend++)
                            {
                                Array.Reverse(array, iend * 4, 4);
                            }

                        }
                        result = array;
                        break;

                    case (int)ExifType.Undefined:
                        if (ifd.ValueData != null)
                        {
                            array = ifd.ValueData;
                        }
                        else
                        {
                            array = BitConverter.GetBytes(ifd.ValueOffset);
                        }

                        if (exifTag == ExifTag.ExifVersion || exifTag == ExifTag.FlashPixVersion)
                        {
                            // These version tags return the raw ValueOffset number instead of
                            // text.
                            result = ifd.ValueOffset;
                        }
                        else if (exifTag == ExifTag.MakerNote || exifTag == ExifTag.Padding)
                        {
                            result = array;
                        }
                        else //Usually non-readable content
                        {
                            result = Encoding.UTF8.GetString(array, 0, array.Length);
                        }
                        break;
                    default:
                        result = (int)ifd.ValueOffset;
                        break;
                }

            }
            catch (Exception)
            {
            }


            return result;

        }

        // Sets the Exif the value. Is used to set and update existing EXIF tag values.
        //valueData needs to be able to marshal to whatever we use as a valuedatatype (uint, ushort, uint[] (for rats and srats, etc.)
        public bool SetIFDValue(ExifTag exifTag, object valueData)
        {
            if (mExif == null)
            {
                return false;
            }

            return mExif.SetIFDValueData(exifTag, valueData);
        }

        // EXIF debug stuff
        public void PrintTree()
        {
            // Throws when no Exif is loaded.
            mExif.PrintTree();
        }


        //Function to check whether MetaDataLib object already has Exif metadata or not.
        public bool HasExif()
        {
            return mExif != null;
        }

        [Obsolete("Not used anymore. Use SetCustomPropertyInNokiaImagingNameSpace instead.")]
        public void SetCameraLocationString(String cameraLocationString)
        {
            SetCustomPropertyInNokiaImagingNameSpace(NokiaNs_CameraLocationDescription, cameraLocationString);
        }

        [Obsolete("Not used anymore. Use GetCustomPropertyInNokiaImagingNameSpace instead.")]
        public String GetCameraLocationString()
        {
            return GetCustomPropertyInNokiaImagingNameSpace<String>(NokiaNs_CameraLocationDescription);
        }


        public void SetCustomPropertyInNokiaImagingNameSpace(String key, Object value)
        {
            string stringValue;
            if (!(value is string))
            {
                // Invariant culture keeps decimal separators stable, so
                // GetCustomPropertyInNokiaImagingNameSpace can parse the value back.
                stringValue = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else
            {
                stringValue = value as string;
            }
            mNokiaImagingXmpContainer.SetProperty(key, stringValue);
        }

        public T GetCustomPropertyInNokiaImagingNameSpace<T>(String key)
        {
            var result = mNokiaImagingXmpContainer.GetProperty(key);
            object value = null;

            if (result != null)
            {
                try
                {
                    if (typeof(T) == typeof(string))
                    {
                        value = result;
                    }
                    else if (Nullable.GetUnderlyingType(typeof(T)) != null)
                    {
                        // Convert.ChangeType cannot target a Nullable type, so conversion goes to
                        // the underlying type. The boxed value then unboxes to T.
                        value = Convert.ChangeType(result, Nullable.GetUnderlyingType(typeof(T)), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        value = Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);
                    }
                }
                catch
                {
                    // A value that does not convert yields default(T), the same as a missing key.
                    value = null;
                }
            }

            if (value != null)
            {
                return (T)value;
            }

            return default(T);
        }


        //  Orientation tag in the EXIF!!
        public UInt16 GetExifOrientation()
        {
            if (mExif != null)
            {
                return mExif.GetOrientationTag();
            }
            // return 0 if Exif is not found!
            return 0;
        }

        public void SetExifOrientation(UInt16 exifOrientation)
        {
            if (mExif != null)
            {
                mExif.SetExifOrientation(exifOrientation);
            }
        }

        public void SetExifSoftwareTag(String text)
        {
            if (text != null && text.Length > 0)
            {
                // Exif ASCII values are null-terminated, so one zero byte is appended. An empty or
                // null text leaves the tag unchanged.
                byte[] softwareBytes = System.Text.Encoding.UTF8.GetBytes(text + "\0");
                if (mExif != null)
                {
                    mExif.SetExifSoftwareTag(softwareBytes);
                }
            }
        }

        public void SetExifDateTimeTag(DateTime dateTime)
        {
            if (mExif != null)
            {
                // Exif dates use colons in the date part and end with a null terminator. Noon on 5
                // March 2014 becomes "2014:03:05 12:00:00\0", 20 bytes.
                string dateTimeString = dateTime.ToString("yyyy:MM:dd HH:mm:ss\0", CultureInfo.InvariantCulture); //Junction of both date and time with NULL character after.

                byte[] dateTimeBytes = System.Text.Encoding.UTF8.GetBytes(dateTimeString);
                mExif.SetExifDateTimeTag(dateTimeBytes, Exif.ExifDateTimeFlags.DateTimeAll);
            }
        }

        public void SetExifEditDateTimeTag(DateTime dateTime)
        {
            if (mExif != null)
            {
                string dateTimeString = dateTime.ToString("yyyy:MM:dd HH:mm:ss\0", CultureInfo.InvariantCulture); //Junction of both date and time with NULL character after.

                byte[] dateTimeBytes = System.Text.Encoding.UTF8.GetBytes(dateTimeString);
                mExif.SetExifDateTimeTag(dateTimeBytes, Exif.ExifDateTimeFlags.DateTimeTiff);
            }
        }

        public void SetExifMakeAndModelTags(String make, String model)
        {
            // A null make or model is written as an empty string, which still gets its terminator.
            if (make == null)
            {
                make = "";
            }

            if (model == null)
            {
                model = "";
            }

            if (mExif != null)
            {
                mExif.SetExifMakeAndModelTags(System.Text.Encoding.UTF8.GetBytes(make + "\0"), System.Text.Encoding.UTF8.GetBytes(model + "\0"));
            }
        }

        public String GetExifSoftwareTag()
        {
            string tag = null;
            if (mExif != null)
            {
                tag = mExif.GetExifSoftwareTag();
            }
            return tag;
        }

        public void SetExifImageDescriptionTag(String text)
        {
            if (text != null && text.Length > 0)
            {
                byte[] imageDescriptionBytes = System.Text.Encoding.UTF8.GetBytes(text + "\0");
                if (mExif != null)
                {
                    mExif.SetExifImageDescriptionTag(imageDescriptionBytes);
                }
            }
        }

        public String GetExifImageDescriptionTag()
        {
            string description = null;
            if (mExif != null)
            {
                description = mExif.GetExifImageDescriptionTag();
            }
            return description;
        }


        public MetaData GetMetaData()
        {
            return new MetaData(this);
        }
        
        //Function to convert exif orientation value to angle value that is based on signed rotation [counterclockwise] (different from exif orientation value)
        public int ConvertToRotationAngle(UInt16 exifOrientation)
        {
            // Orientation values 1 to 8 map to a counterclockwise angle in degrees. Mirroring in
            // values 2, 4, 5 and 7 is dropped. 0 and unknown values give 0.
            int rotationPictureAngle = 0;
            //Naming convention here expects that anticlockwise is positive
            switch (exifOrientation)
            {
                case 0x0:
                    rotationPictureAngle = 0;
                    break;
                case 0x1:
                    rotationPictureAngle = 0;
                    break;
                case 0x2:
                    rotationPictureAngle = 0;
                    break;
                case 0x3:
                    rotationPictureAngle = 180;
                    break;
                case 0x4:
                    rotationPictureAngle = 180;
                    break;
                case 0x5:
                    rotationPictureAngle = 90;
                    break;
                case 0x6:
                    rotationPictureAngle = 90;
                    break;
                case 0x7:
                    rotationPictureAngle = -90;
                    break;
                case 0x8:
                    rotationPictureAngle = -90;
                    break;
                default:
                    rotationPictureAngle = 0;
                    break;
            }

            return rotationPictureAngle;
        }

// Private methods

        // ------------------------------------------------------------------

        //Function to load image from a stream until complete metadata is found.
        //At the beginning it tries to load metadata from a section of the given stream until loading fails or Metadata is found.
        //Whole given stream is read only when metadata is not found from the beginning of the stream or readFullStream parameter was set to true.
        private bool Load(Stream stream, bool readFullStream = false)
        {
            bool bStatus = false;

            try
            {
                if (stream == null || stream.Length == 0 || stream.CanRead == false || stream.CanSeek == false) //Check that stream is usable
                {
                    return false;
                }

                if (readFullStream == false) //Scan the beginning of the stream first, this should save time when needed
                {
                    // A first pass reads at most 64 KB (0x10000), which usually holds all header
                    // segments. If the SOF lies beyond that, parsing fails and the full stream is
                    // read.
                    int BUFFER_SIZE = (int)Math.Min(0x10000, stream.Length);
                    mDataArray = new byte[BUFFER_SIZE];
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.Read(mDataArray, 0, BUFFER_SIZE);
                    bStatus = ExtractMetaData(mDataArray, MetaDataType.Exif | MetaDataType.Xmp);

                }

                if (!bStatus)        //When false, continue to full look-up from the stream.
                {
                    mDataArray = new byte[stream.Length];
                    stream.Seek(0, SeekOrigin.Begin);   //Read from the beginning of the stream
                    // Loading assumes one Read fills the buffer. The stream must return all
                    // requested bytes in one call.
                    stream.Read(mDataArray, 0, (int)stream.Length);
                    bStatus = ExtractMetaData(mDataArray, MetaDataType.Exif | MetaDataType.Xmp);
                }

                // The second tag is deleted only when the first was present and deleted.
                if (mExif.DeleteTag((UInt16)0xEA1D))
                {
                    mExif.DeleteTag((UInt16)0xEA1C);
                }

            }
            catch { }

            return bStatus;
        }

        //  Copies XMP metadata out of image. Return true if successful, also outputs the actual XMP metadata array (XmpData).
        //  xmpIdentifierLength = length of the xmp metadata idenfier. (Note that xmpOffset is the offset to the identifier, not to the data)
        private bool CopyXmpData(out byte[] xmpData, int xmpOffset, int xmpLength, int xmpIdentifierLength)
        {
            if (xmpOffset > 0)
            {
                // XMP payload length is the segment length minus 4 header bytes minus the
                // identifier and its null. A 1033-byte segment gives 1033 - 4 - 29 = 1000 bytes.
                int length = xmpLength - JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE - (xmpIdentifierLength + 1);
                xmpData = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    // mDataArray must be the same buffer the offsets were computed from.
                    // ExtractMetaData is always called with mDataArray.
                    xmpData[i] = mDataArray[xmpOffset + JPEG_MARKER_LENGTH_INCLUDING_MARKER_SIZE + (xmpIdentifierLength + 1) + i];
                }

                return true;
            }
            xmpData = null;
            return false;
        }

        //  Parses xmp datastream into XDocument object (mDocXmp)
        private bool ParseXmp(ref byte[] xmpData)
        {
            if (xmpData == null)
            {
                return false;
            }

            //The XML document ends at the first null character.
            int bufferLength = xmpData.Length;
            for (int i = 0; i < bufferLength; i++)
            {
                if (xmpData[i] == 0)
                {
                    bufferLength = i;
                    break;
                }
            }


            using (MemoryStream stream = new MemoryStream(xmpData, 0, bufferLength))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // A packet containing a DTD throws here. The exception reaches the catch in the
                // public load methods.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    mDocXmp = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                }
            }

            // Custom properties are rebuilt from the loaded document, replacing anything set
            // before loading. Reset does not clear this container.
            mNokiaImagingXmpContainer = new NokiaImagingXmpContainer(NsNokia, mDocXmp.Descendants(NsRdf + "Description").Elements());

            List<PointOfInterest> pois = new List<PointOfInterest>();

            foreach (XElement item in mDocXmp.Descendants(NsMwg + "Regions").Elements(NsMwg + "RegionList").Elements(NsRdf + "Bag").Elements(NsRdf + "li"))
            {
                XElement area = item.Element(NsMwg + "Area");
                // x, y, Title and unit are required. A region without any of them throws and
                // aborts parsing of the whole packet.
                double poiX = Convert.ToDouble(area.Element(NsStArea + "x").Value, CultureInfo.InvariantCulture);
                double poiY = Convert.ToDouble(area.Element(NsStArea + "y").Value, CultureInfo.InvariantCulture);
                PointOfInterest poi = new PointOfInterest(item.Element(NsMwg + "Title").Value, poiX, poiY, 0, 0);

                XElement poiWElement = area.Element(NsStArea + "w");
                XElement poiHElement = area.Element(NsStArea + "h");
                // Width and height are optional and read only as a pair. A point stored with both
                // at zero is written without them, so it reads back as 0, 0.
                if (poiWElement != null && poiHElement != null)
                {
                    poi.W = Convert.ToDouble(area.Element(NsStArea + "w").Value, CultureInfo.InvariantCulture);
                    poi.H = Convert.ToDouble(area.Element(NsStArea + "h").Value, CultureInfo.InvariantCulture);
                }

                string normalizedUnit = item.Element(NsMwg + "Area").Element(NsStArea + "unit").Value;

                XElement extensions = item.Element(NsMwg + "Extensions");
                if (extensions != null)
                {
                    Dictionary<string, object> details = new Dictionary<string, object>();
                    foreach (XElement detail in extensions.Elements())
                    {
                        // Add throws on a repeated element name within one region's extensions.
                        details.Add(detail.Name.LocalName, detail.Value);
                    }

                    if (details.Count > 0)
                    {
                        poi.SetDetails(details);
                    }
                }

                pois.Add(poi);
            }

            // Replaces the list only after every region parsed. On an exception the earlier
            // PoiList stays.
            PoiList = pois;

            return true;
        }

        //  Creates new XMP document and stores relevant metadata before saving the whole XMP into XML (this is required when embedding XMP into the image).
        //  storeOnlyId stores only the Id detail of each Poi to keep the XMP small (APP1 segments are limited to 64 kB).
        private byte[] CreateNewXmp(bool storeOnlyId = false, byte[] xmpOld = null)
        {
            byte[] xmpReturnValue = null;
            try
            {
                //Check that original source xmp was not too big.

                XDocument docXmp = null;

                // Existing XMP is edited in place only when the packet is at most 16384 bytes.
                // Larger packets are discarded and a new document is built, dropping their other
                // content.
                if (xmpOld != null && xmpOld.Length <= 16384)
                {
                    try
                    {
                        // This is the loaded document itself, not a copy. The removals below also
                        // change mDocXmp, and the new Description is appended to it on every
                        // store.
                        docXmp = mDocXmp;

                        //  Previous PoiList is removed.
                        docXmp.Descendants(NsMwg + "Regions").Remove();

                        IEnumerable<XElement> rdfDescriptions = docXmp.Descendants(NsRdf + "Description").Elements();
                        // The query is copied before the removals, so removing an element does not
                        // end the walk early.
                        foreach (XElement rdfElement in rdfDescriptions.ToList())
                        {
                            if (rdfElement.Name.Namespace == NsNokia)
                            {
                                rdfElement.Remove();
                            }
                        }
                    }
                    catch
                    {
                        docXmp = null;
                    }
                }

                // If we don't have usable incoming XMP document, create a new one!
                if (docXmp == null)
                {
                    //NsXmp ("adobe:ns:meta/") is used to wrap the whole XMP in x:xmpmeta element.
                    //rdf:RDF element holds the whole metadata.
                    XNamespace NsXmpNs = "http://ns.adobe.com/xmp/";    // xmp namespace

                    // The new packet is a minimal x:xmpmeta wrapper containing one rdf:RDF, placed
                    // between xpacket processing instructions.
                    docXmp = new XDocument(
                        new XProcessingInstruction("xpacket", "begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\""),
                        new XElement(NsXmp + "xmpmeta",
                            new XAttribute(XNamespace.Xmlns + "x", NsXmp),
                            // Start Rdf
                            new XElement(NsRdf + "RDF", 
                                new XAttribute(XNamespace.Xmlns + "rdf", NsRdf),
                                new XAttribute(XNamespace.Xmlns + "xmp", NsXmpNs)))
                        // End Rdf

                        // END XMPMeta!!
                        , new XProcessingInstruction("xpacket", "end=\"w\""));

                }

                //Create a new Rdf.Description element that defines the original XMP container to be serialized before saving the whole document into XML.
                XElement description = new XElement(NsRdf + "Description", new XAttribute(NsRdf + "about", ""));

                //Add namespaces to this inner Rdf:Description.
                description.Add(new XAttribute(XNamespace.Xmlns + "stDim", NsStdim));
                description.Add(new XAttribute(XNamespace.Xmlns + "stArea", NsStArea));
                description.Add(new XAttribute(XNamespace.Xmlns + "mwg-rs", NsMwg));
                description.Add(new XAttribute(XNamespace.Xmlns + "Nokia", NsNokia));

                //  Area is drawn "from top-left to bottom-right" --> link to an image/object on screen!  (This is an important fact, remember it!)

                //  Poi list is not necessarily empty, good to check that
                if (PoiList != null && PoiList.Count > 0)
                {
                    //Create Region element and namespace that contains applied to dimensions attribute. All other Poi attributes are inside RegionList element.
                    XElement region = new XElement(NsMwg + "Regions", new XAttribute(NsRdf + "parseType", "Resource"));
                    // Region coordinates are normalized. The applied-to dimensions record the
                    // pixel size they are relative to, and are taken from the current SOF.
                    region.Add(new XElement(NsMwg + "AppliedToDimensions", new XAttribute(NsStdim + "w", mJpegMarkerSet.Width), new XAttribute(NsStdim + "h", mJpegMarkerSet.Height), new XAttribute(NsStdim + "unit", "pixel")));

                    //Create region list containing Poi's as Bag element
                    XElement regionList = new XElement(NsMwg + "RegionList");
                    XElement bag = new XElement(NsRdf + "Bag");
                    int index = 0;

                    foreach (PointOfInterest poi in PoiList)
                    {
                        // Create XML element for PoI.
                        XElement element = new XElement(NsRdf + "li",
                            new XAttribute(NsRdf + "parseType", "Resource"));

                        // Create children to the Poi element, basic mandatory legacy stuff
                        element.Add(new XElement(NsMwg + "Title", poi.Title));

                        // Both zero means a point rather than an area, so w and h are omitted.
                        // This matches ParseXmp, which reads them only when both are present.
                        if (poi.W == 0 && poi.H == 0)
                        {
                            element.Add(new XElement(NsMwg + "Area",
                            new XAttribute(NsRdf + "parseType", "Resource"),
                            new XElement(NsStArea + "x", Convert.ToString(poi.X, CultureInfo.InvariantCulture)),
                            new XElement(NsStArea + "y", Convert.ToString(poi.Y, CultureInfo.InvariantCulture)),
                            new XElement(NsStArea + "unit", "normalized")));
                        }
                        else
                        {
                            element.Add(new XElement(NsMwg + "Area",
                                new XAttribute(NsRdf + "parseType", "Resource"),
                                new XElement(NsStArea + "x", Convert.ToString(poi.X, CultureInfo.InvariantCulture)),
                                new XElement(NsStArea + "y", Convert.ToString(poi.Y, CultureInfo.InvariantCulture)),
                                new XElement(NsStArea + "w", Convert.ToString(poi.W, CultureInfo.InvariantCulture)),
                                new XElement(NsStArea + "h", Convert.ToString(poi.H, CultureInfo.InvariantCulture)),
                                new XElement(NsStArea + "unit", "normalized")));
                        }

                        //  Poi extensions that are used with xml name space
                        if (poi.ContainsDetails())
                        {
                            //We must not have too much data because of the 64 kb (65500) limit for APP1 segments
                            XElement extensions = new XElement(NsMwg + "Extensions",
                            new XAttribute(NsRdf + "parseType", "Resource"));

                            if (storeOnlyId)
                            {
                                string strPoiId = "Id";
                                // GetDetail must return a value for "Id" whenever details exist. A
                                // missing Id makes ToString throw, and the whole XMP creation then
                                // returns null.
                                string id = poi.GetDetail(strPoiId).ToString();
                                if (id != null)
                                {
                                    extensions.Add(new XElement(NsNokia + strPoiId, id));
                                }
                            }
                            else
                            {
                                //Store all key value pairs

                                foreach (KeyValuePair<String, Object> pair in poi.GetDetails())
                                {
                                    // Strings are stored as is. Other values are converted with
                                    // the invariant culture so numbers read back the same in any
                                    // locale.
                                    if (pair.Value.GetType() == Type.GetType("System.String"))  // We only allow String storages without internal casting
                                    {
                                        extensions.Add(new XElement(NsNokia + pair.Key, pair.Value));
                                    }
                                    else
                                    {
                                        extensions.Add(new XElement(NsNokia + pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
                                    }
                                }
                            }
                            element.Add(extensions);
                        }

                        //Add current poi element to the bag
                        bag.Add(element);
                        index++;

                        // At most 64 POIs are stored.
                        if (index >= 64)
                        {
                            break;
                        }
                    }

                    //Add bag element to the region list and region to the actual description element that has namespaces.
                    regionList.Add(bag);
                    region.Add(regionList);
                    description.Add(region);
                }

                // Put the custom properties into the description element.
                if (mNokiaImagingXmpContainer != null)
                {
                    mNokiaImagingXmpContainer.AddDataToXmlDescriptionElement(description);
                }
                // The first rdf:RDF receives the description, both in new documents and in loaded
                // ones.
                docXmp.Descendants(NsRdf + "RDF").First().Add(description);

                byte[] serializedBytes = System.Text.Encoding.UTF8.GetBytes(docXmp.ToString(SaveOptions.DisableFormatting));
                int length = serializedBytes.Length;

                //Might fail because of too large segment length.
                if (length <= 64000)
                {
                    xmpReturnValue = serializedBytes;
                }
            }
            catch
            {
                //Old Xmp document will be used if we return null.
                Error("XMP Metadata could not be created");
                xmpReturnValue = null;
            }

            return xmpReturnValue;
        }

        private bool ExtractMetaData(byte[] data, MetaDataType RequestedMetaDataType = MetaDataType.Exif | MetaDataType.Xmp)
        {
            // The buffer must start with FF D8, because the marker scan begins at index 2.
            if (data == null || data.Length <= 2 || data[0] != BYTE_MASK || data[1] != JPEG_MARKER_SOI)        // Source is empty or corrupt
            {
                return false;
            }
            JpegMarkerSet jpegMarkerSet = new JpegMarkerSet(data);

            if (jpegMarkerSet.Success == true)
            {
                if ((RequestedMetaDataType & MetaDataType.Exif) != 0)
                {
                    if (jpegMarkerSet.ExifExists)
                    {
                        //Exif metadata exists, create Exif object out of the image.
                        OffsetAndLength exifOffsetAndLength = jpegMarkerSet.GetOffsetAndLength(MetaDataType.Exif);

                        // The Exif object gets the whole buffer plus the segment's offset and
                        // length.
                        mExif = new Exif(data, exifOffsetAndLength.Offset, exifOffsetAndLength.Length);

                        // The byte order is kept so GetIFDValue can reorder rational values later.
                        mByteOrder = (TiffByteOrder)mExif.ByteOrder;
                    }
                }

                if ((RequestedMetaDataType & MetaDataType.Xmp) != 0)
                {
                    if (jpegMarkerSet.XmpExist)
                    {
                        //Xmp metadata exists.
                        OffsetAndLength xmpOffsetAndLength = jpegMarkerSet.GetOffsetAndLength(MetaDataType.Xmp);

                        bool bSucceeded = CopyXmpData(out mXmpByteArray, xmpOffsetAndLength.Offset, xmpOffsetAndLength.Length, jpegMarkerSet.mXmpIdentifierLength);
                        if (bSucceeded)
                        {
                            ParseXmp(ref mXmpByteArray);
                        }
                    }
                }
                // The marker set is stored only on success, so Width, Height and the store methods
                // see the last image that parsed.
                mJpegMarkerSet = jpegMarkerSet;
                return true;
            }
            return false;
        }

        //  Creates a new Exif object from the Exif metadata of the given image data.
        private Exif ExtractExif(byte[] data)
        {
            if (data == null || data.Length <= 2 || data[0] != BYTE_MASK || data[1] != JPEG_MARKER_SOI)        // Source is empty or corrupt
            {
                return null;
            }

            JpegMarkerSet jpegMarkerSet = new JpegMarkerSet(data);

            Exif exif = null;

            // Used when new image data replaces the old, so only Exif is read and the XMP fields
            // are left alone.
            if (jpegMarkerSet.Success == true && jpegMarkerSet.ExifExists)   //Exif metadata exists.
            {
                OffsetAndLength exifOffsetAndLength = jpegMarkerSet.GetOffsetAndLength(MetaDataType.Exif);

                //Create new Exif instance that contains the Exif metadata of the image.
                exif = new Exif(data, exifOffsetAndLength.Offset, exifOffsetAndLength.Length);
            }

            return exif;
        }
    }
}
