/*
 * Runs story publishing against test servers: the app is started on a folder of generated photos
 * and videos, a story is taken from it, and the sharing API syncs it. Results are checked through
 * what the API returns and by fetching the story from the story server over HTTP. Cancellation is
 * driven from the progress event, and a later sync must finish what was left. Two smaller checks
 * cover an uploader pointed at a closed port and a living-image transcode of a plain MP4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Lumia.Sharing.Interface;
using Lumia.Sharing.StoryTeller;
using Lumia.Sharing.Transcoder;
using Lumia.Sharing.Uploader;
using SkiaSharp;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Xunit;
using static Tests.TestApp;

namespace Tests
{
    /// <summary>
    /// Publishing a story behind the expiry check: prepare, register and upload its media.
    /// </summary>
    [Collection("App")]
    public class PublishTests
    {
        /// <summary>
        /// One client serves every request in this class.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>The story as the story server holds it.</summary>
        private static async Task<JsonNode> Held(string storyId)
        {
            // Fixed bearer token and sid=true query; the response status is not checked before the
            // body is parsed.
            var request = new HttpRequestMessage(HttpMethod.Get, TestServers.Url + "/api/story/" + storyId + "?sid=true");
            request.Headers.Add("Authorization", "Bearer test");
            var response = await Http.SendAsync(request);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PublishPhotosAndVideoToTheStoryServer()
        {
            string folder = TestMedia.TempFolder();
            // Shot sideways: the camera's pixels are 300x200, to be turned by 90 degrees.
            File.WriteAllBytes(Path.Combine(folder, "p-turned.jpg"), TestMedia.CameraJpeg(Day, 60.17, 24.94, orientation: 6, width: 300, height: 200));
            // 3000x1000 is scaled below to 2048 wide: 1000 × 2048 / 3000 = 682.67, kept as 682.
            File.WriteAllBytes(Path.Combine(folder, "p-wide.jpg"), TestMedia.CameraJpeg(Day.AddMinutes(10), 60.17, 24.94, width: 3000, height: 1000));
            byte[] video = TestMedia.Mp4(Day.AddMinutes(20).ToUniversalTime());
            File.WriteAllBytes(Path.Combine(folder, "p-clip.mp4"), video);
            var app = await StartApp(folder);
            var story = await SharingTests.Story(app);
            Assert.Equal(3, story.Media.Count);

            var api = SharingTests.Api();
            var progress = new List<double>();
            // Progress events may come from other threads, so additions are locked.
            api.PreparingEventHandler += (sender, e) => { lock (progress) progress.Add(e.Progress); };
            // East of UTC, the stored UTC times reach the service as they are.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Clears cached zone data so the new TZ value applies to local time conversions.
            TimeZoneInfo.ClearCachedData();
            IStoryInformation published;
            try
            {
                published = await api.SyncStoryAsync(story);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // Restored even on failure, with the cache cleared again.
                TimeZoneInfo.ClearCachedData();
            }
            Assert.Equal(3, published.ItemCount);
            Assert.Equal(3, published.ItemsUploaded);
            Assert.Equal(SharingStoryState.Standard, published.StoryState);
            // Progress must peak at 100 and end there.
            Assert.Equal(100, progress.Max());
            Assert.Equal(100, progress.Last());

            var held = await Held(story.StoryId);
            Assert.Equal("ok", (string)held["status"]);
            // Item times come as Unix milliseconds and are compared, as UTC, with each medium's
            // Timestamp.
            var times = held["items"].AsArray().ToDictionary(i => (string)i["iid"], i => DateTimeOffset.FromUnixTimeMilliseconds((long)i["time"]).UtcDateTime);
            Assert.All(story.Media, m => Assert.Equal(m.Timestamp, times[m.Id]));
            var sources = held["items"].AsArray().ToDictionary(i => (string)i["iid"], i => (string)i["media"][0]["source"]);
            using (var turned = SKBitmap.Decode(await Http.GetByteArrayAsync(sources[IdOf(app, "p-turned.jpg")])))
            {
                // Width and height are swapped: the orientation was applied to the pixels.
                Assert.Equal(200, turned.Width);
                Assert.Equal(300, turned.Height);
            }
            using (var wide = SKBitmap.Decode(await Http.GetByteArrayAsync(sources[IdOf(app, "p-wide.jpg")])))
            {
                Assert.Equal(2048, wide.Width);
                Assert.Equal(682, wide.Height);
            }
            // The video is served byte for byte as written.
            Assert.Equal(video, await Http.GetByteArrayAsync(sources[IdOf(app, "p-clip.mp4")]));
            // The cover is the turned photo.
            Assert.Equal(IdOf(app, "p-turned.jpg"), (string)held["hero"]);

            // A second publish finds everything on the server.
            Assert.Equal(3, (await api.SyncStoryAsync(story)).ItemCount);
        }

        [Fact]
        public async Task CancellingStopsThePublish()
        {
            string folder = Pictures("c-a.jpg", 0, 60.17, 24.94, "c-b.jpg", 1, 60.17, 24.94, "c-c.jpg", 2, 60.17, 24.94);
            // A large video, still uploading when the first photo has arrived.
            File.WriteAllBytes(Path.Combine(folder, "c-d.mp4"), TestMedia.Mp4(Day.AddHours(3).ToUniversalTime(), null, TestMedia.Box("free", new byte[20000000])));
            var app = await StartApp(folder);
            var story = await SharingTests.Story(app);
            var api = SharingTests.Api();
            // Nullable, so setting null turns cancelling off.
            SharingStoryState? stopWhen = SharingStoryState.Preparing;
            api.PreparingEventHandler += (sender, e) =>
            {
                // Cancels whenever progress is above 0 and the state matches stopWhen.
                if (e.Progress > 0 && e.State == stopWhen)
                    api.CancelPrepare(e.StoryId);
            };
            SharingStoryEventArgs state = null;
            // Keeps only the last story event.
            api.StoryEventHandler += (sender, e) => state = e;
            Assert.Null(await api.SyncStoryAsync(story));
            Assert.Equal(SharingStoryState.Error, state.State);
            // Cancelled while preparing, nothing reached the server.
            Assert.Empty((await Held(story.StoryId))["items"].AsArray());

            // Stopped during the upload, the next publish uploads what the service does not hold yet and sets the cover.
            stopWhen = SharingStoryState.Uploading;
            Assert.Null(await api.SyncStoryAsync(story));
            // No more cancelling: this publish must finish.
            stopWhen = null;
            var published = await api.SyncStoryAsync(story);
            Assert.Equal(SharingStoryState.Standard, published.StoryState);
            // All four media are counted as uploaded.
            Assert.Equal(4, published.ItemsUploaded);
            Assert.Equal(story.Media[0].Id, (string)(await Held(story.StoryId))["hero"]);
        }

        [Fact]
        public async Task UploadToAFailingAddressReportsAnError()
        {
            string path = Path.Combine(TestMedia.TempFolder(), "x.jpg");
            File.WriteAllBytes(path, TestMedia.PlainJpeg());
            var events = new List<UploadEventArgs>();
            var uploader = new BasicUploader();
            uploader.OnUploadProgress += (sender, e) => { lock (events) events.Add(e); };
            // Nothing listens on port 9 of this machine.
            var data = new BasicUploadData { Id = "x", UploadUri = new Uri("http://127.0.0.1:9/upload/x"), File = await StorageFile.GetFileFromPathAsync(path) };
            // A new token source that is never cancelled.
            await uploader.Upload("story", new List<BasicUploadData> { data }, null, new System.Threading.CancellationTokenSource());
            // The failure is reported first, then completion.
            Assert.Equal(new[] { UploadState.NetworkError, UploadState.Completed }, events.Select(e => e.State));
            // On the same 0 to 100 scale as the upload progress: the first item failed.
            Assert.Equal(0, events[0].Progress);
        }

        [Fact]
        public async Task LivingImageVideoOfAPlainVideo()
        {
            // The transcode needs the app local folder.
            Assert.NotNull(TestEnvironment.LocalFolder);
            string source = TestMedia.TempFolder();
            byte[] video = TestMedia.Mp4(new DateTime(2014, 6, 1, 0, 0, 0, DateTimeKind.Utc));
            File.WriteAllBytes(Path.Combine(source, "clip.mp4"), video);
            // A unique folder name for each run.
            var output = await ApplicationData.Current.LocalFolder.CreateFolderAsync("liv-" + Guid.NewGuid().ToString("N"), CreationCollisionOption.OpenIfExists);
            var operation = new LivingImageVideoTranscodeOperation(output, "1", await StorageFile.GetFileFromPathAsync(Path.Combine(source, "clip.mp4")),
                MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p));
            await operation.Prepare();
            var result = await operation.Execute(System.Threading.CancellationToken.None, 1, 0);
            // The transcode reports no failure.
            Assert.Equal(FailureReason.None, result.FailureReason);
        }
    }
}
