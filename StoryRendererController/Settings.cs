/*
 * Holds global switches for saving and sharing, living images and cinemagraphs, plus the file
 * extensions treated as images and as videos.
 */
namespace StoryRendererController
{
    public static class Settings
    {
        /// <summary>
        /// These are public mutable static fields, so any code can change them at run time and the
        /// change applies to the whole process.
        /// </summary>
        public static bool EnableSavingAndSharing = true;
        public static bool EnableLivingImages = true;
        public static bool EnableCinemagraphs = true;

        // Needed since WP does not have filetype recognition features (eg. http://msdn.microsoft.com/en-us/library/windows/apps/windn303.aspx)
        public static readonly string[] SupportedImageFileExtensions = new string[] { ".jpg", ".jpeg", ".png" }; 
        public static readonly string[] SupportedVideoFileExtensions = new string[] { ".mp4", ".wmv", ".mp4.thm" };
    }
}
