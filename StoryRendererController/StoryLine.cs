/*
 * Holds story-wide data: the ordered elements, the output video and audio track names, the total
 * duration, the title, location and date range texts, a thumbnail and an identifying Guid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace StoryRendererController
{
    public class StoryLine
    {
        /// <summary>
        /// The list reference never changes, but callers add, remove and reorder elements directly
        /// through StoryElements.
        /// </summary>
        private readonly List<StoryElement> _storyElements = new List<StoryElement>();
        public List<StoryElement> StoryElements { get { return _storyElements; } }

        [DataMember]
        public string StoryVideoFileName { get; set; }

        [DataMember]
        public string AudioTrackFileName { get; set; }
        
        [DataMember]
        public double DurationInSeconds { get; set; }

        /// <summary>
        /// NameString and LocationString fill the start overlay; DateRangeString fills the end
        /// overlay.
        /// </summary>
        [DataMember]
        public string NameString { get; set; }
        [DataMember]
        public string LocationString { get; set; }
        [DataMember]
        public string DateRangeString { get; set; }

        [DataMember]
        public string ThumbnailFileName{ get; set; }

        [DataMember]
        public Guid StoryGuid { get; set; }
    }
}
