using System;
using System.Collections.Generic;
using Lumia.MediaPortal.Base;
using MediaMetadata;

namespace Lumia.OneGallery.AppData.Synchronization
{
    class VideoMetadata
    {
        /// <summary>
        /// Gets the creation date from the mp4 metadata (if media is mp4), otherwise 
        /// takes the file's creation date.
        /// </summary>
        /// <param name="videoFile">mp4 file for which to get creation date</param>
        /// <returns>Can return Min value</returns>
        internal static DateTime RestoreDateCreated(IMediaFile videoFile)
        {
            DateTime result;
            var timeStamps = new Dictionary<TimeStampType, DateTime>();

            if (string.IsNullOrEmpty(videoFile.FilePath) || 
                !videoFile.FilePath.EndsWith(".mp4", StringComparison.InvariantCultureIgnoreCase))
            {
                return videoFile.DateCreated.UtcDateTime;
            }

            Mp4Video mp4 = null;
            try
            {
                mp4 = new Mp4Video(videoFile.FilePath);
                timeStamps = mp4.GetTimeStamps();
            }
            catch (Exception)
            {
            }

            // The movie header's creation stamp is used only when it exists and the mp4 reader
            // accepts it as valid.
            if (mp4 != null && timeStamps.ContainsKey(TimeStampType.Creation) && 
                mp4.IsTimeStampValid(timeStamps[TimeStampType.Creation]))
            {
                result = timeStamps[TimeStampType.Creation];
            }
            else
            {
                result = videoFile.DateCreated.UtcDateTime;
            }
            
            return result;
        }
    }
}
