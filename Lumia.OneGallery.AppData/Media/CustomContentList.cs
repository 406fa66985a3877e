/*
 * Presents a caller-supplied list of items as a media content list. The starting selection comes
 * from either an item Id or an index, depending on which constructor is used. Initialize copies
 * the Ids of the shared item list, under a lock, into the base class's ItemIds and then picks the
 * selection through Reselect. Both constructors register OnContentChanged with the storage, so
 * deletions reported there are removed from the same item list under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;

namespace Lumia.OneGallery.AppData.Media
{
    public class CustomContentList : MediaContentList
    {
        private readonly string _startItemId;
        private readonly int _startItemIndex;
        private readonly IList<Item> _items;

        public CustomContentList(IMediaPortal mediaPortal, IPersistentStorage storage, Action<string> onCaptionChanged, IList<Item> items, string startItemId, bool isRichContentEnabled)
            : base(mediaPortal, storage, onCaptionChanged, isRichContentEnabled)
        {
            _startItemId = startItemId;
            // -1 tells Reselect that no start index was given, so the start Id decides.
            _startItemIndex = -1;
            _items = items;

            // Assignment replaces any deletion handler the storage held before.
            storage.ContentDeletedAction = OnContentChanged;
        }

        public CustomContentList(IMediaPortal mediaPortal, IPersistentStorage storage, Action<string> onCaptionChanged, IList<Item> items, int startItemIndex, bool isRichContentEnabled)
            : base(mediaPortal, storage, onCaptionChanged, isRichContentEnabled)
        {
            // A null start Id lets Reselect fall through to the start index.
            _startItemId = null;
            _startItemIndex = startItemIndex;
            _items = items;

            storage.ContentDeletedAction = OnContentChanged;
        }

        public override async Task Initialize()
        {
            // Status goes false for the rebuild and true after it, and StatusChanged is raised on
            // each actual change.
            Status = false; 
            
            lock(_items)
            {
                var ids = new List<MediaContentItem>();
                foreach (var item in _items)
                {
                    // Each entry carries the shared caption provider so captions resolve through
                    // the storage.
                    ids.Add(new MediaContentItem(item.Id, CaptionProvider));
                }

                ItemIds = ids;

                Reselect(_startItemId, _startItemIndex);
            }

            Status = true;
        }

        private void OnContentChanged(IList<ITimelineItem> items)
        {
            lock (_items)
            {
                foreach (var item in items)
                {
                    // Ids match ignoring case; deleted items that are not in the list are skipped.
                    var removed = _items.FirstOrDefault(i => String.Compare(i.Id, item.Id, StringComparison.OrdinalIgnoreCase) == 0);
                    if (removed != null)
                        _items.Remove(removed);
                }
            }
        }
    }
}
