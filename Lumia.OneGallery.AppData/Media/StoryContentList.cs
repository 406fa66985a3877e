/*
 * Builds a media list for a single story: Initialize fetches that story's items from persistent
 * storage, wraps each id in a MediaContentItem that shares the list's CaptionProvider, replaces
 * ItemIds with them and then reselects the start item given to the constructor.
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
    public class StoryContentList : MediaContentList
    {
        private readonly IPersistentStorage _storage;
        private readonly string _startItemId;
        private readonly int _storyId;

        public StoryContentList(
            IMediaPortal mediaPortal,
            IPersistentStorage storage,
            Action<string> onCaptionChanged,
            int storyId,
            string startItemId, bool isRichContentEnabled)
            : base(mediaPortal, storage, onCaptionChanged, isRichContentEnabled)
        {
            _storage = storage;
            _storyId = storyId;
            _startItemId = startItemId;
        }

        public override async Task Initialize()
        {
            // Status stays false while the items load and is set true only once ItemIds and the
            // selection are in place.
            Status = false;
            IList<IOrphanTimelineItem> timeLineMediaItems = await _storage.GetItemsForStory(_storyId);

            // No sorting happens here; the list keeps storage order.
            var contentItems = timeLineMediaItems.Select(item => MakeMediaContentItemFromOrphanItem(item));

            ItemIds = contentItems.ToList();

            // Runs after ItemIds is replaced, so the start id is looked up in the new list.
            Reselect(_startItemId);

            Status = true;
        }

        private MediaContentItem MakeMediaContentItemFromOrphanItem(IOrphanTimelineItem item)
        {
            return new MediaContentItem(item.Id, CaptionProvider);
        }
    }
}
