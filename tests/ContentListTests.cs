/*
 * Builds a pictures folder with one of each special kind of file and starts the app on it. The
 * kinds are a photo with a Relive NAR, one with a NAR holding only an image, a cinemagraph with
 * its .mp4.thm video, a living image with a ZIP appended, a rich photo with a __highres companion,
 * a story video marked by an SVID box, and a photo 30 days later. Nar, LivingImage and
 * FramedHighres make the companion files. The test then checks the content lists ContentListHelper
 * makes for the timeline, a story and a custom selection. It also checks how each kind of item
 * serves playback, video, data, framing, sharpening and captions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using AlbumUserControlInterface;
using Lumia.OneGallery.AppData.Media;
using Lumia.OneGallery.Persistence;
using MetaDataLibrary;
using Nokia.NAR;
using Nokia.Relive;
using Xunit;
using static Tests.TestApp;

namespace Tests
{
    [Collection("App")]
    public class ContentListTests
    {
        /// <summary>
        /// With withRelive, writes a linear Relive of two frames with its XML. Otherwise writes a
        /// single image at index 0, which the test later expects to give no playable source.
        /// </summary>
        private static void Nar(string path, bool withRelive)
        {
            var writer = new NarWriter();
            writer.Open(path);
            if (withRelive)
            {
                var relive = ReliveCreator.GenerateLinearRelive(new[] { TestMedia.PlainJpeg(), TestMedia.PlainJpeg() });
                // Each frame's key is used as its file name inside the NAR.
                foreach (var frame in relive.DataFiles)
                    writer.AddDataFile(frame.Value, frame.Key);
                writer.AddDataFile(relive.Xml, Nokia.Relive.ReliveSequence.ReliveFilename);
            }
            else
            {
                writer.AddImage(TestMedia.PlainJpeg(), 0);
            }
            writer.Close();
        }

        /// <summary>A photo with a living image packaged after it: a ZIP of its video and thumbnail.</summary>
        private static byte[] LivingImage(byte[] video)
        {
            var zip = new MemoryStream();
            // The archive must be disposed before zip.ToArray so the ZIP is complete. leaveOpen
            // keeps the memory stream usable after that.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var file in new Dictionary<string, byte[]> { { "video.mp4", video }, { "thumbnail.jpg", TestMedia.CameraJpeg(Day) } })
                {
                    using (var stream = archive.CreateEntry(file.Key).Open())
                        stream.Write(file.Value, 0, file.Value.Length);
                }
            }
            // The ZIP bytes follow straight after a JPEG taken 3 minutes after Day.
            return TestMedia.CameraJpeg(Day.AddMinutes(3)).Concat(zip.ToArray()).ToArray();
        }

        private static byte[] FramedHighres()
        {
            var library = new MetaDataLib();
            Assert.True(library.LoadImageAndMetaData(TestMedia.CameraJpeg(Day)));
            // The test reads back 0.25 as the centre's X and 0.3 as the height, and RotationRad
            // 0.5 as the angle.
            var region = new PointOfInterest("frame", 0.25, 0.5, 0.4, 0.3);
            region.SetDetails(new Dictionary<string, object> { { "Id", "1" }, { "RotationRad", "0.5" } });
            library.PoiList.Add(region);
            // 7 is the strength the test expects, as against the default of 1 seen once this
            // metadata is gone.
            library.SetCustomPropertyInNokiaImagingNameSpace("SharpeningStrength", 7);
            var output = new MemoryStream();
            Assert.True(library.StoreImageAndMetaData(output, true));
            return output.ToArray();
        }

        [Fact]
        public async Task ListsClassifyFilesAndServeTheirContent()
        {
            string folder = TestMedia.TempFolder();
            Func<string, string> at = name => Path.Combine(folder, name);
            File.WriteAllBytes(at("l-relive.jpg"), TestMedia.CameraJpeg(Day));
            Nar(at("l-relive.nar"), true);
            File.WriteAllBytes(at("l-broken.jpg"), TestMedia.CameraJpeg(Day.AddMinutes(1)));
            Nar(at("l-broken.nar"), false);
            File.WriteAllBytes(at("l-loop_cinemagraph.jpg"), TestMedia.CameraJpeg(Day.AddMinutes(2)));
            // The same video bytes go to the cinemagraph and the living image, so the living
            // image's stream length can be checked against them.
            byte[] video = TestMedia.Mp4(new DateTime(2014, 6, 1, 0, 0, 0, DateTimeKind.Utc));
            File.WriteAllBytes(at("l-loop_cinemagraph.mp4.thm"), video);
            File.WriteAllBytes(at("l-living.jpg"), LivingImage(video));
            File.WriteAllBytes(at("l-rich.jpg"), TestMedia.CameraJpeg(Day.AddMinutes(4)));
            File.WriteAllBytes(at("l-rich__highres.jpg"), FramedHighres());
            File.WriteAllBytes(at("l-story.mp4"), TestMedia.Mp4(new DateTime(2014, 6, 1, 7, 5, 0, DateTimeKind.Utc), null,
                TestMedia.Box("SVID", Guid.NewGuid().ToByteArray())));
            File.WriteAllBytes(at("l-later.jpg"), TestMedia.CameraJpeg(Day.AddDays(30)));
            var app = await StartApp(folder);

            // The timeline: every file, the story's items kept together.
            var timeline = ContentListHelper.Create(app.Library, app.Storage, null, 0, null, IdOf(app, "l-later.jpg"), true);
            await timeline.Initialize();
            // Six entries: the six main photos. NAR, .thm and __highres companions and the story
            // video are not entries of their own.
            Assert.Equal(6, await timeline.CountAsync());
            Assert.Equal(IdOf(app, "l-later.jpg"), timeline.SelectedId);
            // An index past the end gives null rather than an exception.
            Assert.Null(await timeline.GetAtAsync(6));

            var story = app.Stories.Single();
            var list = ContentListHelper.Create(app.Library, app.Storage, null, story.StoryId, null, null, true);
            await list.Initialize();
            Assert.Equal(story.ChildrenCount, await list.CountAsync());
            var items = new Dictionary<string, MediaContentItem>();
            for (int i = 0; i < story.ChildrenCount; i++)
            {
                var item = (MediaContentItem)await list.GetAtAsync(i);
                items[Path.GetFileName(item.Path)] = item;
            }

            var relive = items["l-relive.jpg"];
            Assert.EndsWith("l-relive.nar", relive.GetNarFile);
            Assert.True(relive.GetMediaContentPlayableSource().IsSupported());
            var broken = items["l-broken.jpg"];
            // The second call checks that a NAR without a Relive still gives null when asked
            // again.
            Assert.Null(broken.GetMediaContentPlayableSource());
            Assert.Null(broken.GetMediaContentPlayableSource());

            var cinemagraph = items["l-loop_cinemagraph.jpg"];
            Assert.True(cinemagraph.IsCinemagraph && cinemagraph.LoopVideoPlayback);
            Assert.Equal("video/mp4", cinemagraph.GetSource().MimeType);

            var living = items["l-living.jpg"].GetRelatedVideoItem();
            Assert.False(living.UseFlash());
            using (var stream = await living.GetVideoSource().GetRandomAccessStreamAsync())
                Assert.Equal((ulong)video.Length, stream.Size);


            var rich = items["l-rich.jpg"];
            // GetSource serves the photo's own bytes, not the __highres companion's.
            Assert.Equal(File.ReadAllBytes(at("l-rich.jpg")), (await rich.GetSource().GetDataAsync()).ToArray());
            var framed = await rich.GetRichContentSource().GetFramedAreaAsync();
            Assert.Equal(0.25, framed.Centre.X);
            Assert.Equal(0.3, framed.Size.Height);
            Assert.Equal(0.5f, framed.Angle);
            Assert.Equal(7, await rich.GetRichContentSource().GetSharpeningStrengthAsync());
            // Without the strength in its metadata, the default strength.
            File.WriteAllBytes(at("l-rich__highres.jpg"), TestMedia.CameraJpeg(Day));
            var again = ContentListHelper.Create(app.Library, app.Storage, null, story.StoryId, null, rich.Id, true);
            await again.Initialize();
            Assert.Equal(1, await (await again.GetAtAsync(again.SelectedIndex)).GetRichContentSource().GetSharpeningStrengthAsync());

            // A custom list, and a caption set through one of its items. Story videos stay out of
            // the timeline.
            Assert.Equal(IdOf(app, "l-story.mp4"), Assert.Single(app.StoryVideos.Items).Id);
            var chosen = new List<Item> { new Item(IdOf(app, "l-story.mp4")), new Item(IdOf(app, "l-rich.jpg")) };
            var written = new TaskCompletionSource<string>();
            // The callback receives the id of each item whose caption is written. Index 1 selects
            // the rich photo.
            var custom = ContentListHelper.Create(app.Library, app.Storage, id => written.TrySetResult(id), chosen, 1, false);
            await custom.Initialize();
            Assert.Equal(2, await custom.CountAsync());
            Assert.True((await custom.GetAtAsync(0)).IsVideo);
            var captioned = await custom.GetAtAsync(custom.SelectedIndex);
            Assert.Equal(IdOf(app, "l-rich.jpg"), captioned.Id);
            captioned.CaptionText = "Rich";
            // Setting CaptionText calls back with the item's id, and the caption is stored and
            // also read back through the list.
            Assert.Equal(captioned.Id, await written.Task);
            Assert.Equal("Rich", (await app.Storage.GetItem(captioned.Id)).Caption);
            Assert.Equal("Rich", (await custom.GetAtAsync(1)).CaptionText);
        }
    }
}
