using System;
using System.Collections.Generic;

namespace Lumia.Sharing.Interface
{
    /// <summary>
    /// Who sees an online story.
    /// </summary>
    public enum ShareVisibility
    {
        Public = 0,
        Private = 1,
    }

    /// <summary>
    /// Where an online story is in its life.
    /// </summary>
    public enum SharingStoryState
    {
        Standard = 0,
        Preparing,
        Uploading,
        Deleted,
        Error,
    }

    /// <summary>
    /// The outcome of signing in to the story service.
    /// </summary>
    public enum LoginErrorCode
    {
        Success = 0,
        InvalidLogin,
        AccessDenied,
        SharingDisabled,
        UserSaidNo,
        ServiceUnavailable,
    }

    public interface ILocation
    {
        double Latitude { get; }

        double Longitude { get; }
    }

    /// <summary>
    /// An online story as the service lists it.
    /// </summary>
    public interface IStoryInformation
    {
        /// <summary>The story's own id (the client id on the service).</summary>
        string StoryId { get; }

        string ServerId { get; }

        string Caption { get; }

        string Uri { get; }

        int ItemCount { get; }

        int ItemsUploaded { get; }

        SharingStoryState StoryState { get; set; }

        ShareVisibility Visibility { get; set; }
    }

    /// <summary>
    /// One photo or video of a story to publish.
    /// </summary>
    public interface IStoryMedia
    {
        string Id { get; }

        DateTime Timestamp { get; }

        string FilePath { get; }
    }

    /// <summary>
    /// A story to publish: its id, caption and media.
    /// </summary>
    public interface IStory
    {
        string StoryId { get; }

        string Caption { get; }

        IList<IStoryMedia> Media { get; }
    }
}
