/*
 * Turns a media library file into an orphan timeline item made by the caller's factory. It copies
 * the id, source and UTC creation time, and adds location only when one is present. Story videos
 * get a caption and story id from their tags, and other videos get their creation time restored
 * from video metadata.
 */
using Lumia.Location;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.AppData.Synchronization;
using System;
using System.IO;
using System.Linq;

namespace Lumia.OneGallery.AppData
{
    public static class Extensions
    {
        public delegate IOrphanTimelineItem ItemCreator();

        public static IOrphanTimelineItem ToOrphanTimelineItem(this IMediaFile mediaFile, ItemCreator itemCreator)
        {
            var result = itemCreator.Invoke();

            result.Id = mediaFile.Id;
            result.Source = SourceType.MediaLibrary;
            result.Timestamp = mediaFile.DateCreated.UtcDateTime;
            
            var pos = mediaFile.Location;
            // All three coordinates being zero counts as no location, so the factory's location
            // values stay unchanged.
            if (pos.Latitude != 0 || pos.Longitude != 0 || pos.Altitude != 0)
            {
                result.Latitude = mediaFile.Location.Latitude;
                result.Longitude = mediaFile.Location.Longitude;
                result.LocationId = (new QuadKeyLocation(new Lumia.Location.Location(
                    (double)result.Latitude,(double)result.Longitude)))
                    .QuadKey;
            }
            if (MediaType.Video == mediaFile.MediaType)
            {
                result.IsStoryVideo = global::StoryVideo.Tag.IsStoryVideo(mediaFile.FilePath);

                if (result.IsStoryVideo)
                {
                    string caption;
                    int hResult = global::StoryVideo.Tag.GetSVNM(mediaFile.FilePath, out caption);
                    // A nonzero result or an empty caption falls back to the file name;
                    // "a\b\clip.mp4" yields "clip.mp4".
                    if ( hResult != 0 || caption.Length==0)
                    {
                        var pathParts = mediaFile.FilePath.Split(new char[]{Path.DirectorySeparatorChar} ,StringSplitOptions.RemoveEmptyEntries);
                        caption = pathParts.Last();
                    }
                    result.Caption = caption;

                    Guid storyGuid;
                    hResult = global::StoryVideo.Tag.GetSVID(mediaFile.FilePath, out storyGuid);
                    // The story id is set only when the lookup returns zero.
                    if (hResult == 0)
                    {
                        result.StoryGuid = storyGuid;
                    }
                }
                else
                {
                    // This replaces the timestamp copied earlier.
                    result.Timestamp = VideoMetadata.RestoreDateCreated(mediaFile);
                }
            }

            return result;
        }
    }
}
