// Stand-in for the phone's media pipeline (Windows.Media.MediaProperties and Windows.Media.Transcoding): encoding
// profiles as plain data, and a transcoder that copies the source to the output and reports its progress.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality
    {
        Auto = 0,
        HD1080p = 1,
        HD720p = 2,
        Wvga = 3,
        Ntsc = 4,
        Pal = 5,
        Vga = 6,
        Qvga = 7,
    }

    public sealed class MediaRatio
    {
        public uint Numerator { get; set; }

        public uint Denominator { get; set; }
    }

    public sealed class AudioEncodingProperties
    {
        public uint Bitrate { get; set; }

        public uint BitsPerSample { get; set; }

        public uint ChannelCount { get; set; }

        public uint SampleRate { get; set; }
    }

    public sealed class VideoEncodingProperties
    {
        public VideoEncodingProperties()
        {
            FrameRate = new MediaRatio { Numerator = 30, Denominator = 1 };
            PixelAspectRatio = new MediaRatio { Numerator = 1, Denominator = 1 };
        }

        public uint Bitrate { get; set; }

        public uint Width { get; set; }

        public uint Height { get; set; }

        public MediaRatio FrameRate { get; private set; }

        public MediaRatio PixelAspectRatio { get; private set; }

        public int ProfileId { get; set; }
    }

    public sealed class MediaEncodingProfile
    {
        public AudioEncodingProperties Audio { get; set; }

        public VideoEncodingProperties Video { get; set; }

        /// <summary>An H.264/AAC MP4 profile of the quality's size.</summary>
        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality)
        {
            // Every quality other than HD1080p, HD720p and Auto gets 640 by 480 in this stub,
            // while WinRT sizes each quality by its name, such as 320 by 240 for Qvga.
            uint width = quality == VideoEncodingQuality.HD1080p ? 1920u : quality == VideoEncodingQuality.HD720p || quality == VideoEncodingQuality.Auto ? 1280u : 640u;
            uint height = quality == VideoEncodingQuality.HD1080p ? 1080u : quality == VideoEncodingQuality.HD720p || quality == VideoEncodingQuality.Auto ? 720u : 480u;
            return new MediaEncodingProfile
            {
                Audio = new AudioEncodingProperties { Bitrate = 192000, BitsPerSample = 16, ChannelCount = 2, SampleRate = 48000 },
                Video = new VideoEncodingProperties { Width = width, Height = height, Bitrate = width * height * 6, ProfileId = 100 },
            };
        }
    }
}

namespace Windows.Media.Transcoding
{
    using Windows.Media.MediaProperties;

    public enum MediaVideoProcessingAlgorithm
    {
        Default = 0,
        MrfCrf444 = 1,
    }

    public enum TranscodeFailureReason
    {
        None = 0,
        Unknown = 1,
        InvalidProfile = 2,
        CodecNotFound = 3,
    }

    /// <summary>A transcode that is ready to run: here, a copy of the source.</summary>
    public sealed class PrepareTranscodeResult
    {
        private readonly Func<Stream> source;
        private readonly Func<Stream> destination;
        private readonly bool ownsDestination;

        internal PrepareTranscodeResult(Func<Stream> source, Func<Stream> destination, bool ownsDestination, TranscodeFailureReason failure)
        {
            this.source = source;
            this.destination = destination;
            this.ownsDestination = ownsDestination;
            FailureReason = failure;
        }

        public bool CanTranscode
        {
            get { return FailureReason == TranscodeFailureReason.None; }
        }

        public TranscodeFailureReason FailureReason { get; private set; }

        public IAsyncActionWithProgress<double> TranscodeAsync()
        {
            return new Copy(this);
        }

        private sealed class Copy : IAsyncActionWithProgress<double>
        {
            private readonly PrepareTranscodeResult result;

            public Copy(PrepareTranscodeResult result)
            {
                this.result = result;
            }

            public Task AsTask(CancellationToken cancellationToken, IProgress<double> progress)
            {
                return Task.Run(() =>
                {
                    using (Stream input = result.source())
                    {
                        Stream output = result.destination();
                        output.SetLength(0);
                        var buffer = new byte[64 * 1024];
                        long done = 0;
                        int read;
                        progress.Report(0);
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            done += read;
                            progress.Report(100.0 * done / Math.Max(1, input.Length));
                        }
                        output.Flush();
                        if (result.ownsDestination)
                        {
                            output.Dispose();
                        }
                        progress.Report(100);
                    }
                }, cancellationToken);
            }

            public global::System.Runtime.CompilerServices.TaskAwaiter GetAwaiter()
            {
                return AsTask(CancellationToken.None, new Progress<double>()).GetAwaiter();
            }
        }
    }

    public sealed class MediaTranscoder
    {
        /// <summary>
        /// This stub stores the value but never reads it, since it processes no video, whereas
        /// WinRT uses it when it scales frames.
        /// </summary>
        public MediaVideoProcessingAlgorithm VideoProcessingAlgorithm { get; set; }

        public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(IStorageFile source, IStorageFile destination, MediaEncodingProfile profile)
        {
            var failure = profile == null || profile.Video == null ? TranscodeFailureReason.InvalidProfile
                : !File.Exists(source.Path) ? TranscodeFailureReason.Unknown : TranscodeFailureReason.None;
            return Task.FromResult(new PrepareTranscodeResult(
                () => File.OpenRead(source.Path),
                () => new FileStream(destination.Path, FileMode.Create, FileAccess.Write),
                true,
                failure)).AsAsyncOperation();
        }

        public IAsyncOperation<PrepareTranscodeResult> PrepareStreamTranscodeAsync(IRandomAccessStream source, IRandomAccessStream destination, MediaEncodingProfile profile)
        {
            var failure = profile == null || profile.Video == null ? TranscodeFailureReason.InvalidProfile : TranscodeFailureReason.None;
            var input = new MemoryStream();
            source.AsStream().CopyTo(input);
            input.Position = 0;
            return Task.FromResult(new PrepareTranscodeResult(() => input, () => destination.AsStream(), false, failure)).AsAsyncOperation();
        }
    }
}
