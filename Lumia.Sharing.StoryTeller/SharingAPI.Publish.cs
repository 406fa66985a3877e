using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lumia.Sharing.Interface;
using Lumia.Sharing.ServerClient;
using Lumia.Sharing.StoryTeller.RequestObjects;
using Lumia.Sharing.StoryTeller.ResponseObjects;
using Lumia.Sharing.StoryTeller.Server;
using Lumia.Sharing.Transcoder;
using Lumia.Sharing.Uploader;
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace Lumia.Sharing.StoryTeller
{
    public partial class SharingAPI
    {
        /// <summary>
        /// Photos are made to fit into this size before they are uploaded.
        /// </summary>
        public static readonly Size UploadSize = new Size(2048, 2048);

        private const string VideoEnding = ".mp4";

        /// <summary>
        /// Publishes the story: creates or updates it on the service, prepares its media that the
        /// service does not hold yet (photos fitted into the upload size and turned upright,
        /// videos transcoded), registers them and uploads them, reporting the progress from 0 to
        /// 100. Gives the story as the service holds it then, or null when it failed or was
        /// cancelled.
        /// </summary>
        public async Task<IStoryInformation> SyncStoryAsync(IStory story)
        {
            var cancel = new CancellationTokenSource();
            lock (_preparing)
            {
                _preparing[story.StoryId] = cancel;
            }
            StorageFolder folder = null;
            try
            {
                RaisePreparing(story.StoryId, 0, SharingStoryState.Preparing);
                var response = await CreateOrUpdateStoryAsync(story, cancel.Token);
                // An item that a stopped publish registered without its file is not held yet.
                var registered = response.Items ?? new StoryItemResponse[0];
                var held = new HashSet<string>(registered.Where(IsUploaded).Select(i => i.ItemId));
                var all = story.Media;
                var media = all.Where(m => !held.Contains(m.Id)).ToList();

                folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(story.StoryId, CreationCollisionOption.OpenIfExists);
                var prepared = new List<MediaOperationResult>();
                for (int i = 0; i < media.Count; i++)
                {
                    var result = await PrepareAsync(story.StoryId, folder, media[i], media.Count, i, cancel.Token);
                    if (result.FailureReason != FailureReason.None)
                    {
                        cancel.Token.ThrowIfCancellationRequested();
                        throw new InvalidOperationException("Preparing " + media[i].FilePath + " failed: " + result.FailureReason);
                    }
                    prepared.Add(result);
                }

                var uploads = await RegisterAsync(response.ServerId, media, prepared, registered, cancel.Token);
                await UploadAsync(story.StoryId, response.ServerId, uploads, cancel);
                if (response.HeroImageId == null && all.Any())
                {
                    await _server.UpdateStoryAsync(story.StoryId, new StoryRequest { HeroImageId = all[0].Id }, cancel.Token, true);
                }

                var published = ToInformation(await _server.GetStoryAsync(story.StoryId, cancel.Token, true));
                RaisePreparing(story.StoryId, 100, published.StoryState);
                RaiseStory(story.StoryId, published.StoryState);
                return published;
            }
            catch (OperationCanceledException)
            {
                RaiseStory(story.StoryId, SharingStoryState.Error);
                return null;
            }
            catch (Exception e)
            {
                RaiseError(story.StoryId, e);
                RaiseStory(story.StoryId, SharingStoryState.Error);
                return null;
            }
            finally
            {
                lock (_preparing)
                {
                    _preparing.Remove(story.StoryId);
                }
                if (folder != null)
                {
                    await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
            }
        }

        /// <summary>
        /// Resizes a photo, or transcodes a video (a living image's video keeps the name up to its
        /// ".mp4"), into the story's folder; the first half of the progress.
        /// </summary>
        private async Task<MediaOperationResult> PrepareAsync(string storyId, StorageFolder folder, IStoryMedia media, int count, int index, CancellationToken token)
        {
            var file = await StorageFile.GetFileFromPathAsync(media.FilePath);
            IMediaOperation operation;
            if (!file.Name.ToLowerInvariant().Contains(VideoEnding))
            {
                operation = new ImageResizeOperation(folder, media.Id, file, UploadSize);
            }
            else if (file.Name.ToLowerInvariant().EndsWith(VideoEnding))
            {
                operation = new VideoTranscodeOperation(folder, media.Id, file, MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p));
            }
            else
            {
                operation = new LivingImageVideoTranscodeOperation(folder, media.Id, file, MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p));
            }
            operation.OnItemProgress = (sender, e) =>
                RaisePreparing(storyId, (e.Index + e.Progress / 100) * 50 / e.NumberOfItems, SharingStoryState.Preparing);
            await operation.Prepare();
            return await operation.Execute(token, count, index);
        }

        /// <summary>
        /// Adds the items and their media to the story on the service, unless they were registered
        /// already; gives what to upload where.
        /// </summary>
        private async Task<List<BasicUploadData>> RegisterAsync(string serverId, List<IStoryMedia> media, List<MediaOperationResult> prepared,
            StoryItemResponse[] registered, CancellationToken token)
        {
            var uploads = new List<BasicUploadData>();
            if (media.Count == 0)
            {
                return uploads;
            }
            // The items that the service does not know yet; the stored times are UTC.
            var items = media.Where(m => !registered.Any(r => r.ItemId == m.Id))
                .Select(m => new StoryItem { ItemId = m.Id, Time = new DateTimeOffset(DateTime.SpecifyKind(m.Timestamp, DateTimeKind.Utc)).ToUnixTimeMilliseconds() }).ToArray();
            var added = items.Length == 0 ? registered : registered.Concat(await _server.AddStoryItemsAsync(serverId, items, token)).ToArray();
            for (int i = 0; i < media.Count; i++)
            {
                var item = added.First(a => a.ItemId == media[i].Id);
                var output = prepared[i].OutputFile;
                string mime;
                using (var stream = await output.OpenReadAsync())
                {
                    mime = stream.ContentType;
                }
                var mediaItem = new MediaItem
                {
                    MediaId = media[i].Id,
                    MimeType = mime,
                    Size = new FileInfo(output.Path).Length,
                    Resolution = await ResolutionOf(output, mime),
                };
                var registeredMedia = item.Media != null && item.Media.Length > 0 ? item.Media[0] : await _server.AddMediaItemAsync(serverId, item.ServerId, mediaItem, token);
                var uploadUri = await _server.GetUploadUri(serverId, item.ServerId, registeredMedia.ServerId, token);
                uploads.Add(new BasicUploadData { Id = media[i].Id, UploadUri = new Uri(uploadUri), File = output });
            }
            return uploads;
        }

        private static async Task<ResolutionData> ResolutionOf(StorageFile file, string mime)
        {
            if (mime.StartsWith("video"))
            {
                var video = await file.Properties.GetVideoPropertiesAsync();
                return new ResolutionData { Width = video.Width, Height = video.Height };
            }
            var image = await file.Properties.GetImagePropertiesAsync();
            return new ResolutionData { Width = image.Width, Height = image.Height };
        }

        /// <summary>
        /// Uploads the prepared media; the second half of the progress. Fails when an upload
        /// failed or was cancelled.
        /// </summary>
        private async Task UploadAsync(string storyId, string serverId, List<BasicUploadData> uploads, CancellationTokenSource cancel)
        {
            var uploader = new BasicUploader();
            UploadEventArgs failure = null;
            uploader.OnUploadProgress += (sender, e) =>
            {
                if (e.State == UploadState.Uploading)
                {
                    RaisePreparing(storyId, 50 + e.Progress / 2, SharingStoryState.Uploading);
                }
                else if (e.State != UploadState.Completed)
                {
                    failure = e;
                }
            };
            await uploader.Upload(serverId, uploads, null, cancel);
            cancel.Token.ThrowIfCancellationRequested();
            if (failure != null)
            {
                throw new HttpRequestException("Uploading failed: " + failure.State);
            }
        }
    }
}
