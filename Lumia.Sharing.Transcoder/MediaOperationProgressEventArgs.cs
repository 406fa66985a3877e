/*
 * Carries one progress update: story and item ids, the item's index among numberOfItems, its file
 * and a progress value. Private setters leave handlers able only to read it.
 */
using System;
using Windows.Storage;

namespace Lumia.Sharing.Transcoder
{
    public class MediaOperationProgressEventArgs : EventArgs
    {
        public MediaOperationProgressEventArgs(string storyId, string id, int numberOfItems, int index, StorageFile file, double progress)
        {
            StoryId = storyId;
            Id = id;
            File = file;
            Progress = progress;
            NumberOfItems = numberOfItems;
            Index = index;
        }
        public string StoryId { get; private set; }
        public string Id { get; private set; }
        public int NumberOfItems { get; private set; }
        public int Index { get; private set; }
        public StorageFile File { get; private set; }
        public double Progress { get; private set; }
    }
}
