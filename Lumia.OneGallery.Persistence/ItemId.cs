using System;

using SQLite;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// An non-change item ID.
    /// </summary>
    public class ItemId : Lumia.OneGallery.Common.IItemId
    {
        /// <summary>
        /// Gets the ID of timeline item. This is cached ID from local file name.
        /// </summary>
        public string Id { get; set; }
    }

    /// <summary>
    /// A story item ID.
    /// </summary>
    public class StoryItemId : Lumia.OneGallery.Common.IStoryItemId
    {
        /// <summary>
        /// See <see cref="ItemId.Id"/>
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// See <see cref="StoryId.ParentId"/>
        /// </summary>
        public int ParentId { get; set; }
        /// <summary>
        /// Kept together with Id and ParentId, so two ids with the same Id but a different
        /// Timestamp are still distinct values.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
