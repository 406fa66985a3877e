/*
 * Declares a handler signature: sender plus status-changed event arguments.
 */
namespace Lumia.OneGallery.AppData.Media
{
    public delegate void MediaContentListStatusChanged(object sender, MediaContentListStatusChangedEventArgs e);
}
