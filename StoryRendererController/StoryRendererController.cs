/*
 * Builds a timed story from photos and videos. FileDetection chooses the file to play for each
 * item, and StoryLineEdit removes null items, spreads a total duration over the items and sets
 * start, end and date overlays. PlatformDetection gates the video features on the OS version and
 * on hardware figures read once, when its single instance is created. Analytics and
 * LocalizedStrings both read hooks from StoryRendererInterface.Instance and fall back quietly when
 * those hooks are unset. SetTimings and SetOverlays read members of every element, so they suit
 * lines that have already passed through FilterNullElements.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lumia.JpegEditDetectionLibrary;
using Lumia.Media.Packaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Windows.Storage;

namespace StoryRendererController {
    
    /// <summary>
    /// The Analytics class can be used to report usage statistics. Note that the analytics mechanism can be used only if the application has valid analytics event catcher registered. The registration is done in StoryRendererInterface class
    /// </summary>
    public static class Analytics {
        /// <summary>
        /// Sends the enum member's name, not its number, to the registered handler, so renaming a
        /// member changes the reported event string. When no handler is registered the event is
        /// dropped.
        /// </summary>
        public static void AnalyticsEvent(StoryRendererAnalyticsEvent name) {
            string eventName = name.ToString();
            if (StoryRendererInterface.Instance.AnalyticsEvent != null) {
                StoryRendererInterface.Instance.AnalyticsEvent(eventName);
            }
        }

        public enum StoryRendererAnalyticsEvent {
            Started = 0,
            ReplayStarted = 1,
            PlaybackFinished = 2,
            VideoSaved = 3,
            ShowShareMediaTask = 4,
            StoryRendererPageConstructor = 5,
            StoryRendererPageNavigatedTo = 6,
            StoryRendererPageNavigatedFrom = 7,
            MenuEditItemTapped = 8,
            MenuReplayItemTapped = 9,
            MenuShareItemTapped = 10,
            MenuSaveItemTapped = 11,
            EditSelectMusicTapped = 12,
            EditSelectContentTapped = 13,
            EditRandomiseTapped = 14,
        }
    }
    
    public class EditSelectionItem {
        public EditSelectionEnum m_editSelection;

        public string Name { get; set; }
    }
    
    public class ItemList : ObservableCollection<EditSelectionItem> {
        /// <summary>
        /// Adds three fixed entries in this order: content, music, randomise. A consumer that
        /// selects by index depends on this order. If no resource manager is set, each name falls
        /// back to its resource id.
        /// </summary>
        public ItemList() {
            Add(new EditSelectionItem { m_editSelection = EditSelectionEnum.SelectContent, Name = LocalizedStrings.GetString("NLNokiaStorytellerChangePhotosText") });
            Add(new EditSelectionItem { m_editSelection = EditSelectionEnum.SelectMusic, Name = LocalizedStrings.GetString("NLNokiaStorytellerChangeMusicText") });
            Add(new EditSelectionItem { m_editSelection = EditSelectionEnum.Randomise, Name = LocalizedStrings.GetString("NLNokiaStorytellerRandomiseText") });
        }
    }
    
    internal static class TaskExtensions {
        /// <summary>
        /// Has an empty body: the caller drops the task without awaiting it, so the task's
        /// completion and any exception it raises go unobserved here.
        /// </summary>
        public static void Forget(this Task task) {
        }
    }
    
    public static class FileDetection {
        private const double MaxTimeDiffForLivingImages = 60d;

        public static bool IsVideo(string fileName) {
            // Matches by extension suffix, ignoring case, against the configured list. A null or
            // empty name is never a video.
            return !string.IsNullOrEmpty(fileName) && Settings.SupportedVideoFileExtensions.Any(fileExtension => fileName.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsPhoto(string fileName) {
            return !string.IsNullOrEmpty(fileName) && Settings.SupportedImageFileExtensions.Any(fileExtension => fileName.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reports true only when the package type is one of the two living-image types and the
        /// opened package actually exposes a LivingImage. A null or empty name short-circuits to
        /// false, while failures in the storage or package calls propagate to the caller.
        /// </summary>
        public static async Task<bool> IsLivingImageMediaPackage(string fileName) {
            bool isLivingImage = false;
            if (!string.IsNullOrEmpty(fileName)) {
                StorageFile file = await StorageFile.GetFileFromPathAsync(fileName);
                string packageType = await MediaPackageFactory.GetMediaPackageTypeAsync(file);
                if (packageType == Features.ItemTypeLivingImage || packageType == Features.ItemTypeLivingImageWithRichCapture) {
                    IMediaPackage package = await MediaPackageFactory.OpenPackageAsync(file);
                    if (package != null && package.LivingImage != null) {
                        isLivingImage = true;
                    }
                }
            }
            return isLivingImage;
        }

        /// <summary>
        /// Returns the path to play, or null when nothing playable exists. Unsupported extensions,
        /// videos on devices without video playback, and missing files all give null. A photo may
        /// be swapped for its companion ".mp4.thm" clip.
        /// </summary>
        public static string DecidePlaybackFile(string fileName) {
            string playbackFile = null;
            if (IsPhoto(fileName)) {
                bool isLivingCandidate = false;
                // A photo becomes a living-image candidate only if bit 0 of the EXIF Flash tag
                // (flash fired) is clear. Names ending in "_Cinemagraph.jpg" skip this test and
                // reach the else branch, which depends only on EnableCinemagraphs. The suffix
                // check is case-sensitive.
                if (Settings.EnableLivingImages && !fileName.EndsWith("_Cinemagraph.jpg")) {
                    ExifTagReader.Exif exif = new ExifTagReader.Exif();
                    exif.Decode(fileName);
                    if ((exif.Flash & 1u) == 0u) {
                        isLivingCandidate = true;
                    }
                } else if (Settings.EnableCinemagraphs && fileName.EndsWith("_Cinemagraph.jpg")) {
                    isLivingCandidate = true;
                }

                if (isLivingCandidate && PlatformDetection.Instance.IsVideoPlaybackSupported) {
                    // The photo's extension is swapped for ".mp4.thm": "a/b.jpg" and "a/b.jpeg"
                    // become "a/b.mp4.thm".
                    string livingFileName = Path.ChangeExtension(fileName, ".mp4.thm");
                    if (File.Exists(livingFileName)) {
                        // Unknown is the default, so a read or detection failure is handled the
                        // same way as an inconclusive result.
                        JpegEditDetection.EditDetectionResult editResult = JpegEditDetection.EditDetectionResult.Unknown;
                        try {
                            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                                editResult = JpegEditDetection.Detect(stream);
                            }
                        } catch (Exception) {
                        }

                        // NotEdited plays the companion clip, and Unknown plays it only when the
                        // two files were written close together. Any other result keeps the still
                        // photo, because playbackFile stays null and the fallback below applies.
                        switch (editResult) {
                            case JpegEditDetection.EditDetectionResult.NotEdited:
                                playbackFile = livingFileName;
                                break;
                            case JpegEditDetection.EditDetectionResult.Unknown:
                                if (AreFileTimesCloseEnough(fileName, livingFileName)) {
                                    playbackFile = livingFileName;
                                }
                                break;
                        }
                    }
                }

                // This is the fallback for every photo that did not resolve to a companion clip.
                if (playbackFile == null && File.Exists(fileName)) {
                    playbackFile = fileName;
                }
            } else if (IsVideo(fileName) && PlatformDetection.Instance.IsVideoPlaybackSupported && File.Exists(fileName)) {
                playbackFile = fileName;
            }
            return playbackFile;
        }

        /// <summary>
        /// Compares last-write times in either order against a 60-second inclusive limit. Files
        /// written 45 s apart pass and files 61 s apart do not. Any I/O exception counts as not
        /// close.
        /// </summary>
        private static bool AreFileTimesCloseEnough(string fileName, string livingFileName) {
            try {
                DateTime fileTime = File.GetLastWriteTime(fileName);
                DateTime livingFileTime = File.GetLastWriteTime(livingFileName);
                return Math.Abs((livingFileTime - fileTime).TotalSeconds) <= MaxTimeDiffForLivingImages;
            } catch {
                return false;
            }
        }

        public static bool IsSavedPicturesFolderOnSD() {
            // Creates a scratch file in Saved Pictures to learn that folder's real path. The path
            // is read from the returned object, so starting the deletion first does not affect it.
            StorageFile tempFile = KnownFolders.SavedPictures.CreateFileAsync("storyteller_temp.tmp", CreationCollisionOption.ReplaceExisting).GetAwaiter().GetResult();
            DeleteFileAsync(tempFile).Forget();
            // A path starting with "d:" in any case is treated as the SD card.
            return tempFile.Path.ToLower().StartsWith("d:");
        }

        public static bool IsLocalFolderOnSD() {
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            return localFolder.Path.ToLower().StartsWith("d:");
        }

        private static async Task DeleteFileAsync(IStorageItem file) {
            await file.DeleteAsync();
        }
    }
    
    /// <summary>
    /// This class can be used for device detection purposes. For example, devices below minimum specs can be hidden via image capture source.
    /// </summary>
    public class PlatformDetection {
        /// <summary>
        /// Created once, when the type is first used. Every detection result is fixed at that
        /// point, except the two properties that have public setters.
        /// </summary>
        public static readonly PlatformDetection Instance = new PlatformDetection();

        public bool IsStoryRendererSupported { get; private set; }

        public bool IsVideoPlaybackSupported { get; set; }

        public bool IsBackGroundVideoCreationSupported { get; private set; }

        public Windows.Foundation.Size RenderResolution { get; set; }

        private PlatformDetection() {
            IsStoryRendererSupported = false;
            IsVideoPlaybackSupported = false;
            IsBackGroundVideoCreationSupported = false;

            Version version = Environment.OSVersion.Version;
            if (version != null) {
                // Supported on 8.0 builds at or above the threshold, on any 8.x with minor 1 or
                // higher, and on any major version above 8.
                IsStoryRendererSupported = (version.Major == 8 && version.Minor == 0 && version.Build >= 10501) || (version.Major == 8 && version.Minor >= 1) || version.Major > 8;
            }

            try {
                object resolutionValue = DeviceExtendedProperties.GetValue("PhysicalScreenResolution");
                // Without a reported resolution, both video flags keep their false defaults.
                if (resolutionValue == null) {
                    return;
                }
                System.Windows.Size resolution = (System.Windows.Size)resolutionValue;
                int processorCount = Environment.ProcessorCount;
                int pixelCount = (int)resolution.Width * (int)resolution.Height;
                long totalMemory = (long)DeviceExtendedProperties.GetValue("DeviceTotalMemory");
                // Video playback needs the memory threshold plus either enough screen pixels with
                // at least 2 cores, or at least 4 cores at any resolution.
                IsVideoPlaybackSupported = (pixelCount >= 983040 && processorCount >= 2 && totalMemory >= 891289600L) || (processorCount >= 4 && totalMemory >= 891289600L);
                IsBackGroundVideoCreationSupported = processorCount >= 4 && pixelCount >= 2073600 && totalMemory >= 1073741824L;
            } catch {
                IsVideoPlaybackSupported = false;
                IsBackGroundVideoCreationSupported = false;
            }
        }
    }
    
    internal static class StoryLineEdit {
        /// <summary>
        /// Always returns a new StoryLine and leaves the input untouched. A null StoryElements list
        /// yields the new line with no copied elements.
        /// </summary>
        public static StoryLine FilterNullElements(StoryLine input) {
            StoryLine result = new StoryLine();
            if (input.StoryElements == null) {
                return result;
            }
            result.StoryElements.AddRange(input.StoryElements.Where(s => s != null));
            return result;
        }

        /// <summary>
        /// Writes each element's Duration so that the durations sum to storyDuration. Two elements
        /// split it 80/20. Three or more get 3 s for the first, 3 s for the last and the rest for
        /// the middle.
        /// </summary>
        public static void SetTimings(StoryLine storyLine, double storyDuration) {
            List<StoryElement> elements = storyLine.StoryElements;
            int count = elements.Count;
            double startDuration = 3d;
            double endDuration = 3d;
            double minDuration = 1d;
            double videoFactor = 2.5;

            switch (count) {
                case 0:
                    break;
                case 1:
                    elements[0].Duration = storyDuration;
                    break;
                case 2:
                    elements[0].Duration = 0.8 * storyDuration;
                    elements[elements.Count - 1].Duration = 0.2 * storyDuration;
                    break;
                default:
                    // At or below 7 s the fixed ends would not fit, so every element gets an equal
                    // share: 6 s over 3 elements gives 2 s each.
                    if (storyDuration <= startDuration + minDuration + endDuration) {
                        double equalDuration = storyDuration / count;
                        for (int i = 0; i < count; i++) {
                            if (elements[i] != null) {
                                elements[i].Duration = equalDuration;
                            }
                        }
                        return;
                    }
                    if (count >= 3) {
                        elements[0].Duration = startDuration;
                        elements[elements.Count - 1].Duration = endDuration;
                        double middleDuration = storyDuration - startDuration - endDuration;
                        int middleCount = count - 2;
                        int videoCount = elements.Skip(1).Take(count - 2).Count(item => item.ElementType == StoryElement.ElementTypeEnum.Video);
                        int photoCount = middleCount - videoCount;
                        double factor = videoFactor;
                        // A video gets 2.5 times a photo's time. For example, 20 s with 5
                        // elements, one of them a middle video, leaves 14 s for 2 photos and 1
                        // video: 14/4.5 ≈ 3.11 s per photo and ≈ 7.78 s for the video.
                        double photoDuration = middleDuration / (photoCount + factor * videoCount);
                        double videoDuration = factor * photoDuration;
                        if (videoCount > 0) {
                            // If either share drops below 1 s, the factor is recomputed so that
                            // photos get exactly 1 s and the videos split what remains. For
                            // example, 4 middle videos in 2 s give factor 0.5, photo 1 s and video
                            // 0.5 s.
                            if (photoDuration < minDuration || videoDuration < minDuration) {
                                factor = (middleDuration - minDuration * photoCount) / (minDuration * videoCount);
                                photoDuration = middleDuration / (photoCount + factor * videoCount);
                                videoDuration = factor * photoDuration;
                            }
                        }
                        // If a share is still below 1 s, the middle time is split equally instead:
                        // in the example above, 0.5 s each.
                        if (photoDuration < minDuration || videoDuration < minDuration) {
                            photoDuration = middleDuration / middleCount;
                            videoDuration = middleDuration / middleCount;
                        }
                        for (int i = 1; i < count - 1; i++) {
                            // The video count above comes from ElementType, while this assignment
                            // classifies each element by its file extension.
                            elements[i].Duration = FileDetection.IsVideo(elements[i].FileName) ? videoDuration : photoDuration;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Checks for non-decreasing order, so equal timestamps count as sorted. Empty and
        /// single-element lines are sorted.
        /// </summary>
        private static bool IsStorylineSortedByDate(StoryLine storyLine) {
            List<StoryElement> elements = storyLine.StoryElements;
            bool isSorted = true;
            if (elements.Count > 0) {
                DateTime previous = elements[0].DateTime;
                for (int i = 1; i < elements.Count; i++) {
                    if (elements[i].DateTime < previous) {
                        isSorted = false;
                        break;
                    }
                    previous = elements[i].DateTime;
                }
            }
            return isSorted;
        }

        public static void SetOverlays(StoryLine storyLine) {
            List<StoryElement> elements = storyLine.StoryElements;
            if (elements.Count > 0) {
                DateTime firstDate = elements.Min(c => c.DateTime);
                DateTime lastDate = elements.Max(c => c.DateTime);
                string dateRange = firstDate.ToShortDateString();
                string lastDateString = lastDate.ToShortDateString();
                // When both ends format to the same short date, the range is that one date.
                // Otherwise it is "first - last".
                if (string.Compare(lastDateString, dateRange, StringComparison.InvariantCultureIgnoreCase) != 0) {
                    dateRange = dateRange + " - " + lastDateString;
                }
                storyLine.DateRangeString = dateRange;
            }

            // For an empty line this branch still runs, but every loop is a no-op.
            if (IsStorylineSortedByDate(storyLine)) {
                Dictionary<DateTime, int> dateCounts = new Dictionary<DateTime, int>();
                foreach (DateTime date in elements.Select(storyElement => storyElement.DateTime.Date)) {
                    if (dateCounts.ContainsKey(date)) {
                        dateCounts[date] = dateCounts[date] + 1;
                    } else {
                        dateCounts.Add(date, 1);
                    }
                }

                int count = elements.Count;
                DateTime mostCommonDate = default(DateTime);
                int mostCommonCount = 0;
                foreach (KeyValuePair<DateTime, int> pair in dateCounts) {
                    // Only a strictly greater count replaces the current best, so on a tie the
                    // pair enumerated first keeps the lead.
                    if (pair.Value > mostCommonCount) {
                        mostCommonDate = pair.Key;
                        mostCommonCount = pair.Value;
                    }
                }

                // Marks only the first middle element (neither first nor last) that falls on the
                // most common day. ShowDate is not cleared here on other elements.
                for (int i = 1; i < count - 1; i++) {
                    if (elements[i].DateTime.Date == mostCommonDate) {
                        elements[i].ShowDate = true;
                        break;
                    }
                }

                // A middle element gets the default overlay if it has a caption or shows the date.
                // Elements that match neither keep their current OverlayType.
                for (int i = 1; i < count - 1; i++) {
                    if (!string.IsNullOrEmpty(elements[i].CaptionString) || elements[i].ShowDate) {
                        elements[i].OverlayType = StoryElement.OverlayTypeEnum.Default;
                    }
                }

                // The first element is assigned last, so in a one-element line StartOfTheStory
                // overrides EndOfTheStory.
                if (count >= 1) {
                    elements[count - 1].OverlayType = StoryElement.OverlayTypeEnum.EndOfTheStory;
                    elements[0].OverlayType = StoryElement.OverlayTypeEnum.StartOfTheStory;
                }
            } else {
                // For an unsorted line, date labels are cleared on every element, and middle
                // overlays depend on captions alone.
                foreach (StoryElement element in elements) {
                    element.ShowDate = false;
                }

                for (int i = 1; i < elements.Count - 1; i++) {
                    if (!string.IsNullOrEmpty(elements[i].CaptionString)) {
                        elements[i].OverlayType = StoryElement.OverlayTypeEnum.Default;
                    }
                }

                if (elements.Count >= 1) {
                    elements[elements.Count - 1].OverlayType = StoryElement.OverlayTypeEnum.EndOfTheStory;
                    elements[0].OverlayType = StoryElement.OverlayTypeEnum.StartOfTheStory;
                }
            }
        }
    }
    
    /// <summary>
    /// Class for converting string id's to localized strings
    /// </summary>
    public class LocalizedStrings {
        /// <summary>
        /// Returns the id itself when no resource manager is registered or the resource lookup
        /// returns null, so an untranslated key shows up as text instead of null.
        /// </summary>
        public static string GetString(string id) {
            System.Resources.ResourceManager resourceManager = StoryRendererInterface.Instance.AppResManager;
            string text = null;
            if (resourceManager != null) {
                text = resourceManager.GetString(id);
            }
            return text ?? id;
        }
    }
}
