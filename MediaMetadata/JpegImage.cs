using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using MetaDataLibrary;
using Windows.Storage;

namespace MediaMetadata
{
    /// <summary>
    /// This function wraps a reader and writer for JPEG images with associated metadata in the header.
    /// </summary>
    /// 
    /// Currently only supports 8-bit precision pixel components.
    /// 
    public partial class JpegImage : BaseMedia
    {
        private bool disposed = false;
        private MetaDataLib m_metaDataLib;
        private bool m_canWrite;

        #region Constructor

        /// <summary>
        /// JPEG Image constructor that creates an image object for furthur processing.
        /// </summary>
        /// <example>
        /// <code>
        /// jpeg = new JpegImage("public/images/test.jpg");
        /// </code>
        /// </example>
        /// <param name="filePath">Path of the image file</param> The full path can also be specified
        /// <param name="canWrite">A boolean `true` creates a new image, otherwise it opens the original image</param>
        ///, as it will be used to write a new image.
        /// <exception cref="System.ArgumentException">Thrown when <paramref name="filePath"/> is null or empty,</exception> uable to open the image.
        public JpegImage(string filePath, bool canWrite = false) : base(filePath)
        {
            // Rejects anything that initialize refuses: a file type outside the JPEG family, or a
            // load that MetaDataLib reports as failed.
            if (!initialize(canWrite))
            {
                throw new ArgumentException("Unable to load image file!", "filePath: " + filePath);
            }
        }

        #endregion

        #region Metadata

