/*
 * Builds the full timeline media list: Initialize loads every story item id, groups the ids by
 * parent, orders the entries by date with StoryItemGroupComparer, flattens them into
 * MediaContentItems and reselects the start item. Items with parent 0 stand alone, while items
 * sharing another parent stay together as one block.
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
    public class TimelineContentList : MediaContentList
    {
        private readonly IPersistentStorage _storage;
        private readonly string _startItemId;

        public TimelineContentList(IMediaPortal mediaPortal, IPersistentStorage storage, Action<string> onCaptionChanged, string startItemId, bool isRichContentEnabled)
            : base(mediaPortal, storage, onCaptionChanged, isRichContentEnabled)
        {
            _storage = storage;
            _startItemId = startItemId;
        }

        public override async Task Initialize()
        {
            Status = false;
            var storyItemIds = await _storage.GetStoryItemIds();

            var itemsByParent = storyItemIds.GroupBy(item => item.ParentId).ToDictionary(item => item.Key, item => item.ToList());

            List<IStoryItemId> newStories = new List<IStoryItemId>();

            List<object> timeLineMediaItems = new List<object>();

            // Parent 0 items are added one by one so each is dated by its own timestamp; when
            // there are none, nothing is added here.
            if (itemsByParent.TryGetValue(0, out newStories))
            {
                timeLineMediaItems.AddRange(newStories);
            }
            
            // Each other parent becomes a single entry dated by its first item; GroupBy never
            // yields an empty group, so First cannot fail.
            timeLineMediaItems.AddRange(itemsByParent.Values.Where(i => i.First().ParentId != 0));

            timeLineMediaItems.Sort(new StoryItemGroupComparer());

            var sorted = new List<MediaContentItem>();

            // Example: A (parent 0, time 5) and B, C (parent 7, times 3 and 9) sort to [B, C], A,
            // giving ids B, C, A.
            foreach (var item in timeLineMediaItems)
            {
                if (item is List<IStoryItemId>)
                {
                    var group = item as List<IStoryItemId>;
                    foreach (IStoryItemId storyItem in group)
                    {
                        sorted.Add(new MediaContentItem(storyItem.Id, this.CaptionProvider));
                    }
                }
                else if (item is IStoryItemId)
                {
                    string id = (item as IStoryItemId).Id;
                    sorted.Add(new MediaContentItem(id, this.CaptionProvider));
                }
            }

            ItemIds = sorted;

            Reselect(_startItemId);
            Status = true;
        }
    }
}
