namespace StoryRendererController
{
    public enum StoryRendererEventMessage
    {
        /// <summary>
        /// The user has requested to select the photos that make up the story.
        /// </summary>
        SelectPhotos,

        /// <summary>
        /// The user has requested to select the audio.
        /// </summary>
        SelectMusic,

        /// <summary>
        /// The video is saved, navigate to the next page
        /// </summary>
        VideoSaved,

        /// <summary>
        /// The user has requested that the content and audio is to be randomized.
        /// </summary>
        Randomize,
    }

    /// <summary>
    /// The meaning of data depends on the message; null is allowed.
    /// </summary>
    public delegate void StoryRendererEventHandler(StoryRendererEventMessage message, object data);

    public delegate void StoryRendererAnalyticsEventHandler(string message);
}
