using System;

namespace Lumia.OneGallery.Common
{
    /// <summary>
    /// Where a timeline item or story comes from. The app reads everything under Media and writes
    /// new items, created stories, split stories and migrated rows under the other names, so all of
    /// them are the one media library source (stored as 0).
    /// </summary>
    public enum SourceType
    {
        Media = 0,
        MediaLibrary = Media,
        Timeline = Media,
        ProcessedData = Media,
        File = Media,
    }

    /// <summary>
    /// The state of a data set that is loaded in the background.
    /// </summary>
    public enum InitializationStatus
    {
        Uninitialized = 0,
        Initializing,
        Initialized,
        Starting,
        Ready,
        Empty,
        Available,
    }

    /// <summary>
    /// The result of opening the database.
    /// </summary>
    public enum InitResult
    {
        None,
        OK,
        CleanInstall,
        Fail,
    }

    /// <summary>
    /// What stories and items of the timeline have in common.
    /// </summary>
    public interface ITimelineItem
    {
        string Id { get; set; }

        string IconImageId { get; set; }

        DateTime Timestamp { get; set; }

        SourceType Source { get; set; }

        string Caption { get; set; }

        int ParentId { get; set; }

        int OriginalParentId { get; set; }

        bool IsProtected { get; set; }

        Guid StoryGuid { get; set; }

        bool IsFavorite { get; set; }

        DateTime FavoriteTimestamp { get; set; }
    }

    /// <summary>
    /// A photo or video of the timeline, in a story (ParentId) or not (ParentId 0).
    /// </summary>
    public interface IOrphanTimelineItem : ITimelineItem
    {
        string LocationId { get; set; }

        double? Latitude { get; set; }

        double? Longitude { get; set; }

        bool IsClustered { get; set; }

        bool IsStoryVideo { get; set; }

        bool WaitLocationRefresh { get; set; }

        /// <summary>
        /// Copies the stored properties of the other item into this one.
        /// </summary>
        void UpdateProperties(IOrphanTimelineItem other);
    }

    /// <summary>
    /// A story: a group of items with a time span, locations and a caption.
    /// </summary>
    public interface IStoryTimelineItem : ITimelineItem
    {
        int StoryId { get; }

        int ChildrenCount { get; set; }

        DateTime EndTimestamp { get; set; }

        string Place { get; set; }

        string PrimaryLocationId { get; set; }

        string SecondaryLocationId { get; set; }

        string DateRange { get; }
    }

    public interface IItemId
    {
        string Id { get; }
    }

    public interface IStoryItemId
    {
        string Id { get; }

        int ParentId { get; }

        DateTime Timestamp { get; }
    }
}
