/*
 * Describes one media item of a story and builds it from a file path. Create classifies the path
 * as photo or video. For a photo that turns out to be a living image, it extracts the embedded
 * video to an .mp4 in the local svtmp folder and uses that path instead. When nothing matches,
 * Create falls back to the preview file as a photo. ResetTempDirectory removes svtmp with its
 * extracted videos, and Create recreates the folder when needed; the overlay fields are read by
 * OverlayRendering when the element is drawn.
 */
using Lumia.Media.Packaging;
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace StoryRendererController
{
    [DataContract]
    public class StoryElement
    {
        /// <summary>
        /// OverlayRendering has no case for None, so None, like any unlisted value, yields a null
        /// bitmap.
        /// </summary>
        public enum OverlayTypeEnum
        {
            None = 0,
            Default = 1,
            StartOfTheStory = 2,
            EndOfTheStory = 3
        }

        /// <summary>
        /// Create assigns only Photo or Video; a living image is classified through the path of its
        /// extracted .mp4.
        /// </summary>
        public enum ElementTypeEnum
        {
            Empty = 0,
            Photo = 1,
            Video = 2,
            LivingImageMediaPackage = 3,
        }

        [DataMember]
        public IRandomAccessStream FileStream { get; set; }

        [DataMember]
        public string FileName { get; private set; }
        [DataMember]
        public string PreviewFileName { get; private set; }

        [DataMember]
        public DateTime DateTime { get; set; }

        [DataMember]
        public string CaptionString { get; set; }

        [DataMember]
        public string LocationString { get; set; }

        [DataMember]
        public double Duration { get; set; } // Seconds

        [DataMember]
        public bool ShowDate { get; set; }

        [DataMember]
        public OverlayTypeEnum OverlayType { get; set; }

        [DataMember]
        public ElementTypeEnum ElementType { get; set; }

        /// <summary>
        /// Deletes the svtmp folder and everything in it. A missing folder and a failed delete are
        /// both swallowed, so the method just returns and may leave files behind.
        /// </summary>
        static public async Task ResetTempDirectory()
        {
            StorageFolder tempDirectory = null;

            try
            {
                tempDirectory = await ApplicationData.Current.LocalFolder.GetFolderAsync("svtmp");
            }
            catch
            {
                return;
            }

            if (tempDirectory == null)
            {
                return;
            }

            try
            {
                // This will fail if there's stuff in the folder that's in use. We don't want to explicitly check whether 
                // stuff is in use (race conditions?), so the try-catch is needed for now.
                await tempDirectory.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch
            {
                return;
            }
        }

		/// <summary>
		/// Creates a story element, automatically probing the fileName to see whether it's 
		/// a living image, video or a photo.
		/// </summary>
        static public async Task<StoryElement> Create(string fileName, string previewFileName)
        {
            StoryElement storyElement = null;

            if (!string.IsNullOrEmpty(fileName))
            {
                // Only paths that look like photos are probed for a living image package.
                if (FileDetection.IsPhoto(fileName))
                {
                    try
                    {
                        var file = await StorageFile.GetFileFromPathAsync(fileName);
                        var mediaPackageType = await MediaPackageFactory.GetMediaPackageTypeAsync(file);

                        // Both living image package types are handled alike; any other type, or a
                        // package without a LivingImage, leaves fileName unchanged.
                        if (mediaPackageType == Features.ItemTypeLivingImage || mediaPackageType == Features.ItemTypeLivingImageWithRichCapture)
                        {
                            var mediaPackage = await MediaPackageFactory.OpenPackageAsync(file);

                            if (mediaPackage != null && mediaPackage.LivingImage != null)
                            {
                                var livingImageReader = new LivingImageReader(mediaPackage.LivingImage);

                                StorageFolder tempDirectory = await ApplicationData.Current.LocalFolder.CreateFolderAsync("svtmp", CreationCollisionOption.OpenIfExists);
                                // The extract is named after the source file with the extension
                                // changed, so IMG_1.jpg becomes svtmp/IMG_1.mp4, and it overwrites
                                // an earlier extract with the same name.
                                StorageFile tempMP4File = await tempDirectory.CreateFileAsync(Path.ChangeExtension(file.Name, ".mp4"), CreationCollisionOption.ReplaceExisting);

                                // The using blocks close the temp file and the package's video
                                // stream once the copy ends, before the path is handed on.
                                using (var stream = await tempMP4File.OpenAsync(FileAccessMode.ReadWrite))
                                {
                                    var outputStream = stream.AsStream();
                                    using var videoStream = livingImageReader.GetVideo().AsStream();
                                    await videoStream.CopyToAsync(outputStream);
                                }

                                // Currently (8.1), only pictures support IRandomAccessStream as a source.
                                //    Therefore, instead of giving IRandomAccessStream -> Composition API we give it everything as fileName
                                fileName = tempMP4File.Path;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Classification runs again on the possibly replaced path. If probing threw,
                // fileName is still the original, so a living image is then treated as a plain
                // photo.
                if (FileDetection.IsPhoto(fileName))
                {
                    storyElement = new StoryElement(fileName, ElementTypeEnum.Photo);
                }
                else if (FileDetection.IsVideo(fileName))
                {
                    storyElement = new StoryElement(fileName, ElementTypeEnum.Video);
                }
            }

            // Reached when fileName is empty or matches neither photo nor video. The preview path
            // is used as a photo and is also kept as PreviewFileName; with no preview the method
            // returns null.
            if (storyElement == null && previewFileName != null) // Assume the file is still being copied, fallback to preview
            {
                storyElement = new StoryElement(previewFileName, ElementTypeEnum.Photo);
            }

            if (storyElement != null)
            {
                storyElement.PreviewFileName = previewFileName;
            }

            return storyElement;
        }

        /// <summary>
        /// Private, so elements are built only through Create; FileName and PreviewFileName are set
        /// only here and in Create.
        /// </summary>
        private StoryElement(string fileName, ElementTypeEnum elementType)
        {
            FileName = fileName;
            ElementType = elementType;
        }
    }
}
