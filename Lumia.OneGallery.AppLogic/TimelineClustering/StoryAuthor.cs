/*
 * Splits a time-ordered run of orphan items into new stories. StartAuthoring seeds a pending
 * group, each AddItem either extends that group or closes it and starts a new one, and
 * StopAuthoring closes the last group. A closed group becomes a StoryContainer in NewStories only
 * if it reaches the settings' minimum cluster size. A group breaks when the time matcher rejects
 * the gap to the previous item, or when both the item and the last located item carry a location
 * and the location matcher rejects them.
 */
using System;
using System.Collections.Generic;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.AppLogic.TimelineClustering
{
    public class StoryAuthor : IStoryAuthor
    {
        readonly TimelineClustering.StoryCreator _storyCreator;
        readonly TimelineClustering.ItemCreator _itemCreator;
        IOrphanTimelineItem _previous;
        /// <summary>
        /// Last item seen that has a location, so items without one do not move the point that
        /// location checks compare against.
        /// </summary>
        IOrphanTimelineItem _previousItemWithLocation;
        readonly Location _location;
        readonly IRuleMatcher _timeSpanMatcher;
        readonly IRuleMatcher _locationDifferenceMatcher;
        IList<IOrphanTimelineItem> _storyInProgress;
        readonly IClusteringSettings _settings;
        private IList<StoryContainer> _newStories;

        public IList<StoryContainer> NewStories
        {
            get { return _newStories; }
        }

        public StoryAuthor(Location location, IClusteringSettings settings,
            TimelineClustering.StoryCreator storyCreator, TimelineClustering.ItemCreator itemCreator,
            IRuleMatcher timeSpanMatcher,
            IRuleMatcher locationDifferenceMatcher)
        {
            _location = location;
            _settings = settings;
            _storyCreator = storyCreator;
            _itemCreator = itemCreator;
            _timeSpanMatcher = timeSpanMatcher;
            _locationDifferenceMatcher = locationDifferenceMatcher;
        }

        public void StartAuthoring(IOrphanTimelineItem firstItem)
        {
            // A non-null _previous marks a running session; StopAuthoring clears it.
            if (_previous != null)
            {
                throw new InvalidOperationException("Authoring must be stopped before it can be started");
            }

            if (firstItem == null)
            {
                throw new ArgumentNullException("firstItem");
            }

            _previous = firstItem;
            // NewStories is replaced for each session, so results of an earlier session are gone
            // once a new one starts.
            _newStories = new List<StoryContainer>();
            _storyInProgress = new List<IOrphanTimelineItem> { firstItem };
            if (_location.HasLocation(firstItem))
            {
                _previousItemWithLocation = firstItem;
            }
        }

        public void AddItem(IOrphanTimelineItem item)
        {
            if (_storyInProgress == null)
            {
                throw new InvalidOperationException("Authoring must be started before you can call AddItem");
            }

            // The time check compares against the immediately preceding item, not the start of the
            // group, so a long chain of short gaps stays one group.
            bool timespanMatch = _timeSpanMatcher.Match(item, _previous);

            if (timespanMatch)
            {
                // If either side lacks a location, the item joins on time alone.
                if (_location.HasLocation(item) && _location.HasLocation(_previousItemWithLocation))
                {
                    if (_locationDifferenceMatcher.Match(item, _previousItemWithLocation))
                    {
                        _storyInProgress.Add(item);
                    }
                    else
                    {
                        // Groups below MinClusterSize are dropped and their items appear in no
                        // story; with a minimum of 2, a lone item followed by a location jump is
                        // discarded.
                        if (_storyInProgress.Count >= _settings.MinClusterSize)
                        {
                            var story = new StoryContainer(_storyCreator, _itemCreator, _storyInProgress);
                            _newStories.Add(story);
                        }

                        _storyInProgress = new List<IOrphanTimelineItem> { item };
                    }
                }
                else
                {
                    _storyInProgress.Add(item);
                }
            }
            else
            {
                if (_storyInProgress.Count >= _settings.MinClusterSize)
                {
                    var story = new StoryContainer(_storyCreator, _itemCreator, _storyInProgress);
                    _newStories.Add(story);
                }

                _storyInProgress = new List<IOrphanTimelineItem> { item };
            }


            _previous = item;
            if (_location.HasLocation(item))
            {
                _previousItemWithLocation = item;
            }
        }

        public void StopAuthoring()
        {
            if (_storyInProgress == null)
            {
                throw new InvalidOperationException("Authoring must be started before you can call StopAuthoring");
            }

            if (_storyInProgress.Count >= _settings.MinClusterSize)
            {
                var story = new StoryContainer(_storyCreator, _itemCreator, _storyInProgress);
                _newStories.Add(story);
            }
            
            // Clearing these lets StartAuthoring run again; NewStories stays readable until then.
            _previous = null;
            _previousItemWithLocation = null;
        }
    }
}
