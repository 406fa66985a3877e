namespace Lumia.OneGallery.Common.Settings
{
    /// <summary>
    /// The app's user settings.
    /// </summary>
    public class OneGallerySettings
    {
        public bool IsSharingEnabled { get; set; }
    }
}
