using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Device.Location;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;

namespace MediaMetadata
{
    /// <summary>
    /// PngImage contains PNG Image metadata acessors. Depends on WinPRT.
    /// </summary>
    public class PngImage : BaseMedia
    {
        private bool disposed;
        private WinPRT.LibraryPng m_libraryPng;

        /// <summary>Initializes a new instance of the PngImage class</summary>
        /// <param name="filePath">path to PNG image file in Uri format. e.g. "isostore:/a/you/image.png" or 
        ///                        "ms-appdata:///local/.../image.png". Doesn't support internet paths.</param>
        /// <exception cref="ArgumentException"> When file loading error occurs. </exception>
        /// <example><code>  
        ///     using (PngImage png = new PngImage(imagePath))
        ///     {
        ///         Dictionary<string, string> pngProperties = 
        ///             png.GetMetadata(WinPRT.Chunk.tEXt) as Dictionary<string, string>;
        ///         string appInfo;
        ///         pngProperties.TryGetValue("Software", out appInfo);
        ///     
        ///         Dictionary<TimeStampType, DateTime> ts = png.GetTimeStamps();
        ///     
        ///         Size imageSize = png.GetDimensions();
        ///     }
        /// </code></example>
        public PngImage(string filePath)
            : base(filePath)
        {
            // Construction fails for any file the base class did not identify as PNG.
            if (!initialize())
            {
                throw new ArgumentException("Unable to load image file!", "filePath: " + filePath);
            }
        }

        /// <summary>
        /// Gets the PNG chunk data. For convenience chunk tEXt is converted to Dictionary<string, string> and IHDR returns an int array.
        /// </summary>
        /// <param name="chunk">The chunk id to retrieve data for.</param>
        /// <returns>a chunk id object (e.g. Dictionary<string, string> for chunk tEXt) or null.</returns>
        public object GetMetadata(WinPRT.Chunk chunk)
        {
            object result;

            switch (chunk)
            {
                case WinPRT.Chunk.tEXt:
                    {
                        // The tEXt case always returns a dictionary, possibly empty, so callers
                        // can cast without a null check.
                        result = new Dictionary<string, string>();
                        string chunktEXt = m_libraryPng.GetKeywords();
                        // The keyword string holds entries separated by '|', each written as
                        // key¤value; blank entries are skipped.
                        string[] strKeywordsSplit = chunktEXt.Split(new char[] { '|' });
                        for (int i = 0; i < strKeywordsSplit.Length; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(strKeywordsSplit[i]))
                            {
                                // An entry without '¤' yields one element, so KeyValue[1] throws;
                                // a repeated key makes Add throw, so duplicate keywords fail the
                                // whole read.
                                string[] KeyValue = strKeywordsSplit[i].Split(new char[] { '¤' });
                                ((Dictionary<string, string>)result).Add(KeyValue[0], KeyValue[1]);
                            }
                        }
                        break;
                    }

                case WinPRT.Chunk.IHDR:
                    // IHDR is requested by id 0, not by its enum value, so the native library's
                    // zero id is relied on here.
                    result = m_libraryPng.GetMetadata((int)WinPRT.Chunk.IHDR);
                    break;

                case WinPRT.Chunk.tIME:
                    result = m_libraryPng.GetMetadata((int)WinPRT.Chunk.tIME);
                    break;

