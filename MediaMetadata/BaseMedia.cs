/*
 * Opens a media file for read-write access, checks that its stream can read, seek and write, and
 * reads its leading bytes to pick a FileType. Subclasses implement the GPS, timestamp and write
 * operations on the open stream in m_fileStream, which is left at offset 0. A failed capability
 * check makes the constructor throw ArgumentException. Dispose, or the finalizer, releases the
 * stream once.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MediaMetadata
{
    public abstract class BaseMedia : IDisposable
    {
        private bool disposed = false;
        
        protected string m_filePath;
        /// <summary>
        /// Shared with subclasses and open from construction until Dispose sets it to null.
        /// </summary>
        protected FileStream m_fileStream;
        private bool m_autoTimeStamp;

        protected string Filename { get; private set; }
        public FileType Filetype { get; private set; }
        public long Filesize { get; private set; }
        public bool AutoTimeStamp {
            get { return m_autoTimeStamp; }
            set { m_autoTimeStamp = value; }
        }

        public BaseMedia(string filePath) {
            m_filePath = filePath;
            if (!initialize()) {
                throw new ArgumentException("Video file loading failed!", "filePath");
            }
        }

        public abstract GeoCoordinate GetGPSLocation();
        public abstract bool SetGPSLocation(GeoCoordinate geoCoordinate = null);
        public abstract bool SetGPSLocation(double latitude, double longitude, double altitude);

        public abstract Dictionary<TimeStampType, DateTime> GetTimeStamps();
        public abstract bool SetTimeStamps(TimeStampType timeStampType, DateTime dateTime);

        public abstract Task<bool> WriteStreamAsync(string mediaPath);
        public abstract bool WriteStream(string mediaPath);

        /// <summary>
        /// TryStart waits at most 1000 ms and its result is ignored, so whatever location the
        /// watcher holds then is returned. The watcher is disposed on return.
        /// </summary>
        protected GeoCoordinate getLocationProperty() {
            using GeoCoordinateWatcher watcher = new GeoCoordinateWatcher();
            watcher.TryStart(false, TimeSpan.FromMilliseconds(1000));
            return watcher.Position.Location;
        }

        private bool initialize() {
            // FileMode.Open throws if the file does not exist, so a missing path surfaces as that
            // exception rather than the ArgumentException.
            m_fileStream = new FileStream(m_filePath, FileMode.Open);
            if (!m_fileStream.CanRead || !m_fileStream.CanSeek || !m_fileStream.CanWrite) {
                return false;
            }

            // Only backslashes are split: "C:\dir\a.jpg" gives "a.jpg". A path with no backslash
            // has LastIndexOf -1, so the whole path is kept.
            Filename = m_filePath.Substring(m_filePath.LastIndexOf("\\") + 1);
            Filesize = m_fileStream.Length;

            Filetype = getFileType();

            return true;
        }

        private FileType getFileType() {
            FileType fileType = FileType.NONE;

            // PNG와 JPEG의 경우는 헤드정보를 따로 해석한다.
            byte[] head = new byte[16];
            m_fileStream.Seek(0, SeekOrigin.Begin);
            // On a file shorter than 16 bytes, the unread tail of head stays zero.
            m_fileStream.Read(head, 0, head.Length);
            m_fileStream.Seek(0, SeekOrigin.Begin);

            byte[] head8bytes = new byte[8];
            Array.Copy(head, 0, head8bytes, 0, 8);

            byte[] head4bytes = new byte[4];
            Array.Copy(head, 0, head4bytes, 0, 4);

            byte[] head4bytes42 = new byte[4];
            Array.Copy(head, 4, head4bytes42, 0, 4);

            byte[][] jpgHeads = new byte[][] {
                new byte[] {0xFF, 0xD8, 0xFF, 0xE0}
                , new byte[] {0xFF, 0xD8, 0xFF, 0xE1}
                , new byte[] {0xFF, 0xD8, 0xFF, 0xDB}
                , new byte[] {0xFF, 0xD8, 0xFF, 0xEE}
            };
            byte[] pngHead = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            byte[] ftypHead = new byte[] { 0x66, 0x74, 0x79, 0x70 };
            // Checks run in order: pngHead against bytes 0-7, any jpgHeads entry against bytes
            // 0-3, then ftypHead against bytes 4-7. No match returns NONE.
            if (pngHead.SequenceEqual(head8bytes)) {
                fileType = FileType.PNG;
            } else {
                int metricsfiletypeidx = 0;
                if (jpgHeads[0].SequenceEqual(head4bytes)
                    || jpgHeads[1].SequenceEqual(head4bytes)
                    || jpgHeads[2].SequenceEqual(head4bytes)
                    || jpgHeads[3].SequenceEqual(head4bytes)) {
                    metricsfiletypeidx = 6;
                } else if (ftypHead.SequenceEqual(head4bytes42)) {
                    metricsfiletypeidx = 8;
                } else {
                    return fileType;
                }
                // Five bytes from offset 6 after a jpgHeads match, or offset 8 after ftypHead,
                // name the type. For example, "abcd:" becomes "ABCD" after upper-casing, replacing
                // colons and nulls with spaces, and trimming.
                string s = Encoding.UTF8.GetString(head, metricsfiletypeidx, 5);
                // A first character code from 48 through 57 gets an underscore prefix before the
                // enum lookup.
                if (s[0] >= 48 && s[0] < 58) {
                    s = "_" + s;
                }
                // A zero byte at the offset means JPEG, with no enum lookup.
                if (s[0] == 0) {
                    fileType = FileType.JPEG;
                } else {
                    // The trimmed name, without the colon after an XMP segment's "http", must match
                    // a FileType member, or Enum.Parse throws ArgumentException out of the
                    // constructor.
                    fileType = (FileType)Enum.Parse(typeof(FileType), s.ToUpper().Replace('\0', ' ').Replace(':', ' ').Trim());
                }
            }

            return fileType;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Nulling m_fileStream leaves subclasses
        /// seeing null afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            if (m_fileStream != null) {
                m_fileStream.Dispose();
                m_fileStream.Close();
                m_fileStream = null;
            }

            disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~BaseMedia() {
            Dispose(false);
        }
    }
}
