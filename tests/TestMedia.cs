/*
 * Builds media files as bytes in memory. JPEGs and PNGs come from a SkiaSharp bitmap whose pixels
 * depend only on its size, EXIF goes into a JPEG as an APP1 segment, and MP4s are assembled from
 * size-prefixed boxes. CameraJpeg lays out a little-endian TIFF block of up to three IFDs and
 * measures each with Size so that the pointer entries can be patched before Ifd writes them. Size
 * and Ifd must agree on the layout for those offsets to hold. Mp4 nests Box calls for ftyp, for
 * moov (mvhd, then an optional trak and udta) and for mdat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SkiaSharp;

namespace Tests
{
    /// <summary>
    /// Builds small media files for the tests: camera-like JPEGs (EXIF with dates, flash,
    /// orientation and GPS), PNGs and MP4s with mvhd and udta boxes.
    /// </summary>
    public static class TestMedia
    {
        public static string TempFolder()
        {
            // The random GUID in the name gives every call its own empty folder, so tests do not
            // see each other's files.
            string path = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A noisy image, so that a JPEG of it is larger than 64 KB when big enough.</summary>
        public static SKBitmap Bitmap(int width, int height)
        {
            var bitmap = new SKBitmap(width, height);
            // Seeding with the size makes equal sizes give equal pixels; 64×48, for example,
            // always uses seed 64·31 + 48 = 2032.
            var random = new Random(width * 31 + height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)(x * 255 / width), (byte)(y * 255 / height)));
            return bitmap;
        }

        public static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format)
        {
            using (SKData data = bitmap.Encode(format, 90))
                return data.ToArray();
        }

        /// <summary>A JPEG with no EXIF.</summary>
        public static byte[] PlainJpeg(int width = 64, int height = 48)
        {
            using (var bitmap = Bitmap(width, height))
                return Encode(bitmap, SKEncodedImageFormat.Jpeg);
        }

        public static byte[] Png(int width = 32, int height = 24)
        {
            using (var bitmap = Bitmap(width, height))
                return Encode(bitmap, SKEncodedImageFormat.Png);
        }

        /// <summary>
        /// A camera-like JPEG: EXIF with make, orientation, the three dates and flash, and a GPS
        /// position unless latitude is NaN.
        /// </summary>
        public static byte[] CameraJpeg(DateTime taken, double latitude = double.NaN, double longitude = double.NaN,
            ushort orientation = 1, ushort flash = 0, int width = 64, int height = 48, byte[] pixels = null)
        {
            // Pixels given by the caller replace the generated JPEG, and width and height are then
            // not used.
            byte[] jpeg = pixels ?? PlainJpeg(width, height);
            // The date text is the 19 characters of "yyyy:MM:dd HH:mm:ss" plus a terminating NUL,
            // 20 bytes in all, so it is always stored out of line.
            byte[] date = Encoding.ASCII.GetBytes(taken.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\0");
            var exif = new List<Entry> { Ascii(0x9003, date), Ascii(0x9004, date), Short(0x9209, flash) };
            // The 0x8769 entry at index 3 is a placeholder pointer to the EXIF IFD, patched once
            // IFD0's size is known. With a GPS position, a second placeholder, 0x8825, is appended
            // at index 4.
            var ifd0 = new List<Entry> { Ascii(0x10F, Encoding.ASCII.GetBytes("TestCam\0")), Short(0x112, orientation), Ascii(0x132, date), Long(0x8769, 0) };
            List<Entry> gps = null;
            if (!double.IsNaN(latitude))
            {
                // Reference letters come from the sign and the rationals from the absolute value,
                // so 60.17 is written as N with 60, 10 and 12000/1000.
                gps = new List<Entry>
                {
                    new Entry(0x0, 1, 4, new byte[] { 2, 2, 0, 0 }),
                    Ascii(0x1, Encoding.ASCII.GetBytes(latitude < 0 ? "S\0" : "N\0")),
                    new Entry(0x2, 5, 3, Degrees(Math.Abs(latitude))),
                    Ascii(0x3, Encoding.ASCII.GetBytes(longitude < 0 ? "W\0" : "E\0")),
                    new Entry(0x4, 5, 3, Degrees(Math.Abs(longitude))),
                    new Entry(0x5, 1, 1, new byte[] { 0, 0, 0, 0 }),
                    new Entry(0x6, 5, 1, Rational(12, 1)),
                };
                ifd0.Add(Long(0x8825, 0));
            }
            // Offsets count from the start of the TIFF header, and IFD0 begins after its 8 bytes.
            // Without GPS, IFD0 has 4 entries and 8 + 20 bytes out of line, so Size is 2 + 48 + 4
            // + 28 = 82 and the EXIF IFD starts at 90. Patching the placeholders does not change
            // that size, since 4-byte values stay inline.
            int exifOffset = 8 + Size(ifd0);
            ifd0[3] = Long(0x8769, (uint)exifOffset);
            if (gps != null)
                ifd0[4] = Long(0x8825, (uint)(exifOffset + Size(exif)));

            // "II" declares little-endian order, 0x2A is the TIFF marker, and the last four bytes
            // point to IFD0 at offset 8.
            var tiff = new List<byte> { (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0 };
            tiff.AddRange(Ifd(ifd0, 8));
            tiff.AddRange(Ifd(exif, exifOffset));
            if (gps != null)
                tiff.AddRange(Ifd(gps, exifOffset + Size(exif)));

            byte[] payload = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).ToArray();
            // The segment length counts its own two bytes along with the payload, but not the FF
            // E1 marker.
            int length = payload.Length + 2;
            var app1 = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(payload);
            // APP1 goes right after the first two bytes, the start-of-image marker, so the EXIF
            // comes before the encoder's own segments.
            return jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray();
        }

        /// <summary>
        /// An MP4: ftyp (mp42), moov with an mvhd (creation and modification time) and, when
        /// given, a udta with an ISO 6709 ©xyz position, then a small mdat.
        /// </summary>
        public static byte[] Mp4(DateTime created, string xyz = null, params byte[][] udtaBoxes)
        {
            // A zero width leaves the picture track out.
            return Mp4(created, 0, 0, xyz, udtaBoxes);
        }

        /// <summary>The same, with a picture track of the given size when it is not zero.</summary>
        public static byte[] Mp4(DateTime created, uint width, uint height, string xyz = null, params byte[][] udtaBoxes)
        {
            var mvhd = new List<byte>();
            mvhd.AddRange(new byte[4]); // version and flags
            // MP4 times are whole seconds since the format's epoch at midnight UTC. DateTime
            // subtraction ignores Kind, so the value is used as given; StartTests passes
            // ToUniversalTime values.
            uint seconds = (uint)(created - new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            mvhd.AddRange(BigEndian(seconds));
            mvhd.AddRange(BigEndian(seconds));
            // A time scale of 1000 units per second with a duration of 5000 makes the movie 5
            // seconds long.
            mvhd.AddRange(BigEndian(1000)); // time scale
            mvhd.AddRange(BigEndian(5000)); // duration
            // Rate is 1.0 in 16.16 fixed point and volume is 1.0 in 8.8 fixed point, followed by
            // 10 reserved bytes.
            mvhd.AddRange(BigEndian(0x00010000)); // rate
            mvhd.AddRange(new byte[] { 1, 0 }); // volume
            mvhd.AddRange(new byte[10]);
            // These values form the identity matrix: 0x10000 is 1.0 in 16.16, and 0x40000000 is
            // 1.0 in the 2.30 form used for the last column.
            foreach (uint m in new uint[] { 0x10000, 0, 0, 0, 0x10000, 0, 0, 0, 0x40000000 })
                mvhd.AddRange(BigEndian(m));
            // The version 0 mvhd content adds up to 100 bytes: 24 of header fields, 2 of volume,
            // 10 reserved, 36 of matrix, 24 predefined and 4 for the next track id.
            mvhd.AddRange(new byte[24]);
            mvhd.AddRange(BigEndian(2)); // next track id
            byte[] moovContent = Box("mvhd", mvhd.ToArray());
            if (width > 0)
            {
                // tkhd version 0: its last eight bytes are the size in 16.16 fixed point.
                var tkhd = new byte[76].Concat(BigEndian(width << 16)).Concat(BigEndian(height << 16)).ToArray();
                moovContent = moovContent.Concat(Box("trak", Box("tkhd", tkhd))).ToArray();
            }
            // Caller boxes are joined in the order given, and a ©xyz box goes in front of them.
            var udta = udtaBoxes.SelectMany(b => b).ToList();
            if (xyz != null)
            {
                byte[] text = Encoding.ASCII.GetBytes(xyz);
                // The ©xyz content is a big-endian 2-byte text length, then a 2-byte language
                // field, then the text with no terminator.
                byte[] content = new byte[] { (byte)(text.Length >> 8), (byte)text.Length, 0x15, 0xC7 }.Concat(text).ToArray();
                udta.InsertRange(0, Box("\u00A9xyz", content));
            }
            // With no extra boxes and no position, moov carries no udta at all.
            if (udta.Count > 0)
            {
                moovContent = moovContent.Concat(Box("udta", udta.ToArray())).ToArray();
            }
            // ftyp holds the major brand mp42, a zero minor version, and the compatible brands
            // mp42 and isom.
            byte[] ftyp = Box("ftyp", Encoding.ASCII.GetBytes("mp42").Concat(new byte[4]).Concat(Encoding.ASCII.GetBytes("mp42isom")).ToArray());
            return ftyp.Concat(Box("moov", moovContent)).Concat(Box("mdat", new byte[64])).ToArray();
        }

        public static byte[] Box(string type, byte[] content)
        {
            return BigEndian((uint)(content.Length + 8)).Concat(Encoding.Latin1.GetBytes(type)).Concat(content).ToArray();
        }

        private static byte[] BigEndian(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private sealed class Entry
        {
            public Entry(ushort tag, ushort type, uint count, byte[] data)
            {
                Tag = tag; Type = type; Count = count; Data = data;
            }

            public ushort Tag, Type;
            public uint Count;
            public byte[] Data;
        }

        private static Entry Ascii(ushort tag, byte[] text)
        {
            return new Entry(tag, 2, (uint)text.Length, text);
        }

        private static Entry Short(ushort tag, ushort value)
        {
            // The SHORT is written low byte first and padded to fill the 4-byte value field.
            return new Entry(tag, 3, 1, new byte[] { (byte)value, (byte)(value >> 8), 0, 0 });
        }

        private static Entry Long(ushort tag, uint value)
        {
            return new Entry(tag, 4, 1, BitConverter.GetBytes(value));
        }

        private static byte[] Rational(uint numerator, uint denominator)
        {
            // A RATIONAL is two 4-byte unsigned values, numerator then denominator.
            return BitConverter.GetBytes(numerator).Concat(BitConverter.GetBytes(denominator)).ToArray();
        }

        private static byte[] Degrees(double value)
        {
            // For example, 60.17 gives 60 degrees, then 0.17·60 = 10.2 for 10 minutes, then 0.2·60
            // = 12 seconds written as 12000/1000. Rounding to thousandths absorbs the
            // floating-point noise left by the subtractions.
            double minutes = (value - Math.Floor(value)) * 60;
            double seconds = (minutes - Math.Floor(minutes)) * 60;
            return Rational((uint)Math.Floor(value), 1).Concat(Rational((uint)Math.Floor(minutes), 1)).Concat(Rational((uint)Math.Round(seconds * 1000), 1000)).ToArray();
        }

        private static int Size(List<Entry> entries)
        {
            // This counts the entry count, 12 bytes per entry and the next-IFD pointer, plus each
            // out-of-line value rounded up to an even length, just as Ifd lays them out. Values of
            // 4 bytes or fewer add nothing.
            return 2 + 12 * entries.Count + 4 + entries.Where(e => e.Data.Length > 4).Sum(e => (e.Data.Length + 1) & ~1);
        }

        private static byte[] Ifd(List<Entry> entries, int offset)
        {
            var head = new List<byte>(BitConverter.GetBytes((ushort)entries.Count));
            var data = new List<byte>();
            // Out-of-line values start right after the entry table and the next-IFD pointer; they
            // are measured from the TIFF start through the offset argument.
            int dataOffset = offset + 2 + 12 * entries.Count + 4;
            // Entries are written in ascending tag order, as TIFF requires, whatever order the
            // list holds.
            foreach (Entry e in entries.OrderBy(e => e.Tag))
            {
                head.AddRange(BitConverter.GetBytes(e.Tag));
                head.AddRange(BitConverter.GetBytes(e.Type));
                head.AddRange(BitConverter.GetBytes(e.Count));
                if (e.Data.Length > 4)
                {
                    head.AddRange(BitConverter.GetBytes((uint)(dataOffset + data.Count)));
                    data.AddRange(e.Data);
                    // An odd-length value gets one pad byte so the next value starts on an even
                    // offset, matching the rounding in Size.
                    if ((e.Data.Length & 1) != 0)
                        data.Add(0);
                }
                else
                {
                    // Values of 4 bytes or fewer are stored inline, left-aligned and zero-padded
                    // to four bytes.
                    head.AddRange(e.Data.Concat(new byte[4]).Take(4));
                }
            }
            // A zero next-IFD pointer ends the chain here, so the EXIF and GPS IFDs are reached
            // only through IFD0's pointer entries.
            head.AddRange(new byte[4]);
            return head.Concat(data).ToArray();
        }
    }
}
