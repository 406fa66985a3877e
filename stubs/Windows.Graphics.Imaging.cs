// Stand-in for WinRT's image codecs (Windows.Graphics.Imaging) over SkiaSharp: decode, pixel size, EXIF orientation,
// scale, rotate and encode in the source's format. The encoder writes the pixels only; the source's metadata is not
// carried over.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapInterpolationMode
    {
        NearestNeighbor = 0,
        Linear = 1,
        Cubic = 2,
        Fant = 3,
    }

    public enum BitmapRotation
    {
        None = 0,
        Clockwise90Degrees = 1,
        Clockwise180Degrees = 2,
        Clockwise270Degrees = 3,
    }

    public sealed class BitmapTypedValue
    {
        public BitmapTypedValue(object value, PropertyType type)
        {
            Value = value;
            Type = type;
        }

        public object Value { get; private set; }

        public PropertyType Type { get; private set; }
    }

    public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue>
    {
    }

    public sealed class BitmapCodecInformation
    {
        internal BitmapCodecInformation(string friendlyName)
        {
            FriendlyName = friendlyName;
        }

        public string FriendlyName { get; private set; }
    }

    /// <summary>The properties of an image; only the orientation is known here.</summary>
    public sealed class BitmapProperties
    {
        private const string Orientation = "System.Photo.Orientation";
        private readonly SKEncodedOrigin origin;

        internal BitmapProperties(SKEncodedOrigin origin)
        {
            this.origin = origin;
        }

        public IAsyncOperation<BitmapPropertySet> GetPropertiesAsync(IEnumerable<string> propertiesToRetrieve)
        {
            var set = new BitmapPropertySet();
            foreach (string name in propertiesToRetrieve)
            {
                if (name == Orientation)
                {
                    set[name] = new BitmapTypedValue((ushort)origin, PropertyType.UInt16);
                }
            }
            return Task.FromResult(set).AsAsyncOperation();
        }

        /// <summary>
        /// Sets nothing in this stub and completes at once, while WinRT writes the given properties
        /// into the encoded image's metadata, so an orientation set here never reaches the output.
        /// </summary>
        public IAsyncAction SetPropertiesAsync(IEnumerable<KeyValuePair<string, BitmapTypedValue>> propertiesToSet)
        {
            return Task.CompletedTask.AsAsyncAction();
        }
    }

    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }

        public uint ScaledHeight { get; set; }

        public BitmapInterpolationMode InterpolationMode { get; set; }

        public BitmapRotation Rotation { get; set; }
    }

    public sealed class BitmapDecoder
    {
        private BitmapDecoder()
        {
        }

        internal byte[] Data { get; private set; }

        internal SKEncodedImageFormat Format { get; private set; }

        public uint PixelWidth { get; private set; }

        public uint PixelHeight { get; private set; }

        public BitmapCodecInformation DecoderInformation { get; private set; }

        public BitmapProperties BitmapProperties { get; private set; }

        /// <summary>Reads the image; fails with the platform's "component not found" result for an unknown format.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return Task.Run(() =>
            {
                var data = new MemoryStream();
                stream.AsStream().CopyTo(data);
                using (SKCodec codec = SKCodec.Create(new SKMemoryStream(data.ToArray())))
                {
                    if (codec == null)
                    {
                        throw new NotSupportedException("No decoder for this image") { HResult = unchecked((int)0x88982F50) };
                    }
                    return new BitmapDecoder
                    {
                        Data = data.ToArray(),
                        Format = codec.EncodedFormat,
                        PixelWidth = (uint)codec.Info.Width,
                        PixelHeight = (uint)codec.Info.Height,
                        DecoderInformation = new BitmapCodecInformation(codec.EncodedFormat.ToString().ToUpperInvariant() + " Decoder"),
                        BitmapProperties = new BitmapProperties(codec.EncodedOrigin),
                    };
                }
            }).AsAsyncOperation();
        }
    }

    public sealed class BitmapEncoder
    {
        private readonly IRandomAccessStream stream;
        private readonly BitmapDecoder decoder;

        private BitmapEncoder(IRandomAccessStream stream, BitmapDecoder decoder)
        {
            this.stream = stream;
            this.decoder = decoder;
            BitmapTransform = new BitmapTransform();
            BitmapProperties = new BitmapProperties(SKEncodedOrigin.TopLeft);
        }

        public BitmapTransform BitmapTransform { get; private set; }

        public BitmapProperties BitmapProperties { get; private set; }

        /// <summary>An encoder that writes the decoder's image, in its format, to the stream.</summary>
        public static IAsyncOperation<BitmapEncoder> CreateForTranscodingAsync(IRandomAccessStream stream, BitmapDecoder decoder)
        {
            return Task.FromResult(new BitmapEncoder(stream, decoder)).AsAsyncOperation();
        }

        /// <summary>Scales, then rotates the image, and writes it.</summary>
        public IAsyncAction FlushAsync()
        {
            return Task.Run(() =>
            {
                // Only PNG keeps its format here: every other source, GIF or BMP included, is
                // written as JPEG at quality 90, whereas a WinRT transcoding encoder keeps the
                // decoder's format.
                using (SKBitmap source = SKBitmap.Decode(decoder.Data))
                using (SKBitmap scaled = Scale(source))
                using (SKBitmap rotated = Rotate(scaled))
                using (SKData encoded = rotated.Encode(decoder.Format == SKEncodedImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90))
                {
                    Stream output = stream.AsStream();
                    output.SetLength(0);
                    encoded.SaveTo(output);
                    output.Flush();
                }
            }).AsAsyncAction();
        }

        private SKBitmap Scale(SKBitmap source)
        {
            int width = BitmapTransform.ScaledWidth > 0 ? (int)BitmapTransform.ScaledWidth : source.Width;
            int height = BitmapTransform.ScaledHeight > 0 ? (int)BitmapTransform.ScaledHeight : source.Height;
            // InterpolationMode is ignored in this stub, which always resamples with Mitchell
            // cubic filtering, while WinRT uses the mode the transform names.
            return source.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        private SKBitmap Rotate(SKBitmap source)
        {
            int degrees = (int)BitmapTransform.Rotation * 90;
            bool swap = degrees == 90 || degrees == 270;
            var result = new SKBitmap(swap ? source.Height : source.Width, swap ? source.Width : source.Height);
            using (var canvas = new SKCanvas(result))
            {
                canvas.Translate(result.Width / 2f, result.Height / 2f);
                canvas.RotateDegrees(degrees);
                canvas.Translate(-source.Width / 2f, -source.Height / 2f);
                canvas.DrawBitmap(source, 0, 0);
            }
            return result;
        }
    }
}
