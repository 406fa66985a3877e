using Lumia.Sharing.Interface;
using System;

namespace Lumia.Sharing.StoryTeller
{
    /// <summary>
    /// Preparing event arguments
    /// </summary>
    public class PreparingEventArgs : EventArgs
    {
        /// <summary>
        /// Indicates the current state of story preparing
        /// </summary>
        /// <param name="storyId">Cloud story identifier of the file handled</param>
        /// <param name="progress">Percentage of file currently processed</param>
        /// <param name="state">Story processing current state in the cloud pipeline </param>
        public PreparingEventArgs(string storyId, double progress, SharingStoryState state)
        {
            // Values are stored unchecked: a null story id or a progress outside 0..100 reaches
            // handlers unchanged.
            this.StoryId = storyId;
            // Progress is a percentage, so halfway through a file reads 50, not 0.5.
            this.Progress = progress;
            // Setters are private, so every handler of one raise sees the same values.
            this.State = state;
        }

        /// <summary>
        /// Cloud story identifier of the file handled
        /// </summary>
        public string StoryId { get; private set; }

        /// <summary>
        /// Percentage of file currently processed
        /// </summary>
        public double Progress { get; private set; }

        /// <summary>
        /// Story processing current state in the cloud pipeline 
        /// </summary>
        public SharingStoryState State { get; private set; }
    }
}
