using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Settings;
using Lumia.OneGallery.Common.Utils;
using Lumia.OneGallery.Persistence;

namespace Lumia.OneGallery.AppData
{
    /// <summary>
    /// Favorite data
    /// </summary>
    public class FavoriteData : NotifyPropertyChanged
    {
        /// <summary>
        /// Fired when the item list changes.
        /// </summary>
        public Action ItemsChanged;

        /// <summary>
        /// Fired when status changed
        /// </summary>
        public event StatusChangedEventHandler StatusChanged;
        
        private InitializationStatus _status;
        private readonly List<ITimelineItem> _items;

        private IFavorites _storage;
        private IMediaPortal _mediaPortal;
        private OneGallerySettings _settings;
        

        /// <summary>
        /// Constructor.
        /// </summary>
        public FavoriteData()
        {
            _items = new List<ITimelineItem>();

        }

        /// <summary>
        /// Sets dependencies
        /// </summary>
        /// <param name="storage">Favorites storage.</param>
        /// <param name="mediaPortal">Media portal.</param>
        /// <param name="settings">Application settings.</param>
        public void Initialize(IFavorites storage, IMediaPortal mediaPortal, OneGallerySettings settings)
        {
            // These must be set before Add or Remove are called; those methods use storage and
            // media portal without null checks.
            _storage = storage;
            _mediaPortal = mediaPortal;
            _settings = settings;
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        public List<ITimelineItem> Items
        {
            // The live list is returned, so callers see and can alter the same instance the add
            // and remove methods update.
            get { return _items; }
        }

        /// <summary>
        /// Initializes the item lists from storages (app db for story items, media portal for images inside album)
        /// </summary>
        public async Task Refresh(Dictionary<string, IMediaFile> mediaFiles)
        {
            // The list is cleared before the storage check, so without storage it stays empty,
            // Status is not set and ItemsChanged does not fire.
            _items.Clear();

            if (_storage == null)
            {
                return;
            }

            var favorites = await _storage.GetFavorites();
            foreach (var item in favorites)
            {
                // Only story items are taken from storage; image favorites come from the media
                // files' own flag below, so an image stored in the app database is not listed
                // twice.
                if (item is IStoryTimelineItem)
                {
                    _items.Add(item);
                }
            }

            if (mediaFiles != null && mediaFiles.Values != null)
            {
                var favoriteImages = mediaFiles.Values.Where(c => c.IsFavorite).ToList();
                foreach (var image in favoriteImages)
                {
                    // Images are wrapped in a new Item holding only the Id, so list entries for
                    // images are not the media file objects themselves.
                    _items.Add(new Item(image.Id));
                }
            }

            // Setting Status raises StatusChanged only on the first refresh; later refreshes leave
            // it at Initialized and signal through ItemsChanged alone.
            Status = InitializationStatus.Initialized;

            DelegateHelper.SafeInvoke(ItemsChanged);
        }
        
        /// <summary>
        /// Gets or sets the initialization status.
        /// </summary>
        public InitializationStatus Status
        {
            get { return _status; }
            set
            {
                // StatusChanged is raised only when the value actually changes, so repeated
                // assignments of the same status are silent.
                if (_status != value)
                {
                    _status = value;

                    if (StatusChanged != null)
                    {
                        StatusChanged(
                            this,
                            new PlacesStatusChangedEventArgs() { Status = value });
                    }
                }
            }
        }
        
        /// <summary>
        /// Adds an item to favorites.
        /// </summary>
        /// <param name="timelineItem">An item to be added into favorites.</param>
        public async Task Add(ITimelineItem timelineItem)
        {
            bool added = await AddInternal(timelineItem);

            if (added)
            {
                DelegateHelper.SafeInvoke(ItemsChanged);
            }
        }


        /// <summary>
        /// Adds items to favorites.
        /// </summary>
        /// <param name="timelineItems">An item enumerable.</param>
        public async Task Add(IEnumerable<ITimelineItem> timelineItems)
        {
            await ModifyInternal(this.AddInternal, timelineItems);
        }        

        /// <summary>
        /// Adds an item to favorites.
        /// </summary>
        /// <param name="timelineItem">An item to add.</param>
        /// <returns>True, if added - false if not</returns>
        private async Task<bool> AddInternal(ITimelineItem timelineItem)
        {
            // Add/update favorite status to items in the database
            await _storage.Add(timelineItem);

            // Storage is updated and the media file flag set even when the item is already in the
            // list, so a repeated add still syncs both; only the return value depends on the list.
            var file = _mediaPortal.GetMediaFileById(timelineItem.Id);
            if (file != null)
            {
                file.IsFavorite = true;
            }

            // Add to local list
            if (!Items.Any(i => i.Id == timelineItem.Id))
            {
                // Returns true only when the list grew, which decides whether ItemsChanged is
                // raised.
                Items.Add(timelineItem);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes an item from favorites.
        /// </summary>
        /// <param name="item">An item to be removed from favorites.</param>
        public async Task Remove(ITimelineItem item)
        {
            bool removed = await RemoveInternal(item);

            if (removed)
            {
                DelegateHelper.SafeInvoke(ItemsChanged);
            }
        }

        /// <summary>
        /// Removes items from favorites.
        /// </summary>
        /// <param name="items">An item enumerable.</param>
        public async Task Remove(IEnumerable<ITimelineItem> items)
        {
            await ModifyInternal(this.RemoveInternal, items);
        }        

        /// <summary>
        /// Removes an item from favorites.
        /// </summary>
        /// <param name="item">An item to remove from favorites.</param>
        /// <returns>True, if removed - false if not.</returns>
        private async Task<bool> RemoveInternal(ITimelineItem item)
        {
            // Remove favorite status from the item in database
            await _storage.Remove(item);

            // The file flag is cleared whether or not the item was in the list, keeping the media
            // library in step with storage.
            var file = _mediaPortal.GetMediaFileById(item.Id);
            if (file != null)
            {
                file.IsFavorite = false;
            }

            // Matching is by Id, not by reference, so a different instance with the same Id
            // removes the stored entry.
            var remove = Items.FirstOrDefault(c => c.Id == item.Id);

            if (remove != null)
            {
                Items.Remove(remove);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Modifies multiple items
        /// </summary>
        /// <param name="modify">Modification applied to each item.</param>
        /// <param name="timelineItems">Items to modify.</param>
        private async Task ModifyInternal(ModifyFavorite modify, IEnumerable<ITimelineItem> timelineItems)
        {
            bool itemsChanged = false;

            foreach (var item in timelineItems)
            {
                // Items are modified one after another, each awaited, so the list is never changed
                // by two calls at once; ItemsChanged fires once at the end, and only if at least
                // one call reported a change.
                if (await modify(item))
                {
                    itemsChanged = true;
                }
            }

            if (itemsChanged)
            {
                DelegateHelper.SafeInvoke(ItemsChanged);
            }
        }

        /// <summary>
        /// Matches AddInternal and RemoveInternal so ModifyInternal can apply either one to a
        /// batch.
        /// </summary>
        private delegate Task<bool> ModifyFavorite(ITimelineItem item);
    }
}
