using System;

namespace Lumia.OneGallery.AppData.Media
{
    /// <summary>
    /// Notifies an event which happens when media content list's status changes - i.e. it becomes "populated" (there aren't any pending actions for the process).
    /// </summary>
    public class MediaContentListStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// True once the list has no pending population work.
        /// </summary>
        public MediaContentListStatusChangedEventArgs(bool status)
        {
            Status = status;
        }

        /// <summary>
        /// Gets a value indicating the current status.
        /// True if the list has been initialized for any consumers.
        /// </summary>
        public bool Status { get; private set; }
    }
}
