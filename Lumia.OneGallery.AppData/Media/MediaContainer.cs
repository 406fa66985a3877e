using ExifTagReader;
using Lumia.JpegEditDetectionLibrary;
using Lumia.Media.Packaging;
using Lumia.MediaPortal.Base;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lumia.OneGallery.AppData.Media
{
    /// <summary>
    /// Media container class used in AppData when checking media type from filepath.
    /// </summary>
    public class MediaContainer
    {
        private static readonly string[ , ] SupportedPairs =
        {
            {"avi", "video/avi"},
            {"mp4", "video/mp4"},
            {"mp4.thm", "video/mp4"},
            {"wmv", "video/x-ms-wmv"},
            {"jpg", "image/jpeg"},
            {"jpeg", "image/jpeg"},
            {"gif", "image/gif"},
            {"png", "image/png"},
            {"mp4.tnl", "image/jpg"},
        };

        private const string NarFileEndingCinemagraph = "_cinemagraph.jpg";
        private const string FileSmartTag = "_smart";
        private const string FileRefocusTag = "_refocus";
        private const string FileRichTag = "_rich";
        private const string FileMomentTag = "_moment";

        /// <summary>
        /// The maximum time difference between relatedContent file and media
        /// </summary>
        private const double MaxTimeDiffLivingImages = 60;
        
        private enum EditStatusType
        {
            None=0,
            Unknown =1,
            Edited=2,
            Reframed=3
        }

        /// <summary>
        /// Gets the mime type for the given file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The mime type.</returns>
        internal static string GetMimeTypeForSupportedFile(string filePath)
        {
            if (filePath != null)
            {
                // ToLower here uses the current culture, unlike the invariant lowering in Create;
                // the table keys are plain lowercase ASCII.
                filePath = filePath.ToLower();

                // Pairs are tried in table order and the first matching extension wins, so
                // "x.mp4.tnl" maps to "image/jpg" only because "mp4" does not end the name. A null
                // path, or one with no listed extension, yields null.
                for (int i = 0; i < SupportedPairs.GetLength(0); i++)
                {
                    // find correct extension to see which type this file is
                    if (filePath.EndsWith("." + SupportedPairs[i, 0]))
                    {
                        return SupportedPairs[i, 1];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Initializes a new instance of the MediaContainer class. Initializes container type value
        /// to the value of <see cref="MediaContainerType.Unknown"/>.
        /// </summary>
        private MediaContainer()
        {
            this.ContainerType = MediaContainerType.Unknown;
        }

        #region Properties

        /// <summary>
        /// Gets the file path for the media.
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// Gets the preview file path for the media.
        /// </summary>
        public string SourcePreview { get; private set; }

        /// <summary>
        /// Gets the content file path for the media.
        /// </summary>
        public string RichContent { get; private set; }

        /// <summary>
        /// Gets the related video file path for the media.
        /// </summary>
        public string RelatedVideoPath { get; private set; }

        /// <summary>
        /// Related video item's preview path.
        /// </summary>
        public string RelatedVideoPreview { get; private set; }

        /// <summary>
        /// NAR file for the media.
        /// </summary>
        public string RelatedNar { get; private set; }
                
        /// <summary>
        /// Gets the container type for the media.
        /// </summary>
        public MediaContainerType ContainerType { get; private set; }

        /// <summary>
        /// Width of the media.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Height of the media.
        /// </summary>       
        public int Height { get; private set; }

        /// <summary>
        /// Orientation of media
        /// </summary>
        public int Orientation { get; private set; }
        
        /// <summary>
        /// Gets the xml payload from relive file.
        /// </summary>
        public byte[] Xml { get; private set; }

        #endregion

        #region Static methods

        /// <summary>
        /// Creates new media container item from the given file.
        /// </summary>
        /// <param name="mediaFile">The media file.</param>
        /// <param name="isRichContentEnabled">Wheter to include rich content in the container.</param>
        /// <returns>The created item.</returns>
        public async static Task<MediaContainer> Create(IMediaFile mediaFile, bool isRichContentEnabled)
        {
            // Create the MediaContainer
            var container = new MediaContainer();

            // Everything below compares and stores the lowercased path, so Source and every
            // derived side-file path are lowercase too.
            var filePath = mediaFile.FilePath.ToLower(CultureInfo.InvariantCulture);
            EditStatusType editStatus = EditStatusType.None;
            string mimeType = GetMimeTypeForSupportedFile(filePath);
            container.Source = filePath;
            container.SourcePreview = mediaFile.ThumbnailLargePath;
            container.Width = (int)mediaFile.Dimensions.Width;
            container.Height = (int)mediaFile.Dimensions.Height;
            container.Orientation = mediaFile.Orientation;

            // Only "image/jpeg" gets edit detection; ".mp4.tnl" maps to "image/jpg" and keeps
            // EditStatusType.None, which lets its related content always play.
            if (mimeType == "image/jpeg")
            {
                editStatus = IsJpegImageEdited(filePath);
            }

            // Package parsing runs first, and when it recognises a Relive or living image payload
            // the container is returned at once, skipping all the side-file checks below.
            if (isRichContentEnabled)
            {
                if (filePath.EndsWith(".jpg"))
                {
                    bool richContentAdded = false;
                    // Just use some file to parse...
                    var file = await StorageFile.GetFileFromPathAsync(filePath);

                    // Any failure while opening or reading the package is swallowed, and the
                    // method falls through to the file-name and side-file rules as if no package
                    // existed.
                    try
                    {
                        var package = await MediaPackageFactory.OpenPackageAsync(file);
                        if (package != null)
                        {
                            if (package.Relive != null)
                            {
                                var relive = new ReliveReader(package.Relive);
                                container.Xml = relive.GetReliveXmlData();
                                container.ContainerType = MediaContainerType.Nar;
                                container.RelatedNar = filePath;

                                richContentAdded = true;
                            }
                            else if (package.LivingImage != null)
                            {
                                // Franken living  image
                                var living = new LivingImageReader(package.LivingImage);
                                // The whole embedded thumbnail is read into memory just to parse
                                // its EXIF orientation.
                                byte[] bytes = new byte[living.GetThumbnail().Size];
                                using (var reader = new DataReader(living.GetThumbnail()))
                                {
                                    await reader.LoadAsync((uint)living.GetThumbnail().Size);
                                    reader.ReadBytes(bytes);
                                }
                                ExifTagReader.Exif exif = new Exif(bytes);
                                // The embedded payload counts as this image's living image only
                                // when its thumbnail orientation matches the media file's;
                                // otherwise the package result is ignored and the side-file rules
                                // decide.
                                if (container.Orientation == exif.Orientation)
                                {
                                    // Container is only franken living image
                                    container.ContainerType = MediaContainerType.FrankenLivingImage;
                                    // The video, its preview and the rich content all point at the
                                    // jpg itself, because the payload is embedded in that file.
                                    container.RelatedVideoPath = container.Source;
                                    container.RelatedVideoPreview = container.Source;
                                    container.RichContent = filePath;
                                    richContentAdded = true;
                                }
                            }
                        }
                    }
                    catch (Exception) { }

                    if (richContentAdded)
                    {
                        return container;
                    }
                }
            }

            // Just make sure livingImageFile and NarFile don't contain invalid path information
            // It creates exceptions...
            string narFile = GetNarFile(filePath);
            // Names ending in "_cinemagraph.jpg" take this branch exclusively; the rich, living
            // image, high-res and NAR checks in the other branch never apply to them.
            if (IsNarFileDependentJpgFile(filePath, NarFileEndingCinemagraph))
            {
                string relatedVideoPath;
                string relatedVideoPreviewPath;
                
                // A ".mp4.thm" side file that passes the edit check wins over a NAR file; the NAR
                // is tried only as the older cinemagraph form.
                if (GetCinemagraphContent(filePath, editStatus, out relatedVideoPath, out relatedVideoPreviewPath))
                {
                    container.ContainerType = MediaContainerType.Cinemagraph;
                    container.RelatedVideoPath = relatedVideoPath;
                    container.RelatedVideoPreview = relatedVideoPreviewPath;
                }
                else if (narFile != null && CheckIfReliveContentShouldPlay(editStatus, filePath, narFile))
                {
                    container.ContainerType = MediaContainerType.CinemagraphOld;
                    container.RelatedNar = GetNarFile(filePath);
                }
                else
                {
                    // A cinemagraph-named file with no playable side content falls back to a plain
                    // picture.
                    container.ContainerType = MediaContainerType.Picture;
                }
            }
            else
            {
                // An unsupported extension leaves ContainerType as Unknown, which also stops the
                // living image and NAR upgrades below, since they apply only to Picture.
                if (!string.IsNullOrEmpty(mimeType))
                {
                    if (mimeType.Contains("video"))
                    {
                        container.ContainerType = MediaContainerType.Video;
                    }
                    else
                    {
                        container.ContainerType = MediaContainerType.Picture;
                    }
                }
                // "_rich" anywhere in the path counts, including folder names, but the type
                // changes only when a ".nar" file exists beside it. A Rich result is then kept by
                // the later checks, which upgrade only Picture.
                if (IsRich(filePath))
                {
                    if (narFile != null)
                    {
                        // richImageFile is also supported if narFile exists for a given file
                        container.ContainerType = MediaContainerType.Rich;
                    }
                }
                if (filePath.EndsWith(".jpg"))
                {
                    string reliveContentPath;
                    string reliveContentPreview;
                    // GetReliveContent only runs when rich content is enabled, and the video paths
                    // are set even when the type is not upgraded, for example on a Rich item.
                    if (isRichContentEnabled && GetReliveContent(filePath, editStatus, out reliveContentPath, out reliveContentPreview))
                    {
                        // Only normal images which are picture
                        if (container.ContainerType == MediaContainerType.Picture)
                        {
                            container.ContainerType = MediaContainerType.LivingImage;
                        }

                        container.RelatedVideoPath = reliveContentPath;
                        container.RelatedVideoPreview = reliveContentPreview;
                    }

                    // Replace swaps every ".jpg" in the path, not only the extension, so a folder
                    // name containing ".jpg" would also change.
                    string richImageFile = filePath.ToLower().Replace(".jpg", "__highres.jpg");
                    if (OnDisk(richImageFile) != null && CheckIfReliveContentShouldPlay(editStatus, filePath, richImageFile))
                    {
                        container.RichContent = richImageFile;
                    }

                    // This runs after the living image check, so an item already set to
                    // LivingImage stays so and only gains RelatedNar.
                    if (narFile != null && CheckIfReliveContentShouldPlay(editStatus, filePath, narFile))
                    {
                        if (container.ContainerType == MediaContainerType.Picture)
                        {
                            container.ContainerType = MediaContainerType.Nar;
                        }

                        container.RelatedNar = narFile;
                    }
                }
            }

            return container;
        }

        #region static functions
        /// <summary>
        /// Checks if file is smart (synthetic image).
        /// </summary>
        /// <param name="file">The file name.</param>
        public static bool IsSmart(string file)
        {
            return file.ToLower(CultureInfo.InvariantCulture).Contains(FileSmartTag);
        }

        /// <summary>
        /// Checks if file is Refocus type.
        /// </summary>
        /// <param name="file">The file name.</param>
        public static bool IsRefocus(string file)
        {
            return file.ToLower(CultureInfo.InvariantCulture).EndsWith(FileRefocusTag);
        }

        /// <summary>
        /// Checks if file is Moment.
        /// </summary>
        /// <param name="file">The file name.</param>
        public static bool IsMoment(string file)
        {
            return file.ToLower(CultureInfo.InvariantCulture).EndsWith(FileMomentTag);
        }

        /// <summary>
        /// Checks if file is rich image.
        /// </summary>
        /// <param name="file">The file name.</param>
        public static bool IsRich(string file)
        {
            return file.ToLower(CultureInfo.InvariantCulture).Contains(FileRichTag);
        }

        /// <summary>
        /// Checks if file is nar file.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool IsNarFile(string file)
        {
            // True only when a file with the ".nar" extension exists on disk, so this does file
            // I/O on every call.
            return GetNarFile(file) != null;
        }

        /// <summary>
        /// Gets the firepath for file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetNarFile(string file)
        {
            // ChangeExtension replaces only the last extension: "a.mp4.thm" becomes "a.mp4.nar".
            string narFile = Path.ChangeExtension(file, ".nar");
            if (OnDisk(narFile) == null)
            {
                return null;
            }

            return narFile;
        }

        /// <summary>
        /// The file on disk at the path, whatever the case of its letters, as the phone's file
        /// system finds it; null when there is none.
        /// </summary>
        internal static string OnDisk(string file)
        {
            try
            {
                return StorageFile.GetFileFromPathAsync(file).AsTask().GetAwaiter().GetResult().Path;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Method that check wheter the given file has a reliveFile connected in it.
        /// </summary>
        /// <param name="fileName">Filepath of the file</param>
        /// <param name="narFileEnding">The ending of the nar file.</param>
        /// <returns></returns>
        public static bool IsNarFileDependentJpgFile(string fileName, string narFileEnding)
        {
            if (fileName == null)
            {
                // The reported parameter name is "file", not "fileName".
                throw new ArgumentNullException("file");
            }

            if (string.IsNullOrEmpty(narFileEnding))
            {
                throw new ArgumentNullException("narFileEnding");
            }

            // The ending is matched against the lowercased name, so a mixed-case ending would
            // never match.
            if (fileName.ToLower().EndsWith(narFileEnding))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists all associated files to single media file.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static List<string> GetAssociatedFiles(string file)
        {
            var associatedFiles = new List<string>();

            //Primary image
            associatedFiles.Add(file);
            //NAR videos and previews if they exist
            associatedFiles.Add(Path.ChangeExtension(file, ".mp4.thm"));
            associatedFiles.Add(Path.ChangeExtension(file, ".mp4.tnl"));

            // Only photos can have additional files..
            if (file.ToLower().EndsWith(".jpg"))
            {
                // highres images if they exist
                associatedFiles.Add(file.ToLower().Replace(".jpg", "__highres.jpg"));
                associatedFiles.Add(file.ToLower().Replace(".jpg", "_ev0__highres.jpg"));
                associatedFiles.Add(file.ToLower().Replace(".jpg", "_evminus__highres.jpg"));
                associatedFiles.Add(file.ToLower().Replace(".jpg", "_evplus__highres.jpg"));
                associatedFiles.Add(file.ToLower().Replace(".jpg", "__highres.dng"));
                associatedFiles.Add(file.ToLower().Replace(".jpg", "_ev0__highres.dng"));
                associatedFiles.Add(file.ToLower().Replace(".jpg", "_evminus__highres.dng"));
                associatedFiles.Add(file.ToLower().Replace(".jpg", "_evplus__highres.dng"));

                // Nar bongo file
                associatedFiles.Add(Path.ChangeExtension(file, ".nar"));
            }

            // Remove those file paths which do not point to real files
            for (int i = (associatedFiles.Count - 1); i >= 0; i--)
            {
                associatedFiles[i] = OnDisk(associatedFiles[i]);
                if (associatedFiles[i] == null)
                {
                    associatedFiles.RemoveAt(i);
                }
            }

            return associatedFiles;
        }

        /// <summary>
        /// Tells if the given jpg -file is edited. Checks if the file has some editor app name in its metadata. 
        /// This is legacy support for images taken without newer lumia camera.
        /// </summary>
        /// <param name="file">The image file path.</param>
        /// <returns>True if the file is confirmed to have been edited from the originally taken image.</returns>
        private static EditStatusType IsJpegImageEdited(string file)
        {
            EditStatusType status = EditStatusType.None;

            // Update edit detection check, always since if we can't detect these editations the situation may be worse
            // than not detect them at all..
            // Also check the lastWriteTime, because sources (phone tuner) can fake today value to some older file. (PQS-5355 / PQS-5386)
            JpegEditDetection.EditDetectionResult result = JpegEditDetection.EditDetectionResult.RemoveEditMark;
            try
            {
                using (FileStream stream = new FileStream(OnDisk(file), FileMode.Open, FileAccess.Read))
                {
                    result = JpegEditDetection.Detect(stream);
                }
            }
            catch (Exception)
            {
                // What ever.
            }

            // Every detection result not listed below, including Reframed, blocks related content
            // in CheckIfReliveContentShouldPlay.
            if (result == JpegEditDetection.EditDetectionResult.Reframed)
            {
                status = EditStatusType.Reframed;
            }
            else if (result == JpegEditDetection.EditDetectionResult.NotEdited)
            {
                status = EditStatusType.None;
            }
            else if (result == JpegEditDetection.EditDetectionResult.RemoveEditMark)
            {
                status = EditStatusType.Unknown;
            }
            else
            {
                status = EditStatusType.Edited;
            }

            return status;
        }

        /// <summary>
        /// Gets the Relive content if there's any available.
        /// </summary>
        /// <param name="file">The image file path.</param>
        /// <param name="editStatus">Picture edit status.</param>
        /// <param name="relatedVideoPath">The related video file path.</param>
        /// <param name="previewVideoPath">The related video preview file path.</param>
        /// <returns>True if Relive content exists, false otherwise.</returns>
        private static bool GetReliveContent(string file, EditStatusType editStatus, out string relatedVideoPath, out string previewVideoPath)
        {
            bool returnBool = false;
            // The outputs are empty strings, never null, when nothing is found. A missing
            // ".mp4.tnl" still returns true, with an empty preview.
            relatedVideoPath = previewVideoPath = string.Empty;

            // Check if there's any Relive content associated with this image
            string reliveContentPath = Path.ChangeExtension(file, ".mp4.thm");
            if (OnDisk(reliveContentPath) != null && CheckIfReliveContentShouldPlay(editStatus, file, reliveContentPath))
            {
                relatedVideoPath = reliveContentPath;
                returnBool = true;

                string reliveContentPreviewPath = Path.ChangeExtension(file, ".mp4.tnl");

                if (OnDisk(reliveContentPreviewPath) != null)
                {
                    previewVideoPath = reliveContentPreviewPath;
                }
            }

            return returnBool;
        }

        /// <summary>
        /// Gets the Relive (cinemagraph) content if there's any available.
        /// </summary>
        /// <param name="file">The image file path.</param>
        /// <param name="editStatus">Picture edit status.</param>
        /// <param name="relatedVideoPath">The related video file path.</param>
        /// <param name="previewVideoPath">The related video preview file path.</param>
        /// <returns>True if Relive content exists, false otherwise.</returns>
        private static bool GetCinemagraphContent(string file, EditStatusType editStatus, out string relatedVideoPath, out string previewVideoPath)
        {
            bool returnBool = false;
            // Same lookup as GetReliveContent; a cinemagraph uses the same ".mp4.thm" and
            // ".mp4.tnl" side files.
            relatedVideoPath = previewVideoPath = string.Empty;

            // Check if there's any Relive content associated with this image
            string reliveContentPath = Path.ChangeExtension(file, ".mp4.thm");
            if (OnDisk(reliveContentPath) != null && CheckIfReliveContentShouldPlay(editStatus, file, reliveContentPath))
            {
                relatedVideoPath = reliveContentPath;
                returnBool = true;

                string reliveContentPreviewPath = Path.ChangeExtension(file, ".mp4.tnl");

                if (OnDisk(reliveContentPreviewPath) != null)
                {
                    previewVideoPath = reliveContentPreviewPath;
                }
            }

            return returnBool;
        }

        /// <summary>
        /// Checks if Relive content should be played for the media file.
        /// </summary>
        /// <param name="editStatus"></param>
        /// <param name="file">The image file path.</param>
        /// <param name="reliveContentPath">The related Relive content file path.</param>
        /// <returns>True if Relive content should be played, false otherwise.</returns>
        private static bool CheckIfReliveContentShouldPlay(EditStatusType editStatus, string file, string reliveContentPath)
        {
            // Not edited always plays. Unknown plays only when the two files were last written
            // within 60 seconds of each other. Edited and Reframed never play.
            if (editStatus == EditStatusType.None ||
                (editStatus == EditStatusType.Unknown && AreFileTimesCloseEnough(file, reliveContentPath)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if there are small differences between file dates.
        /// </summary>
        /// <param name="fileName">Original file name</param>
        /// <param name="livingFileName">Living image file name</param>
        /// <returns>True if the time difference is small enough.
        /// False otherwise.</returns>
        private static bool AreFileTimesCloseEnough(string fileName, string livingFileName)
        {
            try
            {
                DateTime originalTime = File.GetLastWriteTime(OnDisk(fileName));
                DateTime livingImageTime = File.GetLastWriteTime(OnDisk(livingFileName));

                // Absolute seconds between times.
                double diffSeconds = Math.Abs((livingImageTime - originalTime).TotalSeconds);

                return diffSeconds <= MaxTimeDiffLivingImages;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #endregion
    }
}
