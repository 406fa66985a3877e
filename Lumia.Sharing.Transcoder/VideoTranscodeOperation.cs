/*
 * Transcodes one video into an MP4 output file with a MediaTranscoder, reading from InputFile or,
 * when that is null, from InputStream. Execute fits the stored encoding profile to the source's
 * orientation, size and bitrate. It then prepares and runs the transcode with cancellation and
 * progress, and maps each handled outcome to a FailureReason in the returned result. Prepare must
 * already have created OutputFile.
 */
using System;
using Windows.Storage;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using System.Threading.Tasks;
using System.Threading;

using System.Collections.Generic;
using Windows.Storage.Streams;
using Windows.Storage.FileProperties;

namespace Lumia.Sharing.Transcoder
{
    public class VideoTranscodeOperation : BaseMediaOperation
    {
        public VideoTranscodeOperation(StorageFolder folder, string id, IStorageFile inputFile, MediaEncodingProfile profile) : this(folder, id, inputFile.Name, profile)
        {
            this.InputFile = inputFile;
        }

        /// <summary>
        /// Suffix forced onto the output file name before transcoding.
        /// </summary>
        protected string videoFileEnding = ".mp4";

        internal VideoTranscodeOperation(StorageFolder folder, string id, string fileName, MediaEncodingProfile profile) : base(folder, id, fileName)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile", "Parameter Profile cannot be null");
            }
            // Execute edits this profile's video width, height and bitrate in place, so those
            // changes stay on the stored Profile.
            this.Profile = TranscoderUtils.CloneMediaEncodingProfile(profile);
        }

        public MediaEncodingProfile Profile { get; private set; }

        public override async Task<MediaOperationResult> Execute(CancellationToken token, int numberOfItems, int index)
        {
            Action<double> onProgress = null;
            var currentTranscode = new MediaTranscoder();
            currentTranscode.VideoProcessingAlgorithm = MediaVideoProcessingAlgorithm.Default;

            PrepareTranscodeResult preparedTranscode = null;
            IRandomAccessStream tempStream = null;
            IRandomAccessStream sourceStream = null;

            FailureReason failureReason = FailureReason.None;

            // Placeholders kept when the source exposes no size or bitrate.
            double aspectRatio = 1;
            uint width = 1;
            uint height = 1;
            uint bitrate = 1;

            // For example, an output named clip.mov is renamed clip.mov.mp4. The rename runs
            // before the try, so its failure leaves Execute as an exception rather than a result.
            if (!this.OutputFile.Name.EndsWith(videoFileEnding))
            {
                await OutputFile.RenameAsync(this.OutputFile.Name + this.videoFileEnding);
            }
            try
            {
                token.ThrowIfCancellationRequested();
                if (InputFile != null)
                {
                    // StorageFile inputs read size and bitrate from their video properties. Other
                    // items fall back to the generic property bag and keep the placeholder for any
                    // missing key.
                    if (this.InputFile is StorageFile)
                    {
                        var file = (StorageFile)this.InputFile;
                        var videoProperties = await file.Properties.GetVideoPropertiesAsync();

                        bitrate = videoProperties.Bitrate;
                        width = videoProperties.Width;
                        height = videoProperties.Height;
                    }
                    else 
                    {
                        var store = this.InputFile as IStorageItemExtraProperties;
                        if (store != null)
                        {
                            var dict = await store.RetrievePropertiesAsync(null);

                            object obj;

                            if(dict.TryGetValue("Width", out obj))
                                width = (uint)obj;
                            if(dict.TryGetValue("Height", out obj))
                                height = (uint)obj;
                            if(dict.TryGetValue("Bitrate", out obj))
                                bitrate = (uint)obj;
                        }
                    }

                    // A portrait source swaps the profile's dimensions; for example, a 1280x720
                    // profile becomes 720x1280 for a 1080x1920 clip.
                    if(width < height)
                    {
                        var dim = this.Profile.Video.Width;
                        this.Profile.Video.Width = this.Profile.Video.Height;
                        this.Profile.Video.Height = dim;
                    }

                    // When the returned fit ratio is above 1, the source's own size replaces the
                    // profile's.
                    aspectRatio = Helpers.CalculateAspectRatioFit(width, height, this.Profile.Video.Width, this.Profile.Video.Height);
                    if (aspectRatio > 1)
                    {
                        this.Profile.Video.Width = width;
                        this.Profile.Video.Height = height;
                    }

                    // Caps the target bitrate at the source's: a 6,000,000 profile on a 2,000,000
                    // source encodes at 2,000,000.
                    if (this.Profile.Video.Bitrate > bitrate)
                    {
                        this.Profile.Video.Bitrate = bitrate;
                    }

                    token.ThrowIfCancellationRequested();
                    preparedTranscode = await currentTranscode.PrepareFileTranscodeAsync(this.InputFile, this.OutputFile, this.Profile);
                }
                else if (this.InputStream != null)
                {
                    // Stream input writes into the output file through a read-write stream instead
                    // of handing the file to the transcoder.
                    tempStream = await OutputFile.OpenAsync(FileAccessMode.ReadWrite);
                    // Kept open until the transcode below has read it.
                    sourceStream = await this.InputStream.OpenReadAsync();
                    token.ThrowIfCancellationRequested();
                    preparedTranscode = await currentTranscode.PrepareStreamTranscodeAsync(sourceStream, tempStream, this.Profile);
                }

                // If neither InputFile nor InputStream is set, preparedTranscode is still null
                // here, and the resulting exception is reported as Unknown.
                if (preparedTranscode.CanTranscode)
                {
                    if (onProgress == null)
                    {
                        onProgress = (value) => this.OnProgressCallback(value, numberOfItems, index);
                    }
                    // Progress<double> forwards each transcoder progress value to
                    // OnProgressCallback together with this item's count and index.
                    var progressHandler = new Progress<double>(onProgress);

                    token.ThrowIfCancellationRequested();
                    // AsTask ties the token to the running transcode, so cancelling ends it with
                    // an OperationCanceledException that the first catch reports as Cancelled.
                    await preparedTranscode.TranscodeAsync().AsTask(token, progressHandler);
                    token.ThrowIfCancellationRequested();
                }
                else
                {
                    // The transcoder's reason is cast by numeric value into this library's
                    // FailureReason.
                    failureReason = (FailureReason)preparedTranscode.FailureReason;
                }
            }
            catch (OperationCanceledException)
            {
                failureReason = FailureReason.Cancelled;
            }
            catch (System.OutOfMemoryException)
            {
                failureReason = FailureReason.OutOfMemory;
            }
            catch (Exception)
            {
                // A reason recorded by preparation takes precedence over Unknown.
                if (preparedTranscode != null && preparedTranscode.FailureReason != TranscodeFailureReason.None)
                {
                    failureReason = (FailureReason)preparedTranscode.FailureReason;
                }
                else
                {
                    failureReason = FailureReason.Unknown;
                }
            }
            finally
            {
                // The output and source streams opened for stream input are released here in every
                // outcome, including cancellation.
                if (tempStream != null)
                {
                    tempStream.Dispose();
                }
                if (sourceStream != null)
                {
                    sourceStream.Dispose();
                }
            }
            // A result is returned in every handled case and carries OutputFile even when the
            // transcode failed.
            return new MediaOperationResult() { MediaOperation = this, FailureReason = failureReason, OutputFile = this.OutputFile };
        }
    }
}