                // Other chunks are passed through by their enum value and the native result is
                // returned uncast, which may be null.
                default:
                    result = m_libraryPng.GetMetadata((int)chunk);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Sets the PNG chunk data. Call WriteStream to output library changes.
        /// </summary>
        /// <param name="chunk">The chunk id to set data for. Only Chunk.tIME is supported.</param>
        /// <param name="value">The object to set the chunk data with.</param>
        /// <returns>true or false indications a successful set or not.</returns>
        public bool SetMetadata(WinPRT.Chunk chunk, object value)
        {
            bool result = false;

            switch (chunk)
            {
                case WinPRT.Chunk.tIME:
                    // The value must be a DateTime; any other type throws InvalidCastException
                    // here rather than returning false.
                    result = SetTimeStamps(TimeStampType.PngOriginal, (DateTime)value);
                    break;
                default:
                    // Unsupported chunks are forwarded with an empty payload, so the result is
                    // whatever the native library reports for no data.
                    int[] bytes = { /* not supported */};
                    result = m_libraryPng.SetMetadata((int)chunk, bytes);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Gets the GPS position from PNG meta data if available.
        /// </summary>
        /// <returns>GeoCoordinate struct if the position is found or NaN values.</returns>
        public override GeoCoordinate GetGPSLocation()
        {
            string gpsValue;
            GeoCoordinate returnValue = new GeoCoordinate(Double.NaN, Double.NaN, Double.NaN);
            // The GPS position lives in the Comment keyword as GPS:latitude:longitude:altitude,
            // the same layout SetGPSLocation writes.
            Dictionary<string, string> cTextProperties = (Dictionary<string, string>)GetMetadata(WinPRT.Chunk.tEXt);
            if (cTextProperties.TryGetValue(TextKeyword.Comment.ToString(), out gpsValue))
            {
                string[] gps = gpsValue.Split(new char[] { ':' });
                // Exactly four fields are required, so a comment holding extra ':' characters is
                // ignored and NaN is returned.
                if (gps.Length == 4 && gps[0] == "GPS")
                {
                    // The numbers are written and read in the invariant culture.
                    returnValue = new GeoCoordinate(
                                        Double.Parse(gps[1], CultureInfo.InvariantCulture),
                                        Double.Parse(gps[2], CultureInfo.InvariantCulture),
                                        Double.Parse(gps[3], CultureInfo.InvariantCulture));
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Sets the GPS location into the PNG meta data comment. 
        /// GPS location data layout data1¤GPS:latitude:longitude:altitude
        /// </summary>
        /// <param name="geoCoordinate">Position to set, latitude/longitude/altitude</param>
        /// <returns>true or false if the position is set or not.</returns> 
        public override bool SetGPSLocation(GeoCoordinate geoCoordinate = null)
        {
            if (geoCoordinate == null)
            {
                // A null argument falls back to the base class location, so the caller may omit
                // the position.
                geoCoordinate = getLocationProperty();
            }

            // Writes the Comment keyword as Comment¤GPS:lat:lon:alt, e.g.
            // Comment¤GPS:60.17:24.94:12.
            m_libraryPng.SetKeywords(TextKeyword.Comment.ToString() + "¤" + "GPS"
                                            + ":" + geoCoordinate.Latitude.ToString(CultureInfo.InvariantCulture) + ":" + geoCoordinate.Longitude.ToString(CultureInfo.InvariantCulture)
                                            + ":" + geoCoordinate.Altitude.ToString(CultureInfo.InvariantCulture));
            if (AutoTimeStamp)
            {
                SetTimeStamps(TimeStampType.PngOriginal, DateTime.UtcNow);
            }
            return true;
        }

        /// <summary>
        /// Sets the GPS location into the PNG meta data comment. 
        /// GPS location data layout data1¤GPS:latitude:longitude:altitude
        /// </summary>
        /// <param name="latitude">latitude double</param>
        /// <param name="longitude">longitude double</param>
        /// <param name="altitude">altitude double</param>
        /// <returns>true or false if the position is set or not.</returns>
        public override bool SetGPSLocation(double latitude, double longitude, double altitude)
        {
            GeoCoordinate geoCoordinate = new GeoCoordinate(latitude, longitude, altitude);
            return SetGPSLocation(geoCoordinate);
        }

        /// <summary>
        /// Gets the PNG file image dimensions.
        /// </summary>
        /// <returns>Size: width and height of the image</returns>
        public Size GetDimensions()
        {
            // IHDR data holds width in element 0 and height in element 1; a null result leaves the
            // size at 0 by 0.
            int[] ihdr = (int[])GetMetadata(WinPRT.Chunk.IHDR);
            Size imageSize = new Size(0, 0);
            if (ihdr != null)
            {
                imageSize.Width = ihdr[0];
                imageSize.Height = ihdr[1];
            }
            return imageSize;
        }

        /// <summary>
        /// Gets the PNG file time stamps.
        /// </summary>
        /// <returns>Dictionary<TimeStampType, DateTime> all time stamps</returns>
        public override Dictionary<TimeStampType, DateTime> GetTimeStamps()
        {
            Dictionary<TimeStampType, DateTime> timeStamps = new Dictionary<TimeStampType, DateTime>();
            int[] tIMEchunk = (int[])GetMetadata(WinPRT.Chunk.tIME); // modified time
            // A year of zero or less marks an absent or unset tIME chunk, and DateTime would
            // reject it anyway.
            if (tIMEchunk != null && tIMEchunk[0] > 0)
            {
                // The six fields are year, month, day, hour, minute, second, matching the order
                // SetTimeStamps writes.
                DateTime createTime = new DateTime(tIMEchunk[0], tIMEchunk[1], tIMEchunk[2],
                                                     tIMEchunk[3], tIMEchunk[4], tIMEchunk[5]);
                timeStamps.Add(TimeStampType.PngOriginal, createTime);
            }
            return timeStamps;
        }

        /// <summary>
        /// Sets the PNG file time stamps. At the moment only:
        /// PngOriginal timestamp is supportted. 
        /// </summary>
        /// <param name="timeStampType">type to set</param>
        /// <param name="dateTime">UTC time to set to</param>
        /// <returns>true or false depending if the set was successful or not.</returns> 
        public override bool SetTimeStamps(TimeStampType timeStampType, DateTime dateTime = default(DateTime))
        {
            bool result = false;
            // default(DateTime) equals MinValue, so omitting the argument stamps the current UTC
            // time.
            if (dateTime.Equals(DateTime.MinValue))
            {
                dateTime = DateTime.UtcNow;
            }

            // Only whole seconds are stored; e.g. 2013-05-04 10:20:30.9 becomes { 2013, 5, 4, 10,
            // 20, 30 }.
            int[] arrDateTime = { dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second };
            // Only PngOriginal is written; every other type leaves the file unchanged and returns
            // false.
            if (timeStampType == TimeStampType.PngOriginal)
            {
                // PNG time.chunk == tIME 
                result = m_libraryPng.SetMetadata((int)WinPRT.Chunk.tIME, arrDateTime);
            }

            return result;
        }

        /// <summary>
        /// Gets the creator application meta data info of the PNG image.
        /// </summary>
        /// <returns>string or null if the application info is not present.</returns> 
        public string GetApplicationInfo()
        {
            string application;
            Dictionary<string, string> cTextProperties = (Dictionary<string, string>)GetMetadata(WinPRT.Chunk.tEXt);
            // A missing Software keyword leaves application null, which is returned as is.
            cTextProperties.TryGetValue(TextKeyword.Software.ToString(), out application);
            return application;
        }

        /// <summary>
        /// Sets the creator application meta data information of the PNG image. 
        /// </summary>
        /// <param name="applicationName">string name of the app e.g. :"Nokia Imaging Lib"</param>
        /// <param name="version">Version 3 unit number e.g.: 3.0.1  </param>
        /// <param name="guid">Globaly Unique Identifier this apps version</param>
        /// <returns>true or false if the application info is set or not.</returns> 
        public bool SetApplicationInfo(string applicationName, Version version, Guid guid)
        {
            return SetApplicationInfo(applicationName, version.ToString(), guid.ToString());
        }
        /// <summary>
        /// Sets the creator application meta data information of the PNG image. 
        /// </summary>
        /// <param name="appName">string name of the app e.g. :"Nokia Imaging Lib"</param>
        /// <param name="version">Version 3 unit number e.g.: 3.0.1 </param>
        /// <param name="guid">Globaly Unique Identifier this apps version</param>
        /// <returns>true or false if the application info is set or not.</returns> 
        public bool SetApplicationInfo(string appName, string version, string guid)
        {
            // Stored as name:version:guid under the Software keyword; a ':' inside the name breaks
            // that field split.
            string appMeta = appName + ":" + version + ":" + guid;
            m_libraryPng.SetKeywords(TextKeyword.Software.ToString() + "¤" + appMeta);
            if (AutoTimeStamp)
            {
                SetTimeStamps(TimeStampType.PngOriginal, DateTime.UtcNow);
            }

            return true;
        }

        /// <summary>
        /// Sets the PNG image keywords. The <string,string> pair keywords
        /// of the PNG standard include:
        ///  Title
        ///  Author
        ///  Description
        ///  Copyright  
        ///  Creation time
        ///  Software
        ///  Disclaimer
        ///  Warning
        ///  Source
        ///  Comment
        /// Underscores in keys are replaced by spaces.
        /// Call WriteStream to output library changes.
        /// </summary>
        /// <param name="keywords">keyword + value</param>
        /// <returns>true or false if the operation was successful</returns>
        public bool SetKeywords(Dictionary<string, string> keywords)
        {
            string keywordList = "";
            foreach (KeyValuePair<string, string> keyword in keywords)
            {
                // Underscores become spaces so enum names such as Creation_Time map to the PNG
                // keyword "Creation Time".
                keywordList += keyword.Key.Replace('_', ' ') + "¤" + keyword.Value + "|";
            }
            if (keywordList.Length > 0)
            {
                // Drops the trailing '|' separator; an empty dictionary leaves an empty string.
                keywordList = keywordList.Remove(keywordList.Length - 1, 1);
            }
            // The time stamp is set before the keywords, so the keyword result alone decides the
            // return value.
            if (AutoTimeStamp)
            {
                SetTimeStamps(TimeStampType.PngOriginal, DateTime.UtcNow);
            }
            return m_libraryPng.SetKeywords(keywordList);
        }

        /// <summary>
        /// Commit all changes to the source file path.
        /// </summary>
        /// <param name="imagePath">path to the file. If null or empty the source file is overwritten.</param>
        /// <returns>true or false if the file was written successfuly</returns>
        public override bool WriteStream(string imagePath = "")
        {   // base implementation is async.. this is sequential 
            // Null or empty overwrites the source file; the save runs synchronously.
            if (String.IsNullOrEmpty(imagePath))
            {
                imagePath = m_filePath;
            }
            return m_libraryPng.Save(imagePath);
        }

        public override Task<bool> WriteStreamAsync(string imagePath = "")
        {
            return Task.Run(() => WriteStream(imagePath));
        }

        private bool initialize()
        {
            // The base stream is released before the native library opens the same path, which
            // needs the file free.
            m_fileStream.Dispose();
            m_fileStream.Close();
            m_fileStream = null;

            // The file type is determined by the base class from the already loaded file; only PNG
            // creates the library.
            if (Filetype.Equals(FileType.PNG))
            {
                m_libraryPng = new WinPRT.LibraryPng(m_filePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Releases the PNG library and the base resources.
        /// </summary>
        /// <param name="disposing">bool indicating if the construction is disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // Guards against closing the native library twice when Dispose is called repeatedly.
            if (disposed) return;

            // Free any other managed objects here. 
            if (m_libraryPng != null)
            {
                // The native library is closed regardless of the disposing flag.
                m_libraryPng.Close();
                m_libraryPng = null;
            }

            disposed = true;

            base.Dispose(disposing);
        }
    }
}
