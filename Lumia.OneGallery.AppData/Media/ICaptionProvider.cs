/*
 * Declares caption lookup by media id, an awaitable setter, and a change callback.
 */
using System;
using System.Threading.Tasks;

namespace Lumia.OneGallery.AppData.Media
{
    public interface ICaptionProvider
    {
        Action<string> OnCaptionChangedAction { get; }
        string GetCaption(string mediaId);
        Task SetCaption(string mediaId, string caption);
    }
}
