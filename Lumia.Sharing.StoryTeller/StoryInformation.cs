/*
 * Holds a shared story's metadata and notifies listeners when its visibility changes; all other
 * properties are plain auto-properties that raise nothing when set.
 */
using System;
using System.Runtime.CompilerServices;
using Lumia.Sharing.Interface;

namespace Lumia.Sharing.StoryTeller
{
    public class StoryInformation : IStoryInformation, System.ComponentModel.INotifyPropertyChanged
    {
        public DateTime StoryDate { get; set; }
        public DateTime StartTimeStamp { get; set; }
        public DateTime EndTimeStamp { get; set; }
        public string StoryId { get; set; }
        public string ServerId { get; set; }
        public string ShortUri { get; set; }
        public string Uri { get; set; }
        public int ItemsUploaded { get; set; }
        public int ItemCount { get; set; }
        ShareVisibility visibility;
        public ShareVisibility Visibility
        {
            get
            {
                return visibility;
            }
            set
            {
                visibility = value;
                // Raised on every assignment, even when the new value equals the current one.
                NotifyPropertyChanged(nameof(Visibility));
            }
        }
        public string HeroImageUri { get; set; }
        public string Caption { get; set; }
        public SharingStoryState StoryState { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public DateTime StatusTime { get; set; }

        /// <summary>
        /// Public, so other code can raise change notices for the silent auto-properties; with no
        /// argument, the compiler supplies the calling member's name.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the event is null, and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
