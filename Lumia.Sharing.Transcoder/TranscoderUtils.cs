namespace Lumia.Sharing.Transcoder
{
    using Windows.Media.MediaProperties;
    using Windows.Storage;

    /// <summary>
    /// This class has helper utilities.
    /// </summary>
    public static class TranscoderUtils
    {
        /// <summary>
        /// Clones MediaEncodingProfile which does not support clone natively.
        /// </summary>
        /// <param name="profile">Profile to be clones</param>
        /// <returns>Cloned MediaEncodingProfile</returns>
        public static MediaEncodingProfile CloneMediaEncodingProfile(MediaEncodingProfile profile)
        {
            // This is needed because MediaEncoding does not support clone, it only supports LowQuality, StandardDefinition, WVGA, HD720p, HD1080p.
            var defaultProfile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p);
            // Only these audio and video fields are copied onto an HD720p MP4 profile; any other
            // setting of the source profile, including its container, keeps the HD720p default.
            defaultProfile.Audio.Bitrate = profile.Audio.Bitrate;
            defaultProfile.Audio.BitsPerSample = profile.Audio.BitsPerSample;
            defaultProfile.Audio.ChannelCount = profile.Audio.ChannelCount;
            defaultProfile.Audio.SampleRate = profile.Audio.SampleRate;

            defaultProfile.Video.Bitrate = profile.Video.Bitrate;
            // FrameRate and PixelAspectRatio are ratio objects, so their numerator and denominator
            // are set on the new profile's own instances rather than sharing the source's.
            defaultProfile.Video.FrameRate.Denominator = profile.Video.FrameRate.Denominator;
            defaultProfile.Video.FrameRate.Numerator = profile.Video.FrameRate.Numerator;
            defaultProfile.Video.Height = profile.Video.Height;
            defaultProfile.Video.Width = profile.Video.Width;
            defaultProfile.Video.PixelAspectRatio.Denominator = profile.Video.PixelAspectRatio.Denominator;
            defaultProfile.Video.PixelAspectRatio.Numerator = profile.Video.PixelAspectRatio.Numerator;
            defaultProfile.Video.ProfileId = profile.Video.ProfileId;

            // The returned profile is a new object, so changing it leaves the source profile
            // untouched.
            return defaultProfile;
        }
    }
}
