using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.AppData.Media;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Settings;
using Lumia.OneGallery.Persistence;
using Lumia.Performance.Utils;
using Extensions = Lumia.MediaPortal.Base.Extensions;

namespace Lumia.OneGallery.AppData
{
    /// <summary>
    /// Manages the story videos data.
    /// </summary>
    public class StoryVideosData : NotifyPropertyChanged
    {
        private readonly List<IOrphanTimelineItem> _items;

        /// <summary>
        /// Occurs when the initialization status changes.
        /// </summary>
        public event StatusChangedEventHandler StatusChanged;

        /// <summary>
        /// Occurs when the items change.
        /// </summary>
        public event ItemsChangedEventHandler ItemsChanged;

        /// <summary> 
        /// Create a new instance of StoryVideosData.
        /// </summary>
        public StoryVideosData()
        {
            _items = new List<IOrphanTimelineItem>();
        }

        /// <summary>
        /// Gets or sets MediaPortal to be used.
        /// </summary>
        public IMediaPortal MediaPortal { get; set; }
        /// <summary>
        /// Gets or sets Settings to be used.
        /// </summary>
        public OneGallerySettings Settings { get; set; }

        /// <summary>
        /// Gets the items.
        /// </summary>
        public List<IOrphanTimelineItem> Items { get { return _items; } }

        /// <summary>
        /// Refresh story videos.
        /// </summary>
        /// <param name="storyVideos">story videos to be added.</param>
        public void Refresh(IList<IOrphanTimelineItem> storyVideos)
        {
            // Replaces the whole list with the given videos in their order; listeners get a single
            // change notification afterwards.
            _items.Clear();

            foreach (var storyVideo in storyVideos)
            {
                _items.Add(storyVideo);
            }

            // Marks the data available; StatusChanged fires only the first time, since the setter
            // ignores an unchanged value.
            Status = InitializationStatus.Available;

            if (ItemsChanged != null)
            {
                ItemsChanged(this, null);
            }
        }

        InitializationStatus _status;
        /// <summary>
        /// Gets the initialization status of the data.
        /// </summary>
        public InitializationStatus Status
        {
            get { return _status; }
            set
            {
                // Raising only on a real change keeps repeated refreshes from re-notifying status
                // listeners.
                if (_status != value)
                {
                    _status = value;
                    if (StatusChanged != null)
                    {
                        StatusChanged(this,
                            new PlacesStatusChangedEventArgs() { Status = value });
                    }
                }
            }
        }

        /// <summary>
        /// Add a new video to the list.
        /// </summary>
        /// <param name="filename">Video to add.</param>
        /// <returns>Newly created item.</returns>
        public async Task<IOrphanTimelineItem> Add(string filename)
        {
            // A null result means the library never found the file within the retry window; no
            // item is added and listeners are not told.
            var mediaFile = await TryReadMediaFile(filename);
            IOrphanTimelineItem storyVideo;

            if (mediaFile == null)
                return null;

            storyVideo = mediaFile.ToOrphanTimelineItem(() => new Item());

            // Duplicate check by exact Id match, so adding the same file twice returns the new
            // item but leaves the list and listeners unchanged.
            if (!_items.Any(o => o.Id == storyVideo.Id))
            {
                // Newest video goes to the front of the list.
                _items.Insert(0, storyVideo);

                if (ItemsChanged != null)
                    ItemsChanged(this, null);
            }

            return storyVideo;
        }

        /// <summary>
        /// Deletes a story video.
        /// </summary>
        /// <returns>An awaitable task.</returns>
        public async Task Delete(IList<IOrphanTimelineItem> storyVideos)
        {
            bool delete = false;
            var itemsToDelete = new List<IOrphanTimelineItem>();

            foreach (var storyVideo in storyVideos)
            {
                // Ids are matched ignoring case here, unlike the exact match used when adding.
                var item = _items.FirstOrDefault(i => String.Compare(i.Id, storyVideo.Id, StringComparison.OrdinalIgnoreCase) == 0);
                if (item != null)
                {
                    // The item leaves the in-memory list before its files are looked up, so a
                    // failing lookup still leaves it removed from the list.
                    _items.Remove(item);
                    itemsToDelete.Add(item);
                    delete = true;
                }
            }

            // Looks up all removed items in parallel; with nothing removed this yields an empty
            // set and no files are deleted.
            var mediaFiles = await Task.WhenAll(itemsToDelete.Select(this.GetMediaFile));

            var filenames = mediaFiles.Select(filename => filename.FilePath);

            var filesToDelete = new List<string>();
            foreach (var filename in filenames)
            {
                // Each video is expanded to all its related files so they are deleted together
                // with it.
                filesToDelete.AddRange(MediaContainer.GetAssociatedFiles(filename));
            }
            
            Filesystem.DeleteFiles(filesToDelete.ToArray());

            // Inform about the notification.
            if (delete && ItemsChanged != null)
                ItemsChanged(this, null);
        }

        /// <summary>
        /// Deletes a story video.
        /// </summary>
        /// <param name="videoId">The video id to be deleted.</param>
        /// <returns>An awaitable task.</returns>
        public async Task Delete(string videoId)
        {
            // Single-id variant: when no item matches, nothing is deleted and no notification is
            // sent.
            var itemsToDelete = new List<IOrphanTimelineItem>();
            var item = _items.FirstOrDefault(i => String.Compare(i.Id, videoId, StringComparison.OrdinalIgnoreCase) == 0);
            if (item != null)
            {
                _items.Remove(item);
                itemsToDelete.Add(item);

                var mediaFiles = await Task.WhenAll(itemsToDelete.Select(this.GetMediaFile));

                var filenames = mediaFiles.Select(filename => filename.FilePath);

                var filesToDelete = new List<string>();
                foreach (var filename in filenames)
                {
                    filesToDelete.AddRange(MediaContainer.GetAssociatedFiles(filename));
                }

                Filesystem.DeleteFiles(filesToDelete.ToArray());

                // Inform about the notification.
                if (ItemsChanged != null)
                    ItemsChanged(this, null);
            }
        }

        /// <summary>
        /// Polls the media library until it can resolve the path: up to 8 tries, each preceded by a
        /// 500 ms wait, so about 4 seconds at most before giving up with null.
        /// </summary>
        private async Task<IMediaFile> TryReadMediaFile(string filename)
        {
            const int maxTry = 8;

            // Runs on the thread pool so the synchronous library lookup does not block the
            // caller's thread.
            return await Task.Run(async () =>
            {
                IMediaFile mediaFile = null;

                // HACK: There's a possibility that the file isn't ready to be added into the library thus the reason for the delay.
                for (int i = 0; i < maxTry && mediaFile == null; ++i)
                {
                    // Add a small delay to make sure the file is released from other usages.
                    await Task.Delay(500);

                    mediaFile = MediaPortal.GetMediaFileByFilePath(filename);
                }

                return mediaFile;
            });
        }

        /// <summary>
        /// Resolves the item's media file by Id, used to find the paths to delete.
        /// </summary>
        private Task<IMediaFile> GetMediaFile(IOrphanTimelineItem item)
        {
            return MediaPortal.GetMediaFileByIdAsync(item.Id).AsTask();
        }

    }
}
