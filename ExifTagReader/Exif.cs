using System;
using System.Device.Location;
using System.IO;
using MetaDataLibrary;

namespace ExifTagReader
{
    /// <summary>
    /// Reads the few EXIF values the app needs (GPS position, flash and orientation) from a JPEG
    /// file or its bytes, through MetaDataLib.
    /// </summary>
    public class Exif
    {
        /// <summary>
        /// An empty reader; Decode fills it from a file.
        /// </summary>
        public Exif()
        {
        }

        public Exif(string path)
        {
            Decode(path);
        }

        public Exif(byte[] jpeg)
        {
            using (var stream = new MemoryStream(jpeg, false))
            {
                Read(stream);
            }
        }

        /// <summary>
        /// True when the file could be opened and its metadata read.
        /// </summary>
        public bool FileOpenSucceeded { get; private set; }

        public bool LocationAvailable { get; private set; }

        public double Latitude { get; private set; }

        public double Longitude { get; private set; }

        public bool FlashTagExists { get; private set; }

        /// <summary>
        /// The EXIF Flash value; bit 0 tells whether the flash fired.
        /// </summary>
        public uint Flash { get; private set; }

        /// <summary>
        /// The EXIF orientation (1 to 8), or 0 when there is none.
        /// </summary>
        public int Orientation { get; private set; }

        /// <summary>
        /// Reads the values from the file at the path.
        /// </summary>
        public void Decode(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    Read(stream);
                }
            }
            catch (IOException)
            {
                FileOpenSucceeded = false;
            }
            catch (UnauthorizedAccessException)
            {
                FileOpenSucceeded = false;
            }
        }

        private void Read(Stream stream)
        {
            var metaData = new MetaDataLib();
            FileOpenSucceeded = metaData.LoadMetaData(stream);
            if (!FileOpenSucceeded || !metaData.HasExif())
            {
                return;
            }

            GeoCoordinate location = metaData.GetGPSLocation();
            LocationAvailable = location != null && !double.IsNaN(location.Latitude) && !double.IsNaN(location.Longitude);
            if (LocationAvailable)
            {
                Latitude = location.Latitude;
                Longitude = location.Longitude;
            }

            object flash = metaData.GetIFDValue(ExifLibrary.ExifTag.Flash);
            FlashTagExists = flash != null;
            if (FlashTagExists)
            {
                Flash = Convert.ToUInt32(flash);
            }

            Orientation = metaData.GetExifOrientation();
        }
    }
}
