using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Utils;
using Lumia.OneGallery.Persistence;

namespace Lumia.OneGallery.AppData
{
    /// <summary>
    /// Implements the operations for changing timeline data.
    /// </summary>
    public class TimelineManipulator : ITimelineManipulator
    {
        /// <summary>
        /// Minimum number of media that publish merge operation can publish
        /// </summary>
        public const int TimelineClusterMinimumSize = 1;

        /// <summary>
        /// Raised when ITimelineItem instances have been deleted.
        /// </summary>
        public Action<IList<ITimelineItem>> OnDeleted;

        /// <summary>
        /// These fields are set once in the constructor and shared by every operation on this
        /// instance.
        /// </summary>
        private readonly IMediaPortal _mediaPortal;
        private readonly IPersistentStorage _storage;
        private readonly ITimelineData _timelineData;

        /// <summary>
        /// Creates instance of TimelineManipulator.
        /// </summary>
        /// <param name="mediaPortal">media portal instance</param>
        /// <param name="storage">storage</param>
        /// <param name="timelineData">ITimelineData instance</param>
        public TimelineManipulator(IMediaPortal mediaPortal, IPersistentStorage storage, ITimelineData timelineData)
        {
            _mediaPortal = mediaPortal;
            _storage = storage;
            _timelineData = timelineData;
        }

        /// <summary>
        /// Combines media in single or more clusters. After merge timeline contains
        /// single cluster that contains all media given.
        /// </summary>
        /// <param name="target">new container for items</param>
        /// <param name="source">items whose content is added to the first cluster</param>
        public async Task Merge(ITimelineItem target, IList<ITimelineItem> source)
        {
            // A new Merge is created for each call, so no merge state carries over between
            // operations.
            var merge = new Merge(_storage, _mediaPortal);
            await merge.Execute(target, source);

            // ContentChanged is raised only after the merge has finished; if Execute throws,
            // listeners are not notified.
            DelegateHelper.SafeInvoke(_timelineData.ContentChanged);
        }

        /// <summary>
        /// Deletes ITimelineItem(s) from the timeline.
        /// </summary>
        /// <param name="items">items in timeline to delete</param>
        public async Task Delete(IList<ITimelineItem> items)
        {
            var delete = new Delete(_storage, _mediaPortal);
            await delete.Execute(items);

            // Raised only once the whole delete has completed, so listeners see the final state
            // rather than a partial one.
            DelegateHelper.SafeInvoke(_timelineData.ContentChanged);
        }

        /// <summary>
        /// Deletes story from storage and updates timeline of orphan media items.
        /// </summary>
        /// <param name="story">story item</param>
        public async Task Delete(IStoryTimelineItem story)
        {
            // Wraps the story in a one-item list so stories go through the same delete path and
            // notification as other items.
            await Delete(new List<ITimelineItem>() {story});
        }

        /// <summary>
        /// Updates the story in persistent storage without regenerating the
        /// video itself.
        /// </summary>
        /// <param name="story">story item</param>
        public async Task Update(IStoryTimelineItem story)
        {
            // Passing null as the second argument leaves the generated video as it is; only the
            // stored story data changes.
            await _storage.UpdateStory(story, null);
            
            DelegateHelper.SafeInvoke(_timelineData.ContentChanged);
        }
    }

    /// <summary>
    /// Triggered whenever items in the timeline change.
    /// </summary>
    public delegate void ItemsChangedEventHandler(object sender, EventArgs e);
}
