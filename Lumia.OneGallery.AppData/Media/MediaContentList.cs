/*
 * Base class that holds an ordered list of media item Ids, a selected position and a ready flag,
 * and serves items one at a time through asynchronous count and fetch operations. A subclass fills
 * ItemIds in Initialize and then calls Reselect; until ItemIds is set, CountAsync and GetAtAsync
 * throw. Item fetches and removals lock on the list object, so they do not interleave with each
 * other. Each item is initialized lazily when fetched, using the portal, storage and rich-content
 * flag given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using AlbumUserControlInterface;
using Windows.Foundation;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.Persistence;

namespace Lumia.OneGallery.AppData.Media
{
    public abstract class MediaContentList : IIndexableContentList, IMediaContentList
    {
        protected readonly IMediaPortal MediaPortal;
        protected readonly IPersistentStorage Storage;
        protected readonly ICaptionProvider CaptionProvider;
        private IList<MediaContentItem> _itemList;
        private bool _status;
        private readonly bool _isRichContentEnabled;

        /// <summary>
        /// -1 means nothing is selected yet.
        /// </summary>
        int _selectedIndex = -1;

        protected MediaContentList(IMediaPortal mediaPortal, IPersistentStorage storage, Action<string> onCaptionChanged, bool isRichContentEnabled)
        {
            _isRichContentEnabled = isRichContentEnabled;
            MediaPortal = mediaPortal;
            Storage = storage;
            // onCaptionChanged is handed to a caption provider backed by the same storage.
            CaptionProvider = new PersistentStorageCaptionProvider(storage, onCaptionChanged);
        }

        public abstract Task Initialize();

        public bool Status
        {
            get { return _status; }
            protected set
            {
                // Only a real change raises StatusChanged, so repeated sets with the same value
                // are silent.
                if (_status != value)
                {
                    _status = value;
                    if (StatusChanged != null)
                        StatusChanged(this, new MediaContentListStatusChangedEventArgs(_status));
                }
            }
        }

        public IList<MediaContentItem> ItemIds
        {
            get { return _itemList; }
            protected set { _itemList = value; }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                
                // Out-of-range values are stored but leave SelectedId at its previous value.
                if(_selectedIndex >= 0 && _selectedIndex < ItemIds.Count)
                {
                    SelectedId = ItemIds[_selectedIndex].Id;
                }
            }
        }

        public string SelectedId { get; private set; }

        public IAsyncOperation<int> CountAsync()
        {
            if (ItemIds == null)
                throw new InvalidOperationException("ItemIds needs to be set before CountAsync is called");
            // The count is read synchronously and wrapped as an already-completed operation.
            return Task.FromResult(ItemIds.Count).AsAsyncOperation();
        }

        public IAsyncOperation<IMediaContentItem> GetAtAsync(int index)
        {
            if (ItemIds == null)
                throw new InvalidOperationException("ItemIds needs to be set before GetAtAsync is called");

            // Runs on the thread pool; the lock covers only the lookup, and item initialization is
            // awaited outside it.
            var task = Task.Run(async () =>
                        {
                            MediaContentItem item = null;

                            lock (_itemList)
                            {
                                // ElementAtOrDefault yields null for an index outside the list, so
                                // a bad index returns a null item instead of throwing.
                                item = _itemList.ElementAtOrDefault(index);
                            }

                            if(item != null)
                                await item.Initialize(MediaPortal, Storage, _isRichContentEnabled);

                            return (IMediaContentItem)item;
                        });
            return task.AsAsyncOperation();
        }

        public void RemoveAt(int index)
        {
            // Throws if index is outside the list; taken under the lock the readers hold.
            lock (_itemList)
            {
                _itemList.RemoveAt(index);
            }

            // SelectedIndex needs to be reset because the list may be virtualized
            // and the removed item may be in the virtualized items, 
            // which are not updated unless the index changes
            SelectedIndex = Math.Min(SelectedIndex, _itemList.Count-1);
        }

        /// <summary>
        /// Precedence: an existing SelectedId wins, which keeps the same item selected after the
        /// list is rebuilt. Next come startId and then startIndex; otherwise the current index is
        /// clamped into range.
        /// </summary>
        protected void Reselect(string startId, int startIndex = -1)
        {
            if (!String.IsNullOrEmpty(SelectedId))
            {
                var selected = ItemIds.FirstOrDefault(i => String.Compare(SelectedId, i.Id, StringComparison.OrdinalIgnoreCase) == 0);
                if (selected != null)
                    SelectedIndex = ItemIds.IndexOf(selected);
                else
                    SelectedIndex = Math.Max(0, Math.Min(SelectedIndex, ItemIds.Count - 1));
            }
            else if (!String.IsNullOrEmpty(startId))
            {
                var start = ItemIds.FirstOrDefault(i => String.Compare(startId, i.Id, StringComparison.OrdinalIgnoreCase) == 0);
                // An unknown start Id is an error rather than a fallback to the first item.
                if(start == null)
                    throw new InvalidOperationException(startId + " is not a valid item Id");
                SelectedIndex = ItemIds.IndexOf(start);
            }
            else if (startIndex != -1)
            {
                // With 5 items, startIndex 9 becomes 4 and -3 becomes 0. With an empty list the
                // result is 0, which is out of range, so SelectedId stays unset.
                SelectedIndex = Math.Max(0, Math.Min(startIndex, ItemIds.Count - 1));
            }
            else
            {
                SelectedIndex = Math.Max(0, Math.Min(SelectedIndex, ItemIds.Count - 1));
            }
        }


        public event MediaContentListStatusChanged StatusChanged;


    }
}
