/*
 * Orders timeline entries by date, where an entry is either a single story item or a list of items
 * from one parent story, which is dated by its first element's timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppData.Media
{
    internal class StoryItemGroupComparer : IComparer<object>
    {
        public int Compare(object x, object y)
        {
            return DateTime.Compare(GetDate(x), GetDate(y));
        }

        private static DateTime GetDate(object x)
        {
            if (x is List<IStoryItemId>)
            {
                return (x as List<IStoryItemId>).First().Timestamp;
            }
            if (x is IStoryItemId)
            {
                return (x as IStoryItemId).Timestamp;
            }

            // Any other entry type cannot be dated.
            throw new InvalidCastException();
        }
    }
}
