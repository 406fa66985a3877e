/*
 * Keeps one story's timeline items, its story record and a places model in memory, loading them
 * from persistent storage on Refresh and reporting progress through Status and StatusChanged.
 * Split and Delete run their operation against storage, then reload the story and invoke
 * ContentChangedAction so listeners see the new content. A story stays Ready only while it has
 * more than one item. Otherwise its remaining item is written back with no parent and the status
 * becomes Empty. StoryVideos and Media are rebuilt on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.AppLogic.PlacesClustering;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Places;
using Lumia.OneGallery.Common.Utils;
using Lumia.OneGallery.Persistence;
using Lumia.MediaPortal.Base;
using Lumia.Sharing.Interface;

namespace Lumia.OneGallery.AppData
{
    public class StoryData : NotifyPropertyChanged, IStoryData, IStory
    {
        private readonly IPersistentStorage _storage;
        private readonly IMediaPortal _mediaPortal;
        private InitializationStatus _status;

        private IStoryTimelineItem _story;
        private IList<IOrphanTimelineItem> _items;
        private IPlacesModel _places;

        /// <summary>
        /// Shared list of story videos across all stories; StoryVideos filters it by this story's
        /// Guid.
        /// </summary>
        private readonly StoryVideosData _globalStoryVideos;

        public event StatusChangedEventHandler StatusChanged;

        public Action ContentChangedAction { get; set; }

        public StoryData(IPersistentStorage storage, IMediaPortal mediaPortal, StoryVideosData globalStoryVideos)
        {
            _storage = storage;
            _mediaPortal = mediaPortal;
            _globalStoryVideos = globalStoryVideos;
            // Places is assigned only here, so the instance never changes and Refresh just reloads
            // its contents.
            Places = new PlacesModel();
        }

        public IStoryTimelineItem Story
        {
            get { return _story; }
            private set
            {
                // Interface operands compare by reference, so setting the same object again raises
                // no PropertyChanged.
                if (_story == value) return;
                _story = value;
                OnPropertyChanged("Story");
            }
        }

        public IList<IOrphanTimelineItem> Items
        {
            get { return _items; }
            private set
            {
                if (_items == value) return;
                _items = value;
                OnPropertyChanged("Items");
            }
        }

        public IList<IOrphanTimelineItem> StoryVideos
        {
            get
            {
                // Reads _story directly, so it throws until a Refresh has loaded the story.
                // StoryId and Caption below have the same requirement.
                return (from itemVm in _globalStoryVideos.Items
                        where itemVm.StoryGuid.Equals(_story.StoryGuid)
                        select itemVm).ToList();
            }
        }

        public IPlacesModel Places
        {
            get { return _places; }
            private set
            {
                if (_places == value) return;
                _places = value;
                OnPropertyChanged("Places");
            }
        }

        public async Task Split(IList<IOrphanTimelineItem> items)
        {
            var split = new Split(_storage);
            await split.Execute(this, items);

            // Reloads by the current story id so the status and places reflect the items left
            // after the split.
            await Refresh(Story.StoryId);
            DelegateHelper.SafeInvoke(ContentChangedAction);
        }

        public async Task Delete(IList<IOrphanTimelineItem> items)
        {
            var delete = new Delete(_storage, _mediaPortal);
            await delete.Execute(items.Cast<ITimelineItem>().ToList());

            // This overload does nothing while Story is null, so content is not reloaded before
            // the first successful refresh.
            await Refresh();
            DelegateHelper.SafeInvoke(ContentChangedAction);
        }

        public async Task Refresh(int storyId)
        {
            // Starting is raised only if the status was something else, because the setter ignores
            // unchanged values.
            Status = InitializationStatus.Starting;

            Items = await _storage.GetItemsForStory(storyId);
            // With 2 or more items, the story record and places are refreshed and the status
            // becomes Ready. With 1 item, that item gets ParentId 0 and IsProtected true, is
            // saved, and the status becomes Empty. With 0 items, nothing is saved before Empty. In
            // the Empty cases Story keeps its previous value.
            if (Items.Count > 1)
            {
                Story = await _storage.GetStory(storyId);
                Places.Refresh(Items.Cast<ITimelineItem>().ToList());
                Status = InitializationStatus.Ready;
            }
            else
            {
                if (Items.Count > 0)
                {
                    foreach (var item in Items)
                    {
                        item.ParentId = 0;
                        item.IsProtected = true;
                    }

                    await _storage.InsertItems(Items);
                }
                Status = InitializationStatus.Empty;
            }
        }

        public async Task RefreshItem(string mediaId)
        {
            // An item not in storage is null here and is ignored by the overload below.
            RefreshItem(await _storage.GetItem(mediaId));
        }

        public void RefreshItem(IOrphanTimelineItem storageItem)
        {
            if (Items != null && storageItem != null)
            {
                // Matches by Id and copies the stored values into the existing instance, so the
                // Items list and anything bound to it keep the same objects.
                var item = Items.FirstOrDefault(i => i.Id == storageItem.Id);
                if (item != null && storageItem != null && item.Id == storageItem.Id)
                {
                    item.UpdateProperties(storageItem);
                }
            }
        }

        public async Task Refresh()
        {
            if (Story != null)
                await Refresh(Story.StoryId);
        }

        public InitializationStatus Status
        {
            get { return _status; }
            set
            {
                // StatusChanged fires only on a real change. It carries the new value in
                // PlacesStatusChangedEventArgs.
                if (_status != value)
                {
                    _status = value;

                    if (StatusChanged != null)
                    {
                        StatusChanged(this, new PlacesStatusChangedEventArgs {Status = value});
                    }
                }
            }
        }

        /// <summary>
        /// The story's id on the story service: its own Guid.
        /// </summary>
        public string StoryId
        {
            get { return _story.StoryGuid.ToString(); }
        }

        public string Caption
        {
            get { return _story.Caption; }
        }

        /// <summary>
        /// The story's photos and videos in time order, with their files.
        /// </summary>
        public IList<IStoryMedia> Media
        {
            get
            {
                // Items with no file in the media portal are dropped. Each read queries the portal
                // again and returns a new list.
                return (from item in Items
                        let file = _mediaPortal.GetMediaFileById(item.Id)
                        where file != null
                        select (IStoryMedia)new StoryMedia(item.Id, item.Timestamp, file.FilePath)).ToList();
            }
        }

        /// <summary>
        /// Read-only snapshot of an item's id, timestamp and file path taken when Media is read.
        /// </summary>
        private sealed class StoryMedia : IStoryMedia
        {
            public StoryMedia(string id, DateTime timestamp, string filePath)
            {
                Id = id;
                Timestamp = timestamp;
                FilePath = filePath;
            }

            public string Id { get; private set; }

            public DateTime Timestamp { get; private set; }

            public string FilePath { get; private set; }
        }
    }
}
