using System;
using System.ComponentModel;

using SQLite;
using Lumia.Location;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// Story object (resembles SQL table, used as is in viewmodels).
    /// </summary>
    public class Story : NotifyPropertyChanged, IStoryTimelineItem
    {
        private int _childrenCount;
        private string _place;
        private IStoryRuntimeData _storyRuntimeData;
        private string _iconImageId;
        private string _primaryLocationId;

        /// <summary>
        /// Destructor
        /// </summary>
        ~Story()
        {
            // The finalizer runs this same unsubscribe in case Dispose was never called.
            if (_storyRuntimeData != null)
                _storyRuntimeData.PropertyChanged -= OnStoryRuntimeDataPropertyChanged;
        }

        public void Dispose()
        {
            if (_storyRuntimeData != null)
                _storyRuntimeData.PropertyChanged -= OnStoryRuntimeDataPropertyChanged;
        }

        ///  <summary>
        ///  Id value for story.
        /// 	<remarks>Represents also SQL ROWID field.</remarks>
        ///  </summary>
        [AutoIncrement, PrimaryKey]
        public int StoryId { get; set; }

        /// <summary>
        /// Stable ID for the story.
        /// </summary>
        public System.Guid StoryGuid { get; set; }

        /// <summary>
        /// Id value for the original parent story.
        /// </summary>
        [Ignore]
        public int OriginalParentId { get; set; }

        /// <summary>
        /// Caption value to show in the item.
        /// </summary>
        [Ignore]
        public string Caption
        {
            get
            {
                // An empty or null UserCaption falls back to the caption computed from location
                // and time, and that first read creates the runtime data.
                return string.IsNullOrEmpty(UserCaption) ? StoryRuntimeData.Caption : UserCaption;
            }
            set
            {
                UserCaption = value;
                OnPropertyChanged("Caption");
            }
        }

        /// <summary>
        /// User-defined caption for this Story. If it is null or empty string => we use calculated one.
        /// </summary>
        public string UserCaption { get; set; }

        /// <summary>
        /// In memory only field to know story runtime data (locations changed, etc.).
        /// </summary>
        [Ignore]
        private IStoryRuntimeData StoryRuntimeData
        {
            get
            {
                if (_storyRuntimeData == null)
                {
                    // Built lazily from the stored quad-key strings; an empty id gives a null
                    // location instead of a parse.
                    var primaryLocation = string.IsNullOrEmpty(PrimaryLocationId) ? null :
                        new QuadKeyLocation(PrimaryLocationId);

                    var secondaryLocation = string.IsNullOrEmpty(SecondaryLocationId) ? null :
                        new QuadKeyLocation(SecondaryLocationId);

                    _storyRuntimeData = new StoryRuntimeData(primaryLocation, secondaryLocation, Timestamp,
                         EndTimestamp);

                    // Forwards runtime-data changes as this story's own property changes; this
                    // subscription must be removed wherever the runtime data is dropped.
                    _storyRuntimeData.PropertyChanged += OnStoryRuntimeDataPropertyChanged;
                }

                return _storyRuntimeData;
            }
        }

        /// <summary>
        /// Taken from StoryRuntimeData object - just forward to trigger update in XAML bindings.
        /// </summary>
        private void OnStoryRuntimeDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Primary Location of the Story (may be null).
        /// </summary>
        [MaxLength(32)]
        public string PrimaryLocationId
        {
            get
            {
                return _primaryLocationId;
            }
            set
            {
                if (_primaryLocationId != value)
                {
                    _primaryLocationId = value;

                    // Dropping the cached runtime data makes the next read rebuild it from the new
                    // location; unsubscribing first stops the old object from raising events on
                    // this story.
                    if (_storyRuntimeData != null)
                    {
                        _storyRuntimeData.PropertyChanged -= OnStoryRuntimeDataPropertyChanged;
                        _storyRuntimeData = null;
                    }

                    // Notify caption change only if user has not changed the caption.
                    if (string.IsNullOrEmpty(UserCaption))
                    {
                        // A caption set by the user does not depend on location, so it raises no
                        // change event here.
                        OnPropertyChanged("Caption");
                    }
                }
            }
        }

        /// <summary>
        /// Secondary Location of the Story (may be null).
        /// </summary>
        [MaxLength(32)]
        public string SecondaryLocationId { get; set; }

        /// <summary>
        /// Property used in map item. 
        /// </summary>
        [Ignore]
        public string Place
        {
            get
            {
                // An explicitly set place overrides the computed one; empty falls back to the
                // runtime data.
                return string.IsNullOrEmpty(_place) ? StoryRuntimeData.Place : _place;
            }
            set
            {
                _place = value;

                // This item is used only for MapPoints => DO NOT TRIGGER any event!
            }
        }

        /// <summary>
        /// 'Icon' image Id associated with the story (path to local file).
        /// </summary>
        [MaxLength(256)]
        public string IconImageId
        {
            get
            {
                return _iconImageId;
            }

            set
            {
                _iconImageId = value;
                OnPropertyChanged("IconImageId");
            }
        }

        /// <summary>
        /// Native story sharing URL.
        /// </summary>
        [MaxLength(256)]
        public string ShareUrl { get; set; }

        /// <summary>
        /// See <see cref="IStoryTimelineItem.ChildrenCount"/>
        /// </summary>
        public int ChildrenCount 
        { 
            get
            {
                return _childrenCount;
            }
            set
            {
                // Raises no event when the value is the same, which avoids needless binding
                // refreshes.
                if (_childrenCount != value)
                {
                    _childrenCount = value;
                    OnPropertyChanged("ChildrenCount");
                }
            }
        }

        /// <summary>
        /// Timestamp of the first item of this story.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// End timestamp of the last item in this story.
        /// </summary>
        public DateTime EndTimestamp { get; set; }
        /// <summary>
        /// Id of the parent story.
        /// </summary>
        public int ParentId { get; set; }

        /// <summary>
        /// Source of the item
        /// </summary>
        public SourceType Source { get; set; }

        /// <summary>
        /// Timeline item Id as string, not stored in the item, generated from StoryId.
        /// </summary>
        [Ignore]
        public virtual string Id
        { 
            // Derived from the row key, for example StoryId 42 gives "42"; the empty setter
            // discards any assigned value.
            get { return StoryId.ToString(); }
            set { }
        }

        #region IStoryTimelineItem interface implementation

        /// <summary>
        /// See <see cref="IStoryTimelineItem.FavoriteTimestamp"/>
        /// </summary>
        public DateTime FavoriteTimestamp { get; set; }

        /// <summary>
        /// See <see cref="IStoryTimelineItem.IsFavorite"/>
        /// </summary>
        [Indexed]
        public bool IsFavorite { get; set; }

        /// <summary>
        /// See <see cref="IStoryTimelineItem.DateRange"/>
        /// </summary>
        public string DateRange
        {
            get
            {
                // Always computed from the runtime data, which is built from Timestamp and
                // EndTimestamp when it is first read.
                return StoryRuntimeData.DateRange;
            }
        }

        /// <summary>
        /// Indicates if user has marked this story as protected or not.
        /// </summary>
        [Indexed]
        public bool IsProtected { get; set; }

        #endregion
    }
}