        /// <summary>
        /// Return a struct containing all the values that have been tagged on to the image.
        /// Please read Exif 2.21 for details on the metadata and Exif format
        /// http://www.exif.org/Exif2-2.PDF
        /// </summary>
        /// <example>
        /// This example shows how to extract the metadata from the image.
        /// <code>
        /// JpegProperties prop = jpeg.GetMetadata();
        /// </code>
        /// 
        /// With default interface function, e.g. 
        /// DateTimeOriginal: object date = jpeg.GetMetadata(ExifLibrary.ExifTag.DateTimeOriginal);
        /// Before using DateTime object, 
        /// string date = (string)jpeg.GetMetadata(ExifLibrary.ExifTag.DateTimeOriginal);
        /// Convert.ToDateTime(date.Substring(0, 10).Replace(':', '/') + date.Substring(10));
        /// </example>
        /// <returns>A class `JpegProperties` containing the metadata</returns>
        public JpegProperties GetMetadata()
        {
            // Fields are filled in order inside one try, so the first tag that is missing or of an
            // unexpected type stops the rest, and every later field keeps its default value.
            JpegProperties prop = new JpegProperties();
            try
            {
                prop.Title = Filename;
                prop.Filetype = Filetype;
                prop.Filesize = Filesize;

                // Each cast assumes MetaDataLib returns the exact boxed type; an unboxing mismatch
                // throws InvalidCastException, which the catch below swallows.
                prop.PixelXDimension = (ushort)GetMetadata(ExifLibrary.ExifTag.PixelXDimension);
                prop.PixelYDimension = (ushort)GetMetadata(ExifLibrary.ExifTag.PixelYDimension);

                // Exif ASCII values carry a trailing NUL terminator, so NULs become spaces and are
                // then trimmed away.
                prop.CameraMake = ((string)GetMetadata(ExifLibrary.ExifTag.Make)).Replace('\0', ' ').Trim();
                prop.CameraModel = ((string)GetMetadata(ExifLibrary.ExifTag.Model)).Replace('\0', ' ').Trim();
                prop.Orientation = (ushort)GetMetadata(ExifLibrary.ExifTag.Orientation);
                // Rational tags come back as raw bytes, with numerator and denominator each held
                // in four bytes; see the Rational constructor.
                prop.XResolution = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.XResolution));
                prop.YResolution = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.YResolution));
                prop.ResolutionUnit = (ushort)GetMetadata(ExifLibrary.ExifTag.ResolutionUnit);
                prop.Software = ((string)GetMetadata(ExifLibrary.ExifTag.Software)).Replace('\0', ' ').Trim();
                prop.YCbCrPositioning = (ushort)GetMetadata(ExifLibrary.ExifTag.YCbCrPositioning);

                prop.ExposureTime = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.ExposureTime));
                prop.FNumber = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.FNumber));
                prop.ApertureValue = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.ApertureValue));
                prop.DigitalZoomRatio = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.DigitalZoomRatio));
                prop.ISOSpeedRatings = (ushort)GetMetadata(ExifLibrary.ExifTag.ISOSpeedRatings);
                prop.MeteringMode = (ushort)GetMetadata(ExifLibrary.ExifTag.MeteringMode);
                prop.LightSource = (ushort)GetMetadata(ExifLibrary.ExifTag.LightSource);
                prop.Flash = (ushort)GetMetadata(ExifLibrary.ExifTag.Flash);
                prop.DateTimeOriginal = ((string)GetMetadata(ExifLibrary.ExifTag.DateTimeOriginal)).Replace('\0', ' ').Trim();
                prop.DateTimeDigitized = ((string)GetMetadata(ExifLibrary.ExifTag.DateTimeDigitized)).Replace('\0', ' ').Trim();
                prop.ColorSpaceInformation = (ushort)GetMetadata(ExifLibrary.ExifTag.ColorSpace);
                prop.SceneCaptureType = (ushort)GetMetadata(ExifLibrary.ExifTag.SceneCaptureType);
                prop.ExposureMode = (ushort)GetMetadata(ExifLibrary.ExifTag.ExposureMode);
                prop.WhiteBalance = (ushort)GetMetadata(ExifLibrary.ExifTag.WhiteBalance);
                prop.ShutterSpeedValue = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.ShutterSpeedValue));
                prop.ExposureBiasValue = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.ExposureBiasValue));

                // The version tag is read as a uint and split back into its four bytes in platform
                // byte order; JpegProperties.ToString reverses them for display.
                prop.ExifVersion = BitConverter.GetBytes((uint)GetMetadata(ExifLibrary.ExifTag.ExifVersion));
                prop.FlashPixVersion = BitConverter.GetBytes((uint)GetMetadata(ExifLibrary.ExifTag.FlashpixVersion));

                prop.MakerNote = (byte[])GetMetadata(ExifLibrary.ExifTag.MakerNote);
                prop.UserComment = ((string)GetMetadata(ExifLibrary.ExifTag.UserComment)).Replace('\0', ' ').Trim();
                prop.XPComment = (byte[])GetMetadata(ExifLibrary.ExifTag.XPComment);
                prop.Padding = (byte[])GetMetadata(ExifLibrary.ExifTag.Padding);

                // The Title, Filetype and Filesize fields set above survive even if every tag
                // lookup fails.
                prop.OffsetSchema = (int)GetMetadata(ExifLibrary.ExifTag.OffsetSchema);

                prop.GPSVersionID = (string)GetMetadata(ExifLibrary.ExifTag.GPSVersionID);
                prop.GPSLatitudeRef = ((string)GetMetadata(ExifLibrary.ExifTag.GPSLatitudeRef)).Replace('\0', ' ').Trim();
                prop.GPSLongitudeRef = ((string)GetMetadata(ExifLibrary.ExifTag.GPSLongitudeRef)).Replace('\0', ' ').Trim();
                prop.GPSAltitudeRef = (uint)GetMetadata(ExifLibrary.ExifTag.GPSAltitudeRef);
                // GPS latitude and longitude are three rationals (degrees, minutes, seconds),
                // which Rational folds into one decimal-degree value.
                prop.GPSLatitude = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.GPSLatitude));
                prop.GPSLongitude = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.GPSLongitude));
                prop.GPSAltitude = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.GPSAltitude));
            }
            catch (Exception)
            {
                // Ignore the meta that does not exist
            }

            return prop;
        }

        /// <summary>
        /// Return ExifTag data from the given ExifTag parameter.
        /// </summary>
        /// <example>
        /// This example shows how to extract the "Title" metadata from the image.
        /// <code>
        /// string title = (string)jpeg.GetMetadata(ExifLibrary.ExifTag.WindowsTitle);
        /// </code>
        /// </example>
        /// <param name="tag">ExifTag with ushort value object</param>
        /// <returns>Corresponded ExifTag value object</returns>
        public object GetMetadata(ExifLibrary.ExifTag tag)
        {
            // The returned value is dereferenced, so a tag with no value fails here with
            // NullReferenceException rather than returning null; callers such as GetMetadata()
            // rely on catching that.
            object prop = m_metaDataLib.GetIFDValue(tag);
            var type = prop.GetType();
            return prop;
        }

        /// <summary>
        /// Return a bool to check whether the adding of tag to image was successful or not.
        /// </summary>
        /// Any changes done on the values such as Datetime will be updated automatically but
        /// not the Gps values unless updated manually.
        /// 
        /// Should be called before writing the header values.
        /// 
        /// <example>
        /// This example shows how to add the "Title" metadata to the image.
        /// <code>
        /// bool success = jpeg.SetMetadata(ExifLibrary.ExifTag.WindowsTitle, "Nokia logo");
        /// </code>
        /// Without using SetGPSLocation function, e.g.
        /// bool success = jpeg.SetMetadata(ExifLibrary.ExifTag.GPSLatitude, dataLatitude);
        /// bool success = jpeg.SetMetadata(ExifLibrary.ExifTag.GPSLatitudeRef, dataLatitudeRef);
        /// bool success = jpeg.SetMetadata(ExifLibrary.ExifTag.GPSLongitude, dataLongitude);
        /// bool success = jpeg.SetMetadata(ExifLibrary.ExifTag.GPSLongitudeRef, dataLongitudeRef);
        /// bool success = jpeg.SetMetadata(ExifLibrary.ExifTag.GPSAltitude, dataAltitude);
        /// bool success = jpeg.SetMetadata(ExifLibrary.ExifTag.GPSAltitudeRef, dataAltitudeRef);
        /// </example>
        /// <param name="tag">ExifTag that contains the tag of the meta-data, e.g. ex. ExifLibrary.ExifTag.WindowsTitle.</param> The tag description can be found on the exif properties. 
        /// The value to be updated/added can be of different type depending on the tag, 
        /// e.g. ExifLibrary.ExifTag.Software "Nokia" - string, ExifLibrary.ExifTag.GPSAltitudeRef 0xA - ushort
        /// <param name="value">Object that is used to assign value to the tag.</param>
        /// <returns>`true` if the value is successfully added, otherwise `false`.</returns>
        public bool SetMetadata(ExifLibrary.ExifTag tag, object value)
        {
            // The digitized timestamp is refreshed only when the write succeeded, so a failed
            // SetMetadata leaves the timestamps untouched.
            bool ret = m_metaDataLib.SetIFDValue(tag, value);

            if (AutoTimeStamp)
            {
                if (ret)
                {
                    SetTimeStamps(TimeStampType.ExifDigitized);
                }
            }

            return ret;
        }

        #endregion

        #region GPS

        /// <summary>
        /// Return a struct containing GPS locations, Latitude, Longitude, Altitude.
        /// </summary>
        /// <example>
        /// <code>
        /// GeoCoordinate loc = jpeg.GetGPSLocation();
        /// </code>
        /// </example>
        /// <returns>A class `GeoCoordinate` containing the GPS locations</returns>
        public override GeoCoordinate GetGPSLocation()
        {
            // A missing GPS tag throws here, since GetMetadata dereferences the value; no default
            // location is returned.
            Rational lat = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.GPSLatitude));
            Rational lon = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.GPSLongitude));
            Rational alti = new Rational((byte[])GetMetadata(ExifLibrary.ExifTag.GPSAltitude));

            // MetaDataLib applies the reference tags (N/S, E/W, above or below sea level). Without
            // a GPS position the rationals above, as decimal degrees and metres, are returned.
            GeoCoordinate loc = m_metaDataLib.GetGPSLocation();

            return loc ?? new GeoCoordinate(lat, lon, alti);
        }

        /// <summary>
        /// Return a bool to check whether the adding of the values, latitude, longitude, and altitude
        /// to image was successful or not. Logs an error message if unsuccessful.
        /// </summary>
        /// <example>
        /// This example shows how to add the GPS locations metadata to the image.
        /// <code>
        /// jpeg.SetGPSLocation(60.26308335083333, 24.869649994999996, 154.747);
        /// </code>
        /// </example>
        /// <param name="geoCoordinate">`GeoCoordinate` containing the location</param> If the parameter is empty (default),
        /// then it automatically reads from the platform 'geolocator'
        /// And set the mode tagstamp with the current time
        /// <returns>`true` if the value is successfully added, otherwise `false`.</returns>
        public override bool SetGPSLocation(GeoCoordinate geoCoordinate = null)
        {
            // With no argument, the location comes from the platform through getLocationProperty.
            if (geoCoordinate == null)
            {
                // Get from platform
                geoCoordinate = getLocationProperty();
            }

            // Update tags
            // Pass GeoCoordinate to MetaDataLib and let MetaDataLib does the setup
            m_metaDataLib.SetGPSLocation(geoCoordinate);

            if (AutoTimeStamp)
            {
                // Updates only the Exif digitized time, to the current time, leaving the original
                // time unchanged.
                SetTimeStamps(TimeStampType.ExifDigitized);
            }

            // Always returns true; the result of MetaDataLib.SetGPSLocation is not checked.
            return true;
        }

        /// <summary>
        /// Return a bool to check whether the adding of the values, latitude, longitude, and altitude
        /// to image was successful or not. Logs an error message if unsuccessful.
        /// </summary>
        /// <param name="latitude">latitude</param>
        /// <param name="longitude">longitude</param>
        /// <returns>`true` if the value is successfully added, otherwise `false`.</returns>
        public override bool SetGPSLocation(double latitude, double longitude, double altitude)
        {
            GeoCoordinate geoCoordinate = new GeoCoordinate(latitude, longitude, altitude);

            SetGPSLocation(geoCoordinate);

            return true;
        }

        #endregion

        #region Timestamps

        /// <summary>
        /// Read the following timestamps
        /// TimeStampType.ExifOriginal;
        /// TimeStampType.ExifDigitized;
        /// TimeStampType.TiffDateTime;
        /// </summary>
        /// <returns>Dictionary that contains all the timestamps associated with the image.</returns>
        public override Dictionary<TimeStampType, DateTime> GetTimeStamps()
        {
            Dictionary<TimeStampType, DateTime> val = new Dictionary<TimeStampType, DateTime>();

            // Timestamps
            string dateTimeOriginal = (string)GetMetadata(ExifLibrary.ExifTag.DateTimeOriginal);
            string dateTimeDigitized = (string)GetMetadata(ExifLibrary.ExifTag.DateTimeDigitized);
            string tiffDateTime = (string)GetMetadata(ExifLibrary.ExifTag.DateTime);

            DateTime result;

            // Treats a value made only of NULs or blanks as absent, reported as DateTime.MinValue.
            if (string.IsNullOrWhiteSpace(dateTimeOriginal.Replace('\0', ' ')))
            {
                result = DateTime.MinValue;
            }
            else
            {
                // Exif stores "yyyy:MM:dd HH:mm:ss"; changing the colons in the date part only
                // gives "2013/09/10 14:05:00", which Convert.ToDateTime parses under the
                // invariant culture.
                result = Convert.ToDateTime(dateTimeOriginal.Substring(0, 10).Replace(':', '/') + dateTimeOriginal.Substring(10), CultureInfo.InvariantCulture);
            }
            val.Add(TimeStampType.ExifOriginal, result);

            if (string.IsNullOrWhiteSpace(dateTimeDigitized.Replace('\0', ' ')))
            {
                result = DateTime.MinValue;
            }
            else
            {
                result = Convert.ToDateTime(dateTimeDigitized.Substring(0, 10).Replace(':', '/') + dateTimeDigitized.Substring(10), CultureInfo.InvariantCulture);
            }
            val.Add(TimeStampType.ExifDigitized, result);

            if (string.IsNullOrWhiteSpace(tiffDateTime.Replace('\0', ' ')))
            {
                result = DateTime.MinValue;
            }
            else
            {
                result = Convert.ToDateTime(tiffDateTime.Substring(0, 10).Replace(':', '/') + tiffDateTime.Substring(10), CultureInfo.InvariantCulture);
            }
            val.Add(TimeStampType.TiffDateTime, result);

            return val;
        }

        /// <summary>
        /// Return `true` if the value is successfully added, otherwise `false`.
        /// Types of time stamps supported are: WindowsDateTime, ExifOriginal, ExifDigitized, TiffDateTime, Quicktime
        /// Currently supported only ExifOriginal, ExifDigitized and TiffDateTime
        /// </summary>
        /// <example>
        /// This example shows how to add the time stamp to the image.
        /// <code>
        /// string date = "9/10/2013 2:05:00 PM";
        /// bool success = jpeg.SetTimeStamps(MediaMetadata.TimeStampType.ExifOriginal, Convert.ToDateTime(date));
        /// </code>
        /// </example> 
        /// <param name="timeStampType">The type of the time stamp to be updated.</param>
        /// <param name="dateTime">DateTime to be added to the file</param>
        /// <returns>`true` if the value is successfully added, otherwise `false`.</returns>
        public override bool SetTimeStamps(TimeStampType timeStampType, DateTime dateTime = default(DateTime))
        {
            bool? ret = null;

            // A default or MinValue argument means "now", which lets SetTimeStamps(type) stamp the
            // current time.
            if (dateTime.Equals(DateTime.MinValue))
            {
                dateTime = DateTime.Now;
            }

            // The trailing NUL is the Exif ASCII terminator; the result is 20 bytes, e.g.
            // "2013:09:10 14:05:00\0".
            string datetime = dateTime.ToString("yyyy:MM:dd HH:mm:ss\0", CultureInfo.InvariantCulture); // Exif format 2.21 must
            var datetimeByte = System.Text.Encoding.UTF8.GetBytes(datetime);

            // TimeStampType is used as a flag set, with the low byte masked, so one call can
            // update several tags, e.g. ExifOriginal | ExifDigitized.
            if ((TimeStampType.ExifOriginal & timeStampType & TimeStampType.Mask) > 0)
            {
                ret = m_metaDataLib.SetIFDValue(ExifLibrary.ExifTag.DateTimeOriginal, datetimeByte);
            }
            if ((TimeStampType.ExifDigitized & timeStampType & TimeStampType.Mask) > 0)
            {
                // Success is ANDed with the earlier results, so any failing tag makes the overall
                // result false; a call that matches no flag returns false.
                ret = m_metaDataLib.SetIFDValue(ExifLibrary.ExifTag.DateTimeDigitized, datetimeByte) && (ret ?? true);
            }
            if ((TimeStampType.TiffDateTime & timeStampType & TimeStampType.Mask) > 0)
            {
                ret = m_metaDataLib.SetIFDValue(ExifLibrary.ExifTag.DateTime, datetimeByte) && (ret ?? true);
            }

            return ret ?? false;
        }

        #endregion

        #region Application Information
        /// <summary>
        /// Method that reads the application Information from the Image
        /// </summary>
        /// <returns>Dictionary of string, object value containing the application information </returns>
        public Dictionary<string, object> GetApplicationInfo()
        {
            // Always empty: JPEG here carries no application information.
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Method that sets the Application name, version and guid to the image.
        /// Not supported in JPEG.
        /// </summary>
        /// <example>
        /// This example shows how to add the application information to the image.
        /// <code>
        /// string guid = app.getAppGUID();
        /// bool success = jpeg.SetApplicationInfo(Constants.appName, Constants.version, guid);
        /// </code>
        /// </example>
        /// <param name="applicationName">A string containing the application name.</param>
        /// <param name="version">A string containing the Version number, in the format a.b.c Major.minor.build</param>
        /// <param name="guid">A string containing the GUID of the image.</param>
        /// <returns>`true` if the value is successfully added, otherwise `false`.</returns>
        public bool SetApplicationInfo(string applicationName, System.Version version, Guid guid)
        {
            return false;
        }

        /// <summary>
        /// Method that sets the Application name, version and guid to the image.
        /// Not Supported in JPEG
        /// </summary>
        /// <example>
        /// This example shows how to add the application information to the image.
        /// <code>
        /// string guid = app.getAppGUID();
        /// bool success = jpeg.SetApplicationInfo(Constants.appName, Constants.version, guid);
        /// </code>
        /// </example>
        /// <param name="appName">A string containing the application name.</param>
        /// <param name="version">A string containing the Version number, in the format a.b.c Major.minor.build</param>
        /// <param name="guid">A string containing the GUID of the image.</param>
        /// <returns>`true` if the value is successfully added, otherwise `false`.</returns>
        public bool SetApplicationInfo(string appName, string version, String guid)
        {
            return false;
        }

        #endregion

        #region ISO image standard ISO 16684-1

        /// <summary>
        /// Write the modified image object to file asynchronously
        /// </summary>
        /// <param name="imagePath">
        /// Path of the output image
        /// If empty then overwrites the original image
        /// </param>
        /// <returns>bool `true` if successful and `false` otherwise</returns>
        public override bool WriteStream(string imagePath = "")
        {
            FileStream fileStream = null;

            // Only the header was loaded without canWrite: writing it would cut the image.
            if (!m_canWrite)
                return false;

            // An empty path or the original path writes through the already open stream of this
            // file; any other path gets a newly created file.
            if (m_filePath.Equals(imagePath) || string.IsNullOrEmpty(imagePath))
            {
                fileStream = m_fileStream;
            }
            else
            {
                fileStream = File.Create(imagePath);
            }

            if (fileStream == null)
                return false;

            // The false flag is passed straight through to MetaDataLib; its meaning is defined
            // there.
            m_metaDataLib.StoreImageAndMetaData(fileStream, false);

            // Only a stream created here is disposed; m_fileStream stays owned by the base class
            // and is released by Dispose.
            if (fileStream != m_fileStream)
            {
                fileStream.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Write the modified image object to file asynchronously
        /// 
        /// This is an Asynchronous version of the function WriteStream
        /// </summary>
        /// <param name="imagePath">
        /// Path of the output image
        /// If empty then overwrites the original image
        /// </param>
        /// <returns>bool `true` if successful and `false` otherwise</returns>
        public async override Task<bool> WriteStreamAsync(string imagePath = "")
        {
            FileStream fileStream = null;

            if (!m_canWrite)
                return false;

            if (m_filePath.Equals(imagePath) || string.IsNullOrEmpty(imagePath))
            {
                fileStream = m_fileStream;
            }
            else
            {
                fileStream = File.Create(imagePath);
            }

            if (fileStream == null)
                return false;

            await m_metaDataLib.StoreImageAndMetaDataAsync(fileStream, false);

            if (fileStream != m_fileStream)
            {
                fileStream.Dispose();
                // Close after Dispose is harmless on a FileStream; a second release does nothing.
                fileStream.Close();
            }

            return true;
        }

        #endregion

        #region Debug

        /// <summary>
        /// Print all the values held in the header of the image
        /// </summary>
        /// <example>
        /// <code>
        /// jpeg.PrintTree();
        /// </code>
        /// </example>
        public void PrintTree()
        {
            m_metaDataLib.PrintTree();
        }

        #endregion

        private bool initialize(bool canWrite)
        {
            // HTTP and ADOBE are accepted alongside JPEG, EXIF and JFIF because they are JPEG
            // variants that MetaDataLib can parse.
            if (Filetype.Equals(FileType.JPEG) ||
                Filetype.Equals(FileType.EXIF) ||
                Filetype.Equals(FileType.JFIF) ||
                Filetype.Equals(FileType.HTTP) ||
                Filetype.Equals(FileType.ADOBE))
            {
                m_metaDataLib = new MetaDataLib();
                m_canWrite = canWrite;

                // canWrite loads the full image data as well as the metadata, which is needed to
                // write a new image out; otherwise only the header is read.
                bool ret = canWrite ? m_metaDataLib.LoadImageAndMetaData(m_fileStream) :
                            m_metaDataLib.LoadMetaData(m_fileStream);

                // A JPEG without Exif gets a minimal Exif block, built from the dimensions the
                // platform reports, so later tag reads and writes have somewhere to go.
                if (ret && !m_metaDataLib.HasExif())
                {
                    // Run under a thread for VM compatitbility
                    // Since Camera App image does not properly generate thumbnail CreateBasicExif function will fail
                    Task.Run(async () =>
                        {
                            StorageFile file = await StorageFile.GetFileFromPathAsync(m_filePath);
                            if (file != null)
                            {
                                var properties = await file.Properties.GetImagePropertiesAsync();

                                // Width and height are cut to ushort; any dimension above 65535
                                // wraps.
                                m_metaDataLib.CreateBasicExif("Media Metadata", (ushort)properties.Width, (ushort)properties.Height, 72);

                                var data = new byte[m_fileStream.Length];
                                // Rewinds before reading the whole file and again afterwards, so
                                // the stream is left at position zero for later writes.
                                m_fileStream.Seek(0, SeekOrigin.Begin);
                                // A single ReadAsync is relied on to fill the buffer, and the
                                // length is cast to int, which caps the file at 2 GB.
                                await m_fileStream.ReadAsync(data, 0, (int)m_fileStream.Length);
                                m_fileStream.Seek(0, SeekOrigin.Begin);
                                m_metaDataLib.LoadNewImageData(data);
                                // The whole image is loaded now, so it can be written.
                                m_canWrite = true;
                            }
                        }).Wait();
                }

                return ret;
            }
            else
            {
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Setting the flag first makes repeated Dispose calls do nothing; the metadata library
            // is just dropped, and the base class releases the stream.
            disposed = true;
            m_metaDataLib = null;
            base.Dispose(disposing);
        }
    }
}
