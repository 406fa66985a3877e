/*
 * Exercises the media metadata readers and writers end to end on files that TestMedia builds in
 * memory and that are written to a temp folder. JPEG checks cover EXIF tags, GPS positions and
 * timestamps through JpegImage, ExifTagReader.Exif and MetaDataLib, including rewriting a file and
 * reopening it to read the values back. MP4 checks cover creation times, ISO 6709 style positions,
 * application info and uuid boxes through Mp4Video, and one PNG check covers text chunks, position
 * and time. Several tests switch the thread culture to one with other number or date formats and
 * restore it in a finally block, so stored values must not follow the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExifLibrary;
using MediaMetadata;
using Xunit;

namespace Tests
{
    public class MetadataTests
    {
        /// <summary>
        /// Fixed capture time passed to the generated camera JPEGs; read-back EXIF original times
        /// are compared against it.
        /// </summary>
        private static readonly DateTime Taken = new DateTime(2013, 9, 10, 14, 5, 0);

        /// <summary>
        /// Writes the bytes under the given name in the folder from TestMedia.TempFolder and
        /// returns the full path, overwriting any earlier file of that name.
        /// </summary>
        private static string Write(byte[] data, string name)
        {
            string path = Path.Combine(TestMedia.TempFolder(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void ReadJpegTagsGpsAndTimestamps()
        {
            // Orientation 6 and flash 1 are raw EXIF values and are read back unchanged below; the
            // negative longitude lies west of Greenwich and checks that the sign survives.
            string path = Write(TestMedia.CameraJpeg(Taken, 60.1699, -24.9384, orientation: 6, flash: 1), "camera.jpg");
            using (var jpeg = new JpegImage(path))
            {
                // EXIF ASCII values end in a null character, so the text is trimmed before
                // comparing; the same trim is used for every text tag below.
                Assert.Equal("TestCam", ((string)jpeg.GetMetadata(ExifTag.Make)).TrimEnd('\0'));
                Assert.Equal((ushort)6, jpeg.GetMetadata(ExifTag.Orientation));
                Assert.Equal(Taken, jpeg.GetTimeStamps()[TimeStampType.ExifOriginal]);
                Assert.Equal(FileType.EXIF, jpeg.Filetype);
                // The last argument compares to 4 decimal places rather than exactly.
                Assert.Equal(-24.9384, jpeg.GetGPSLocation().Longitude, 4);
            }

            // A second, separate reader parses the same file, so both readers must agree on
            // position, flash and orientation.
            var exif = new ExifTagReader.Exif(path);
            Assert.True(exif.FileOpenSucceeded && exif.LocationAvailable);
            Assert.Equal(60.1699, exif.Latitude, 4);
            Assert.Equal(-24.9384, exif.Longitude, 4);
            Assert.True(exif.FlashTagExists);
            Assert.Equal(1u, exif.Flash);
            Assert.Equal(6, exif.Orientation);

            // A JPEG without EXIF still opens; it reports no location and no flash tag.
            var plain = new ExifTagReader.Exif(TestMedia.PlainJpeg());
            Assert.True(plain.FileOpenSucceeded);
            Assert.False(plain.LocationAvailable || plain.FlashTagExists);

            // A JPEG whose first APP1 segment is XMP.
            byte[] xmp = Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0<x:xmpmeta xmlns:x='adobe:ns:meta/'/>");
            byte[] pixels = TestMedia.PlainJpeg();
            // APP1 segment: marker FF E1, then a big-endian length that counts its own two bytes
            // plus the payload. The high byte is fixed at 0, so the payload must stay under 254
            // bytes for the length to be right.
            byte[] app1 = new byte[] { 0xFF, 0xE1, 0, (byte)(xmp.Length + 2) }.Concat(xmp).ToArray();
            // Inserted right after the 2-byte start-of-image marker, the XMP segment is the first
            // segment the reader meets, and that decides Filetype.
            using (var image = new JpegImage(Write(pixels.Take(2).Concat(app1).Concat(pixels.Skip(2)).ToArray(), "xmp.jpg")))
                Assert.Equal(FileType.HTTP, image.Filetype);

            // The properties print the same each time.
            var library = new MetaDataLibrary.MetaDataLib();
            library.CreateBasicExif("Cam", 64, 48, 72);
            Assert.True(library.LoadNewImageData(pixels));
            var stored = new MemoryStream();
            // The stream receives the pixels with the basic EXIF from CreateBasicExif; it is then
            // written to disk so JpegImage can read it.
            Assert.True(library.StoreImageAndMetaData(stored, false));
            using (var image = new JpegImage(Write(stored.ToArray(), "basic.jpg")))
            {
                var properties = image.GetMetadata();
                Assert.Contains("FlashPixVersion: 0100", properties.ToString());
                Assert.Equal(properties.ToString(), properties.ToString());
            }
            // 1/2 and 2/4 collapse into one set entry, so Rational equality and hash code must
            // compare the reduced value, not the raw numerator and denominator.
            Assert.Single(new HashSet<Rational> { new Rational(1, 2), new Rational(2, 4) });
        }

        [Fact]
        public void WriteJpegGpsAndTimestampsThenReadBack()
        {
            // Larger than the 64 KB that a header-only load keeps.
            string path = Write(TestMedia.CameraJpeg(Taken, pixels: TestMedia.Encode(TestMedia.Bitmap(400, 300), SkiaSharp.SKEncodedImageFormat.Jpeg)), "big.jpg");
            long length = new FileInfo(path).Length;
            // 0x10000 is 65536 bytes; without a file this big the later size checks would prove
            // nothing.
            Assert.True(length > 0x10000);
            var later = new DateTime(2014, 1, 2, 3, 4, 5);
            // The second argument opens the file for writing back; WriteStream succeeds here but
            // is refused on the plain open below.
            using (var jpeg = new JpegImage(path, true))
            {
                // Altitude -430 lies below sea level and checks that its sign survives the round
                // trip.
                Assert.True(jpeg.SetGPSLocation(48.8584, 2.2945, -430));
                Assert.True(jpeg.SetTimeStamps(TimeStampType.ExifDigitized, later));
                Assert.True(jpeg.SetTimeStamps(TimeStampType.TiffDateTime, later));
                Assert.True(jpeg.WriteStream());
            }
            // The rewritten file may shrink a little but must keep the image data, not just the
            // first 64 KB.
            Assert.True(new FileInfo(path).Length >= length - 100);

            using (var jpeg = new JpegImage(path))
            {
                var location = jpeg.GetGPSLocation();
                Assert.Equal(48.8584, location.Latitude, 4);
                Assert.Equal(2.2945, location.Longitude, 4);
                Assert.Equal(-430, location.Altitude, 2);
                var times = jpeg.GetTimeStamps();
                // Only the digitized and TIFF times were set, so the original time must still be
                // the generated one.
                Assert.Equal(Taken, times[TimeStampType.ExifOriginal]);
                Assert.Equal(later, times[TimeStampType.ExifDigitized]);
                Assert.Equal(later, times[TimeStampType.TiffDateTime]);
                // Opened for reading only: a write would cut the image, so it is refused.
                Assert.False(jpeg.WriteStream());
            }
            // The refused write left the file whole: still over 64 KB and still decodable by
            // SkiaSharp.
            Assert.True(new FileInfo(path).Length > 0x10000);
            Assert.NotNull(SkiaSharp.SKBitmap.Decode(path));
        }

        /// <summary>
        /// Overwrites, in place, the first occurrence of entry in data with the bytes of to.
        /// Latin-1 maps each byte to one char and back, so the string index equals the byte offset
        /// and to.Length equals the byte count. If entry is absent, IndexOf gives -1 and Array.Copy
        /// throws, so the calling test fails at once.
        /// </summary>
        private static void Patch(byte[] data, string entry, string to)
        {
            int at = Encoding.Latin1.GetString(data).IndexOf(entry, StringComparison.Ordinal);
            Array.Copy(Encoding.Latin1.GetBytes(to), 0, data, at, to.Length);
        }

        [Fact]
        public void ExifFieldsTextsAndFailedLoads()
        {
            // The digitized date has a type the EXIF table does not know, and the flash field is
            // turned into a Microsoft comment in the Exif directory.
            byte[] camera = TestMedia.CameraJpeg(Taken);
            // Each patch swaps 4 bytes for 4 bytes, so every offset inside the EXIF block stays
            // valid.
            Patch(camera, "\u0004\u0090\u0002\u0000", "\u0004\u0090\u0063\u0000");
            Patch(camera, "\u0009\u0092\u0003\u0000", "\u009C\u009C\u0001\u0000");
            using (var jpeg = new JpegImage(Write(camera, "fields.jpg"), true))
            {
                // The entry of unknown type must not stop the other timestamps from being read.
                Assert.Equal(Taken, jpeg.GetTimeStamps()[TimeStampType.ExifOriginal]);
                Assert.True(jpeg.SetMetadata(ExifTag.XPComment, "Sea"));
                // XPComment comes back as raw bytes in UTF-16 little endian, hence
                // Encoding.Unicode and the null trim.
                Assert.Equal("Sea", Encoding.Unicode.GetString((byte[])jpeg.GetMetadata(ExifTag.XPComment)).TrimEnd('\0'));
                // A signed value, and a text in UTF-8.
                Assert.True(jpeg.SetMetadata(ExifTag.OffsetSchema, -3600));
                Assert.Equal(-3600, jpeg.GetMetadata(ExifTag.OffsetSchema));
                Assert.True(jpeg.SetMetadata(ExifTag.UserComment, "Hämeenlinna"));
                Assert.Equal("Hämeenlinna", ((string)jpeg.GetMetadata(ExifTag.UserComment)).TrimEnd('\0'));
            }

            // Stored again, the custom XMP properties are replaced, not repeated.
            var library = new MetaDataLibrary.MetaDataLib();
            byte[] data = TestMedia.CameraJpeg(Taken);
            // Two passes: the second loads the output of the first, so its custom properties are
            // already in the XMP when they are set again.
            foreach (int strength in new[] { 7, 9 })
            {
                Assert.True(library.LoadImageAndMetaData(data));
                library.SetCustomPropertyInNokiaImagingNameSpace("SharpeningStrength", strength);
                library.SetCustomPropertyInNokiaImagingNameSpace("Mode", "auto");
                library.SetCustomPropertyInNokiaImagingNameSpace("Scene", "sea");
                var stored = new MemoryStream();
                Assert.True(library.StoreImageAndMetaData(stored, true));
                data = stored.ToArray();
            }
            Assert.True(library.LoadMetaData(new MemoryStream(data)));
            // The later value, 9, is the one read back.
            Assert.Equal(9, library.GetCustomPropertyInNokiaImagingNameSpace<int?>("SharpeningStrength"));
            // Three properties give exactly three Nokia elements; had the second store repeated
            // them, the count would be six.
            Assert.Equal(3, Regex.Matches(Encoding.UTF8.GetString(data), "<Nokia:").Count);

            // What is not a JPEG does not load.
            byte[] png = TestMedia.Png();
            // A PNG is refused by each of the three load paths: metadata only, image with
            // metadata, and new image data.
            Assert.False(library.LoadMetaData(new MemoryStream(png)));
            Assert.False(library.LoadImageAndMetaData(new MemoryStream(png)));
            Assert.False(library.LoadNewImageData(png));
        }

        [Fact]
        public void GpsTagsAreWrittenIntoTheGpsDirectory()
        {
            string path = Write(TestMedia.CameraJpeg(Taken, 10, 20), "gps.jpg");
            using (var jpeg = new JpegImage(path, true))
            {
                // Only the reference tag changes, and the reader applies it as a sign, so the
                // stored 10 reads back as -10. The ASCII value carries its terminating null.
                Assert.True(jpeg.SetMetadata(ExifTag.GPSLatitudeRef, Encoding.ASCII.GetBytes("S\0")));
                Assert.True(jpeg.WriteStream());
            }
            // Reading through the separate EXIF reader shows the reference landed where GPS values
            // are looked up.
            Assert.Equal(-10, new ExifTagReader.Exif(path).Latitude, 4);
        }

        [Fact]
        public void ExifDatesDoNotDependOnTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // A culture whose default date and time formatting differs from the invariant one.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
                string path = Write(TestMedia.CameraJpeg(Taken), "culture.jpg");
                using (var jpeg = new JpegImage(path, true))
                {
                    Assert.True(jpeg.SetTimeStamps(TimeStampType.ExifOriginal, new DateTime(2015, 6, 7, 18, 9, 10)));
                    // EXIF dates separate the date parts with colons and use a 24-hour time,
                    // whatever the culture.
                    Assert.Equal("2015:06:07 18:09:10", ((string)jpeg.GetMetadata(ExifTag.DateTimeOriginal)).TrimEnd('\0'));
                    Assert.Equal(new DateTime(2015, 6, 7, 18, 9, 10), jpeg.GetTimeStamps()[TimeStampType.ExifOriginal]);
                }
            }
            finally
            {
                // Restored even on failure, so later tests on this thread see the original
                // culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Mp4TimesGpsAndApplicationInfo()
        {
            var created = new DateTime(2014, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Position as an ISO 6709 style string: signed latitude, signed longitude with three
            // integer digits, signed altitude, closing slash.
            string path = Write(TestMedia.Mp4(created, "+60.1699+024.9384+012.500/"), "video.mp4");
            using (var video = new Mp4Video(path))
            {
                Assert.Equal(FileType.MP42, video.Filetype);
                var location = video.GetGPSLocation();
                // Compared exactly, so parsing the text must give the same double as the literal.
                Assert.Equal(60.1699, location.Latitude);
                // The longitude keeps its last digit when an altitude follows.
                Assert.Equal(24.9384, location.Longitude);
                Assert.Equal(12.5, location.Altitude);
                // Only the presence of the creation key is checked, not its value.
                Assert.Contains(TimeStampType.Creation, video.GetTimeStamps().Keys);

                // Guid.Empty is passed in its string form.
                Assert.True(video.SetApplicationInfo("Tests", "1.2.3.4", Guid.Empty.ToString()));
                Assert.True(video.WriteStream());
                // A second save of the same video, which grows it again.
                Assert.True(video.SetMetadata(AtomId._cinf, "A longer first comment"));
                Assert.True(video.WriteStream());
            }
            using (var video = new Mp4Video(path))
            {
                // Updates of the existing boxes survive the save.
                Assert.True(video.SetGPSLocation(48.8584, 2.2945, 35));
                Assert.True(video.SetApplicationInfo("Two", "2.0.0.0", Guid.Empty.ToString()));
                Assert.True(video.SetMetadata(AtomId._cinf, "Sea"));
                Assert.True(video.WriteStream());
            }
            using (var video = new Mp4Video(path))
            {
                var location = video.GetGPSLocation();
                Assert.Equal(48.8584, location.Latitude, 4);
                Assert.Equal(2.2945, location.Longitude, 4);
                // Altitude is compared exactly here, unlike the rounded degrees.
                Assert.Equal(35, location.Altitude);
                Assert.Equal("Two", video.GetApplicationInfo()[AtomId.appn]);
                Assert.Equal("Sea", video.GetMetadata(AtomId._cinf));
            }
            // After the rewrites the file ends in 64 zero bytes; Skip starts at the length minus
            // 64.
            Assert.Equal(new byte[64], File.ReadAllBytes(path).Skip((int)new FileInfo(path).Length - 64));
            // The enum value prints as its own name.
            Assert.Equal("dref", AtomId.dref.ToString());
        }

        [Fact]
        public void Mp4TimesAndUuidBoxes()
        {
            // A creation time but no modification time.
            byte[] data = TestMedia.Mp4(new DateTime(2014, 5, 6, 7, 8, 9, DateTimeKind.Utc));
            // In Latin-1 the index of the text "mvhd" is the byte offset of the box type.
            int mvhd = Encoding.Latin1.GetString(data).IndexOf("mvhd");
            // In a version 0 mvhd box the type is followed by 4 bytes of version and flags, a
            // 4-byte creation time and a 4-byte modification time, so type offset + 12 is the
            // modification time, which is set to zero.
            Array.Clear(data, mvhd + 12, 4);
            using (var video = new Mp4Video(Write(data, "times.mp4")))
                Assert.Equal(new[] { TimeStampType.Creation, TimeStampType.Modification }, video.GetTimeStamps().Keys.OrderBy(k => k));

            // A fresh id for each run keys the uuid box.
            var id = Guid.NewGuid();
            string path = Write(TestMedia.Mp4(DateTime.UtcNow), "uuid.mp4");
            using (var video = new Mp4Video(path))
            {
                // The text holds a non-ASCII letter, so it must round-trip as Unicode text.
                Assert.True(video.SetUuid(id, "Hämeenlinna"));
                Assert.True(video.WriteStream());
            }
            using (var video = new Mp4Video(path))
                Assert.Equal("Hämeenlinna", video.GetUuid(id));

            // A uuid box before the media data stays there, and the media data is kept.
            data = File.ReadAllBytes(path);
            string text = Encoding.Latin1.GetString(data);
            // Each box starts with its 4-byte size before the type, hence -4. LastIndexOf takes
            // the last uuid box in the file.
            int mdat = text.IndexOf("mdat") - 4, uuid = text.LastIndexOf("uuid") - 4;
            // Rebuilds the file as: bytes before mdat, then from the uuid box to the end, then
            // mdat up to the uuid box. This moves the uuid box, and anything after it, ahead of
            // the media data; it relies on the uuid box lying after mdat.
            path = Write(data.Take(mdat).Concat(data.Skip(uuid)).Concat(data.Skip(mdat).Take(uuid - mdat)).ToArray(), "before.mp4");
            using (var video = new Mp4Video(path))
            {
                Assert.True(video.SetGPSLocation(60.17, 24.94, 0));
                Assert.True(video.WriteStream());
            }
            Assert.Equal(new byte[64], File.ReadAllBytes(path).Skip((int)new FileInfo(path).Length - 64));
            using (var video = new Mp4Video(path))
                Assert.Equal("Hämeenlinna", video.GetUuid(id));
        }

        [Fact]
        public void Mp4PositionDoesNotDependOnTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                string path = Write(TestMedia.Mp4(new DateTime(2014, 5, 6, 0, 0, 0, DateTimeKind.Utc), "+60.1699+024.9384/"), "culture.mp4");
                using (var video = new Mp4Video(path))
                {
                    // The stored text uses decimal points and must parse the same under a comma
                    // culture.
                    Assert.Equal(24.9384, video.GetGPSLocation().Longitude);
                    Assert.True(video.SetGPSLocation(-33.8568, 151.2153, 0));
                    Assert.True(video.WriteStream());
                }
                // Only the first digits are checked, so the number of decimals written does not
                // matter.
                Assert.Contains("-33.856", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PngTextTimeAndGps()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                string path = Write(TestMedia.Png(32, 24), "image.png");
                var time = new DateTime(2015, 3, 4, 5, 6, 7);
                using (var png = new PngImage(path))
                {
                    Assert.Equal(32, png.GetDimensions().Width);
                    Assert.Equal(24, png.GetDimensions().Height);
                    // Creation_Time is read back below as "Creation Time", so an underscore in a
                    // keyword becomes a space.
                    Assert.True(png.SetKeywords(new Dictionary<string, string> { { "Title", "Sea" }, { "Creation_Time", "today" } }));
                    Assert.True(png.SetGPSLocation(60.5, 24.25, 3));
                    Assert.True(png.SetTimeStamps(TimeStampType.PngOriginal, time));
                    Assert.True(png.WriteStream());
                }
                using (var png = new PngImage(path))
                {
                    // tEXt entries come back as a dictionary from keyword to text.
                    var text = (Dictionary<string, string>)png.GetMetadata(WinPRT.Chunk.tEXt);
                    Assert.Equal("Sea", text["Title"]);
                    Assert.Equal("today", text["Creation Time"]);
                    // The position is written in the invariant culture, whatever the user's.
                    Assert.Equal("GPS:60.5:24.25:3", text["Comment"]);
                    Assert.Equal(60.5, png.GetGPSLocation().Latitude);
                    Assert.Equal(time, png.GetTimeStamps()[TimeStampType.PngOriginal]);
                }
                // The rewritten PNG still decodes.
                Assert.NotNull(SkiaSharp.SKBitmap.Decode(path));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
