using System.Collections.Generic;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public interface IStoryAuthor
    {
        /// <summary>
        /// Stories found since the last StartAuthoring; only runs that reached the minimum size
        /// appear.
        /// </summary>
        IList<StoryContainer> NewStories { get; }

        /// <summary>
        /// Sets starting element for authoring. Previous authoring must be finished prior to this call.
        /// After using this object, authoring must be stopped by calling StopAuthoring.
        /// </summary>
        /// <param name="firstItem">Starting item for a story.</param>
        void StartAuthoring(IOrphanTimelineItem firstItem);

        /// <summary>
        /// Adding items to story must be done only if authoring is started by calling StartAuthoring.
        /// </summary>
        /// <param name="item">Item for story, must be in order.</param>
        void AddItem(IOrphanTimelineItem item);

        /// <summary>
        /// Stops authoring. Authoring can be started again by calling StartAuthoring.
        /// </summary>
        void StopAuthoring();
    }
}
