/*
 * Keeps one shared, lazily created instance that holds the current story line, a modified flag, a
 * resource manager and the renderer and analytics event handlers. It also offers static helpers to
 * open the renderer page and to decide whether a media file can be used. Images pass on extension
 * alone, while videos may also need a platform check or a height check.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Phone.Controls;
using StoryRendererComponent;

namespace StoryRendererController
{
    public class StoryRendererInterface
    {
        #region Private fields
        private static StoryRendererInterface _instance;
        #endregion

        #region Public properties
        public static StoryRendererInterface Instance
        {
            get
            {
                // The first read creates the instance, and every later read returns that same
                // object.
                return _instance ?? (_instance = new StoryRendererInterface());
            }
        }
        public StoryRendererEventHandler StoryRendererEvent;
        public StoryRendererAnalyticsEventHandler AnalyticsEvent;

        public StoryLine StoryLineObject { get; set; }

        public bool IsModified { get; set; }

        public ResourceManager AppResManager { get; set; }
        #endregion

        /// <summary>
        /// Starts the story renderer
        /// </summary>
        /// <param name="currentPage"> Page from which the story renderer page is opened.
        /// </param>
        public static void Start(PhoneApplicationPage currentPage)
        {
            // A null page returns before the analytics event, so nothing is recorded or navigated.
            if (currentPage == null)
            {
                return;
            }

            Analytics.AnalyticsEvent(Analytics.StoryRendererAnalyticsEvent.Started);

            // Start the rendering controller page.
            currentPage.NavigationService.Navigate(new Uri("/StoryRendererController;component/StoryRendererPage.xaml", UriKind.Relative));
        }

        public static bool IsFileSupported(string filePath)
        {
            var fileExtension = Path.GetExtension(filePath);

            // This check returns early for a null path, before the ToLower calls below would be
            // reached.
            if (fileExtension == null)
            {
                return false;
            }

            // Matching lowercases the whole path and tests it as a suffix.
            if (Settings.SupportedImageFileExtensions.Any(filePath.ToLower().EndsWith))
            {
                return true;
            }

            if (!Settings.SupportedVideoFileExtensions.Any(filePath.ToLower().EndsWith))
            {
                return false;
            }

            // Background video support.

            if (PlatformDetection.Instance.IsBackGroundVideoCreationSupported)
            {
                return true;
            }

            // Video within given dimension limits.
            var videoProperties = new VideoProperties();

            // If the properties can't be read, the file is rejected. Otherwise heights up to and
            // including 1700 pass, so 1080 passes and 1920 fails.
            if (!videoProperties.Read(filePath))
            {
                return false;
            }            

            return videoProperties.Height <= 1700u;
        }
    }
}
