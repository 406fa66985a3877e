/*
 * Reads and writes media captions through an IPersistentStorage, keyed by media id. Both
 * operations fetch the stored item by blocking on the storage call. A missing item or caption
 * reads as an empty string, and a write to a missing item is dropped.
 */
using System;
using System.Threading.Tasks;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Utils;
using Lumia.OneGallery.Persistence;

namespace Lumia.OneGallery.AppData.Media
{
    class PersistentStorageCaptionProvider : ICaptionProvider
    {
        private readonly IPersistentStorage _storage;

        private IOrphanTimelineItem GetItem(string mediaId)
        {
            // The lookup runs on the thread pool, and .Result blocks the caller until it
            // completes, wrapping any failure in an AggregateException.
            var task = Task.Run(async () => await _storage.GetItem(mediaId));
            return task.Result;
        }

        public string GetCaption(string mediaId)
        {
            var item = GetItem(mediaId);
            if (item == null)
                return String.Empty;

            return item.Caption ?? String.Empty;
        }

        public async Task SetCaption(string mediaId, string caption)
        {
            var item = GetItem(mediaId);
            if (item == null)
            {
                return;
            }

            item.Caption = caption;
            // The updated item is reinserted in storage, and the callback fires only after the
            // insert has finished.
            await _storage.InsertItems(new[] { item }, true);

            DelegateHelper.SafeInvoke(OnCaptionChangedAction, mediaId);
        }

        public Action<string> OnCaptionChangedAction { get; private set; }

        public PersistentStorageCaptionProvider(IPersistentStorage storage, Action<string> onCaptionChangedAction)
        {
            _storage = storage;
            OnCaptionChangedAction = onCaptionChangedAction;
        }
    }
}
