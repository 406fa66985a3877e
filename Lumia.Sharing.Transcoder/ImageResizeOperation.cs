/*
 * Re-encodes an image into OutputFile, reading from a stream reference or, failing that, a storage
 * file. A transcoding encoder is built from the decoder. It is shrunk to fit MaxSize when the
 * source exceeds it. For JPEG sources, the stored orientation is applied as a rotation and then
 * reset to normal. Execute reports progress 0 and 100 through OnProgressCallback and converts
 * every exception into a FailureReason on the returned result, so callers inspect the result
 * rather than catching.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.Foundation;

namespace Lumia.Sharing.Transcoder
{
    public class ImageResizeOperation : BaseMediaOperation
    {
        // HResult returned if media component is missing
        private const uint ComponentNotFoundExceptionHResult = 0x88982F50;
        
        /// <summary>
        /// The name is passed separately because a stream reference carries none.
        /// </summary>
        public ImageResizeOperation(StorageFolder folder, string id, string fileName, IRandomAccessStreamReference inputStream, Size maxSize) : this(folder, id, fileName, maxSize)
        {
            InputStream = inputStream;
        }

        /// <summary>
        /// inputFile must not be null, because its Name is read while chaining, before the body
        /// runs.
        /// </summary>
        public ImageResizeOperation(StorageFolder folder, string id, IStorageFile inputFile, Size maxSize) : this(folder, id, inputFile.Name, maxSize)
        {
            InputFile = inputFile;
        }

        private readonly string orientationPropertyKey = "System.Photo.Orientation";

        internal ImageResizeOperation(StorageFolder folder, string id, string fileName, Size maxSize) : base(folder, id, fileName)
        {
            MaxSize = maxSize;
        }

        public Size MaxSize { get; private set; }

        /// <summary>
        /// numberOfItems and index are only forwarded to the progress callbacks.
        /// </summary>
        public async override Task<MediaOperationResult> Execute(CancellationToken token, int numberOfItems, int index)
        {
            IRandomAccessStreamWithContentType stream = null;
            var failureReason = FailureReason.None;
            try
            {
                // The token is checked only here, so cancellation after this point does not stop
                // the resize.
                token.ThrowIfCancellationRequested();

                OnProgressCallback(0, numberOfItems, index);
                
                // InputStream wins when both are set; with neither, stream stays null and the
                // result is Unknown.
                if(InputStream != null)
                    stream = await InputStream.OpenReadAsync();
                else if(InputFile != null)
                    stream = await InputFile.OpenReadAsync();
                
                if (stream != null)
                {
                    // Create a decoder for the stream
                    var decoder = await BitmapDecoder.CreateAsync(stream);

                    using (var outStream = await OutputFile.OpenAsync(FileAccessMode.ReadWrite))
                    {
                        // A transcoding encoder keeps the decoder's format and passes pixels and
                        // metadata through unless they are transformed.
                        BitmapEncoder encoder = await BitmapEncoder.CreateForTranscodingAsync(outStream, decoder);

                        // Example: 4000x3000 into 1920x1080 gives min(0.48, 0.36) = 0.36, so
                        // 1440x1080. For a smaller image the scale exceeds 1 but is not applied,
                        // so nothing is enlarged.
                        var scale = Helpers.CalculateAspectRatioFit(decoder.PixelWidth, decoder.PixelHeight, MaxSize.Width, MaxSize.Height);
                        if(decoder.PixelWidth > MaxSize.Width || decoder.PixelHeight > MaxSize.Height)
                        {
                            // The uint cast drops any fraction, so a side can come out one pixel
                            // short.
                            encoder.BitmapTransform.ScaledWidth = (uint)(decoder.PixelWidth * scale);
                            encoder.BitmapTransform.ScaledHeight = (uint)(decoder.PixelHeight * scale);
                            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
                        }
                        

                        // encode the jpeg
                        if (decoder.DecoderInformation.FriendlyName.ToLower().Contains("jpeg"))
                        {
                            // Only the orientation key is requested, so the set written back holds
                            // just that property.
                            var propertySet = await decoder.BitmapProperties.GetPropertiesAsync(new[] { orientationPropertyKey });
                            var orientation = PhotoOrientation.Normal;
                            
                            
                            BitmapTypedValue propValue;
                            if (propertySet.TryGetValue(orientationPropertyKey, out propValue))
                            {
                                // The tag is a 16-bit value, unboxed to ushort before becoming the
                                // enum.
                                orientation = (PhotoOrientation)(ushort)propValue.Value;
                            }

                            // rotate acording the orientation property
                            if (orientation != PhotoOrientation.Normal)
                            {
                                switch (orientation)
                                {
                                    // Transverse, like every value reaching default, gets no
                                    // rotation, yet the tag is still reset below.
                                    case PhotoOrientation.Transverse:
                                        break;
                                    case PhotoOrientation.Rotate90:
                                        // Each case rotates the opposite way to the stored
                                        // orientation to bring the pixels upright.
                                        encoder.BitmapTransform.Rotation = BitmapRotation.Clockwise270Degrees;
                                        break;
                                    case PhotoOrientation.Rotate270:
                                        encoder.BitmapTransform.Rotation = BitmapRotation.Clockwise90Degrees;
                                        break;
                                    case PhotoOrientation.Rotate180:
                                        encoder.BitmapTransform.Rotation = BitmapRotation.Clockwise180Degrees;
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // once the photo is rotated the orientation property is reset to normal
                            if (propertySet.ContainsKey(orientationPropertyKey))
                            {
                                // Written only when the source had the tag, so images without it
                                // gain none.
                                propertySet[orientationPropertyKey] =
                                    new BitmapTypedValue((ushort)PhotoOrientation.Normal, PropertyType.UInt16);
                            }

                            await encoder.BitmapProperties.SetPropertiesAsync(propertySet);
                        }

                        // The encoder flush writes the image into outStream; the stream flush then
                        // commits it before disposal.
                        await encoder.FlushAsync();
                        await outStream.FlushAsync();
                    }

                    decoder = null;
                }
                else
                {
                    failureReason = FailureReason.Unknown;
                }

                OnProgressCallback(100, numberOfItems, index);
            }
            catch (OperationCanceledException)
            {
                failureReason = FailureReason.Cancelled;
            }
            catch (Exception ex)
            {
                // unchecked is needed because the constant exceeds the int range that HResult
                // uses.
                if (ex.HResult == unchecked((int)ComponentNotFoundExceptionHResult))
                {
                    failureReason = FailureReason.CodecNotFound;
                }
                else
                {
                    failureReason = FailureReason.Unknown;
                }
            }
            finally
            {
                // The input stream is released in every outcome.
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            // Returned in every outcome, carrying OutputFile even when the resize failed.
            return new MediaOperationResult()
            {
                MediaOperation = this,
                FailureReason = failureReason,
                OutputFile = OutputFile
            };
        }
    }
}
