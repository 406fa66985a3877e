namespace StoryRendererController
{
    /// <summary>
    /// enum containing the 3 main options of the selection page
    /// </summary>
    public enum EditSelectionEnum
    {
        /// <summary>
        /// Values are ordinal, so reordering changes their integers.
        /// </summary>
        SelectMusic,
        SelectContent,
        Randomise
    };
}
