/*
 * Checks the story renderer's file handling and clip planning on generated media. It covers which
 * files a story accepts and how StoryElement.Create handles a photo, a video, a JPEG carrying a
 * zipped clip, or a file still being copied. It also covers how SetTimings spreads a total length
 * over clips, how SetOverlays marks start, end and date clips, and which file plays for a photo.
 * Line builds a StoryLine of generated files dated one hour apart, so timing and overlay results
 * depend only on file kinds and the dates a test sets. Tolerance lets sequences of doubles be
 * compared within a small absolute margin.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using StoryRendererController;
using Windows.Storage;
using Xunit;

namespace Tests
{
    public class StoryRendererTests
    {
        private static readonly DateTime Day = new DateTime(2014, 6, 1, 10, 0, 0);

        private static string Write(string folder, string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void FilesThatCanGoIntoAStory()
        {
            string folder = TestMedia.TempFolder();
            // The extension's case does not matter ("a.JPG"), a GIF is refused, and a null path
            // gives false rather than an exception.
            Assert.True(StoryRendererInterface.IsFileSupported(Write(folder, "a.JPG", TestMedia.PlainJpeg())));
            Assert.True(StoryRendererInterface.IsFileSupported(Write(folder, "a.png", TestMedia.Png())));
            Assert.False(StoryRendererInterface.IsFileSupported(Write(folder, "a.gif", new byte[1])));
            Assert.False(StoryRendererInterface.IsFileSupported(null));
            Assert.True(StoryRendererInterface.IsFileSupported(Write(folder, "b.mp4", TestMedia.Mp4(Day, 1920, 1080))));
            // A living image's companion video.
            Assert.True(StoryRendererInterface.IsFileSupported(Write(folder, "c.mp4.thm", TestMedia.Mp4(Day, 1280, 720))));
            // Too tall for a device that cannot make story videos in the background.
            Assert.Equal(PlatformDetection.Instance.IsBackGroundVideoCreationSupported,
                StoryRendererInterface.IsFileSupported(Write(folder, "d.mp4", TestMedia.Mp4(Day, 1080, 1920))));
        }

        [Fact]
        public async Task StoryClipsOfPhotosVideosAndLivingImages()
        {
            // Reading LocalFolder first sets LOCAL_FOLDER when it is unset, before
            // ApplicationData.Current is used below to build the expected path.
            Assert.NotNull(TestEnvironment.LocalFolder);
            string folder = TestMedia.TempFolder();
            var photo = await StoryElement.Create(Write(folder, "photo.jpg", TestMedia.PlainJpeg()), null);
            Assert.Equal(StoryElement.ElementTypeEnum.Photo, photo.ElementType);
            var video = await StoryElement.Create(Write(folder, "video.mp4", TestMedia.Mp4(Day)), null);
            Assert.Equal(StoryElement.ElementTypeEnum.Video, video.ElementType);

            byte[] clip = TestMedia.Mp4(Day, 640, 480);
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing is
            // what finishes the ZIP, so zip.ToArray must come after this block.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var stream = archive.CreateEntry("video.mp4").Open())
                    stream.Write(clip, 0, clip.Length);
                using (var stream = archive.CreateEntry("thumbnail.jpg").Open())
                    stream.Write(TestMedia.PlainJpeg(), 0, TestMedia.PlainJpeg().Length);
            }
            // JPEG bytes followed by the ZIP form a living image. Create extracts the video.mp4
            // entry into svtmp under the local folder, names it after the photo, and the element
            // becomes a video holding exactly the clip's bytes.
            var living = await StoryElement.Create(Write(folder, "living.jpg", TestMedia.PlainJpeg().Concat(zip.ToArray()).ToArray()), null);
            Assert.Equal(StoryElement.ElementTypeEnum.Video, living.ElementType);
            Assert.Equal(Path.Combine(ApplicationData.Current.LocalFolder.Path, "svtmp", "living.mp4"), living.FileName);
            Assert.Equal(clip, File.ReadAllBytes(living.FileName));

            // A file still being copied falls back to its preview.
            var pending = await StoryElement.Create(Path.Combine(folder, "copying.tmp"), Path.Combine(folder, "photo.jpg"));
            Assert.Equal(StoryElement.ElementTypeEnum.Photo, pending.ElementType);
            Assert.Equal(Path.Combine(folder, "photo.jpg"), pending.FileName);
            Assert.Null(await StoryElement.Create(Path.Combine(folder, "copying.tmp"), null));
        }

        /// <summary>
        /// Names ending in .mp4 get an MP4 and every other name a plain JPEG. Element i is dated i
        /// hours after Day, so the line starts out in date order.
        /// </summary>
        private static async Task<StoryLine> Line(string folder, params string[] names)
        {
            var line = new StoryLine();
            for (int i = 0; i < names.Length; i++)
            {
                byte[] data = names[i].EndsWith(".mp4") ? TestMedia.Mp4(Day) : TestMedia.PlainJpeg();
                var element = await StoryElement.Create(Write(folder, names[i], data), null);
                element.DateTime = Day.AddHours(i);
                line.StoryElements.Add(element);
            }
            return line;
        }

        [Fact]
        public async Task DurationsOfTheClips()
        {
            string folder = TestMedia.TempFolder();
            var line = await Line(folder, "1.jpg", "2.jpg", "3.mp4", "4.jpg", "5.jpg");
            // The first and last clips get 3 s each, and the 14 s left are shared by weight, with
            // photos at 1 and the video at 2.5. That is 1 + 2.5 + 1 = 4.5 parts, so each photo
            // gets 14/4.5 ≈ 3.11 s and the video 2.5 times that.
            StoryLineEdit.SetTimings(line, 20);
            Assert.Equal(new[] { 3, 14 / 4.5, 2.5 * 14 / 4.5, 14 / 4.5, 3 }, line.StoryElements.Select(e => e.Duration), new Tolerance());
            Assert.Equal(20, line.StoryElements.Sum(e => e.Duration), 6);

            // Too little time for the weights: photos get one second.
            line = await Line(folder, "1.jpg", "2.mp4", "3.jpg", "4.mp4", "5.jpg");
            // Taking the two 3 s ends from 9 s leaves 3 s over weights 2.5 + 1 + 2.5 = 6, which
            // would give the photo only 0.5 s; instead each middle clip gets 1 s.
            StoryLineEdit.SetTimings(line, 9);
            Assert.Equal(new[] { 3, 1, 1, 1, 3.0 }, line.StoryElements.Select(e => e.Duration), new Tolerance());

            line = await Line(folder, "1.jpg", "2.jpg");
            StoryLineEdit.SetTimings(line, 10);
            // Two photos in 10 s come out as 8 s then 2 s, and four photos in 6 s get 1.5 s each,
            // with no 3 s ends.
            Assert.Equal(new[] { 8, 2.0 }, line.StoryElements.Select(e => e.Duration), new Tolerance());

            line = await Line(folder, "1.jpg", "2.jpg", "3.jpg", "4.jpg");
            StoryLineEdit.SetTimings(line, 6);
            Assert.All(line.StoryElements, e => Assert.Equal(1.5, e.Duration));
        }

        [Fact]
        public async Task OverlaysOfTheClips()
        {
            string folder = TestMedia.TempFolder();
            var line = await Line(folder, "1.jpg", "2.jpg", "3.jpg", "4.jpg");
            line.StoryElements[3].DateTime = Day.AddDays(1);
            line.StoryElements[2].CaptionString = "Beach";
            // Moving element 3 to the next day makes the range span two dates, and only element 1
            // gets ShowDate. The range string joins the first and last short dates with " - ".
            StoryLineEdit.SetOverlays(line);
            Assert.Equal(new[] { StoryElement.OverlayTypeEnum.StartOfTheStory, StoryElement.OverlayTypeEnum.Default,
                StoryElement.OverlayTypeEnum.Default, StoryElement.OverlayTypeEnum.EndOfTheStory }, line.StoryElements.Select(e => e.OverlayType));
            Assert.Equal(new[] { false, true, false, false }, line.StoryElements.Select(e => e.ShowDate));
            Assert.Equal(Day.ToShortDateString() + " - " + Day.AddDays(1).ToShortDateString(), line.DateRangeString);

            // Out of date order: no date clip.
            line.StoryElements[0].DateTime = Day.AddDays(2);
            line.StoryElements[1].ShowDate = true;
            // Dating the first element two days later puts the line out of date order, and
            // SetOverlays then also clears the ShowDate set by hand on element 1.
            StoryLineEdit.SetOverlays(line);
            Assert.DoesNotContain(line.StoryElements, e => e.ShowDate);
        }

        [Fact]
        public void FileThatPlaysForAPhoto()
        {
            string folder = TestMedia.TempFolder();
            Assert.True(PlatformDetection.Instance.IsVideoPlaybackSupported);
            string living = Write(folder, "living.jpeg", TestMedia.CameraJpeg(Day));
            string companion = Write(folder, "living.mp4.thm", TestMedia.Mp4(Day));
            // The file returned is the companion named after the photo's base name with
            // ".mp4.thm", here living.mp4.thm beside living.jpeg.
            Assert.Equal(companion, FileDetection.DecidePlaybackFile(living));
            // The flash fired: the photo itself plays.
            string flash = Write(folder, "flash.jpg", TestMedia.CameraJpeg(Day, flash: 1));
            Write(folder, "flash.mp4.thm", TestMedia.Mp4(Day));
            Assert.Equal(flash, FileDetection.DecidePlaybackFile(flash));
            string video = Write(folder, "v.mp4", TestMedia.Mp4(Day));
            Assert.Equal(video, FileDetection.DecidePlaybackFile(video));
            Assert.Null(FileDetection.DecidePlaybackFile(Path.Combine(folder, "gone.jpg")));
        }

        private sealed class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double x, double y)
            {
                // Values less than 1e-9 apart count as equal.
                return Math.Abs(x - y) < 1e-9;
            }

            public int GetHashCode(double value)
            {
                // The constant hash puts every value in one bucket. This keeps the hash consistent
                // with an Equals that calls near but different values equal.
                return 0;
            }
        }
    }
}
