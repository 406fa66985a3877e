using System;
using Lumia.OneGallery.Common;
using SQLite;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// Represents a persisted gallery item with its immutable, cached properties.
    /// </summary>
    public class Item : NotifyPropertyChanged, IOrphanTimelineItem
    {
        /// <summary>
        /// Initializes the gallery item.
        /// </summary>
        /// <param name="id">A provider specific identifier for the gallery item</param>
        public Item(string id)
        {
            // Id is the table's primary key, mapped with a 32-character limit.
            Id = id;
        }

        /// <summary>
        /// Parameterless constructor for database queries
        /// </summary>
        public Item()
        {
        }

        /// <summary>
        /// A provider-specific identifier for the gallery item.
        /// </summary>
        [MaxLength(32)]
        [PrimaryKey]
        public string Id { get; set; }

        /// <inheritdoc />
        [Ignore]
        public string IconImageId
        {
            // Not stored ([Ignore]) and always equals Id. Values set here are discarded, so the
            // icon always follows whatever Id holds.
            get { return Id; }
            set { }
        }

        /// <inheritdoc />
        [Indexed]
        public DateTime Timestamp { get; set; }

        /// <inheritdoc />
        [Indexed]
        public SourceType Source { get; set; }

        /// <inheritdoc />
        [MaxLength(256)]
        public string Caption { get; set; }

        /// <inheritdoc />
        [Indexed]
        [MaxLength(32)]
        public string LocationId { get; set; }

        /// <inheritdoc />
        public double? Latitude { get; set; }

        /// <inheritdoc />
        public double? Longitude { get; set; }

        /// <inheritdoc />
        [Indexed]
        public int ParentId { get; set; }

        /// <inheritdoc />
        [Ignore]
        public int OriginalParentId { get; set; }

        /// <inheritdoc />
        public bool IsProtected { get; set; }

        /// <inheritdoc />
        public DateTime FavoriteTimestamp { get; set; }

        /// <inheritdoc />
        [Indexed]
        public bool IsFavorite { get; set; }

        /// <inheritdoc />
        [Indexed]
        public bool IsClustered { get; set; }

        /// <inheritdoc />
        [Ignore]
        public Guid StoryGuid { get; set; }

        /// <inheritdoc />
        [Ignore]
        public bool IsStoryVideo { get; set; }

        /// <inheritdoc />
        public bool WaitLocationRefresh { get; set; }

        /// <summary>
        /// Updates the cached properties of <see cref="IOrphanTimelineItem"/> type
        /// </summary>
        /// <param name="other">The item being updated.</param>
        public void UpdateProperties(IOrphanTimelineItem other)
        {
            // Copying Id also replaces the primary key, so a later save of this instance writes to
            // the other item's row. These auto-properties raise no change notifications during the
            // copy.
            Id = other.Id;
            // Has no effect. The icon already follows the Id copied above.
            IconImageId = other.IconImageId;
            Timestamp = other.Timestamp;
            Source = other.Source;
            Caption = other.Caption;
            LocationId = other.LocationId;
            Latitude = other.Latitude;
            Longitude = other.Longitude;
            ParentId = other.ParentId;
            IsProtected = other.IsProtected;
            FavoriteTimestamp = other.FavoriteTimestamp;
            IsFavorite = other.IsFavorite;
            IsClustered = other.IsClustered;
            // StoryGuid and IsStoryVideo are [Ignore] columns. They are copied in memory but never
            // written to the database.
            StoryGuid = other.StoryGuid;
            IsStoryVideo = other.IsStoryVideo;
            WaitLocationRefresh = other.WaitLocationRefresh;
        }
    }
}
