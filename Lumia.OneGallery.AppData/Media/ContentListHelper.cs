/*
 * Chooses which MediaContentList subtype to build for a viewer from the caller's arguments. An
 * explicit item list always yields a CustomContentList; otherwise the story id selects a timeline
 * or a story list.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Lumia.OneGallery.AppLogic;
using Lumia.OneGallery.Persistence;
using Lumia.OneGallery.Common;
using Lumia.MediaPortal.Base;

namespace Lumia.OneGallery.AppData.Media
{
    public static class ContentListHelper
    {
        public static MediaContentList Create(
            IMediaPortal mediaPortal,
            IPersistentStorage storage,
            Action<string> onCaptionChanged,
            int storyId,
            IList<Item> items,
            string startItemId,
            bool isRichContentEnabled)
        {
            // Negative ids are rejected before any list is chosen, even when items is given.
            if (storyId < 0)
            {
                throw new ArgumentOutOfRangeException("storyId");
            }

            MediaContentList contentList;

            // A non-null items list takes precedence over storyId. When items is null, storyId 0
            // selects the timeline and any positive id selects a story.
            if (items != null)
            {
                contentList = new CustomContentList(mediaPortal, storage, onCaptionChanged, items, startItemId, isRichContentEnabled);
            }
            else
            {
                if (storyId == 0)
                {
                    contentList = new TimelineContentList(mediaPortal, storage, onCaptionChanged, startItemId, isRichContentEnabled);
                }
                else
                {
                    contentList = new StoryContentList(mediaPortal, storage, onCaptionChanged, storyId, startItemId, isRichContentEnabled);
                }
            }

            return contentList;
        }

        /// <summary>
        /// Same as the custom case above, but the start position is an index into items rather than
        /// an item id.
        /// </summary>
        public static MediaContentList Create(
            IMediaPortal mediaPortal,
            IPersistentStorage storage,
            Action<string> onCaptionChanged,
            IList<Item> items,
            int startItemIndex,
            bool isRichContentEnabled)
        {
            return new CustomContentList(mediaPortal, storage, onCaptionChanged, items, startItemIndex, isRichContentEnabled);
        }
    }
}
