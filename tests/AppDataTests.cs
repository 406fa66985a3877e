/*
 * Runs the whole app through TestApp.StartApp on picture folders made from generated camera
 * photos, and also drives SyncHandler and LocationRefresh directly. The folders hold Helsinki
 * photos a few hours apart, Tampere photos 48 hours later and a lone photo 200 hours earlier. The
 * tests expect these to become stories and an orphan. The tests check that a restart on the
 * existing database keeps stored rows and clusters only new files, that deletes and merges update
 * both stories and files, and what favourites, place highlights, video times and EXIF positions
 * do. File_ is a minimal IMediaFile for the direct calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lumia.Location;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.AppData;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;
using Windows.Devices.Geolocation;
using Xunit;
using static Tests.TestApp;

namespace Tests
{
    /// <summary>
    /// The "App" collection disables parallel runs, because every app test uses the same local
    /// folder and database.
    /// </summary>
    [Collection("App")]
    public class AppDataTests
    {
        /// <summary>
        /// NaN for both coordinates makes Pictures write a photo without a position.
        /// </summary>
        private const double NaN = double.NaN;

        [Fact]
        public async Task SyncKeepsStoredItemsAndReclustersNewOnes()
        {
            // Each group of four arguments is a name, hours after Day, latitude and longitude.
            string folder = Pictures("s-hel1.jpg", 0, 60.17, 24.94, "s-hel2.jpg", 1, 60.17, 24.94, "s-hel3.jpg", 2, 60.17, 24.94,
                "s-tre1.jpg", 48, 61.50, 23.76, "s-tre2.jpg", 49, 61.50, 23.76, "s-tre3.jpg", 50, 61.50, 23.76, "s-lone.jpg", -200, NaN, NaN);
            var app = await StartApp(folder);
            Assert.Equal(2, app.Stories.Count);
            // Both runs of three become stories. The photo without a position becomes the only
            // orphan.
            Assert.Equal(new[] { 3, 3 }, app.Stories.Select(s => s.ChildrenCount));
            Assert.Equal(IdOf(app, "s-lone.jpg"), Assert.Single(app.Orphans).Id);
            await app.ResolvePlaces();
            // Stories are listed newest first, so Tampere, at hours 48 to 50, comes before
            // Helsinki.
            Assert.Equal(new[] { "Tampere", "Helsinki" }, app.Stories.Select(s => s.Place));

            var kept = await app.Storage.GetItem(IdOf(app, "s-tre2.jpg"));
            kept.Caption = "kept";
            // The caption is stored now so the restart below can show that existing rows are not
            // rewritten.
            await app.Storage.InsertItems(new[] { kept }, true);

            // One file gone and one new: the kept rows stay as they are.
            var gone = IdOf(app, "s-tre1.jpg");
            File.Delete(Path.Combine(folder, "s-tre1.jpg"));
            Photo(folder, "s-hel4.jpg", 3, 60.17, 24.94);
            // False keeps the database, so this start synchronizes against the rows stored by the
            // first one.
            app = await StartApp(folder, false);
            Assert.Null(await app.Storage.GetItem(gone));
            // The first, newer story is Tampere, down from three items to two after s-tre1.jpg was
            // deleted.
            Assert.Equal(2, (await app.Storage.GetItemsForStory(app.Stories.First().StoryId)).Count);
            Assert.Equal(4, app.Stories.Last().ChildrenCount);
            Assert.Equal("kept", (await app.Storage.GetItem(IdOf(app, "s-tre2.jpg"))).Caption);
            // The new photo, taken at hour 3 beside the Helsinki ones, was given a parent story
            // rather than left loose.
            Assert.NotEqual(0, (await app.Storage.GetItem(IdOf(app, "s-hel4.jpg"))).ParentId);
        }

        [Fact]
        public void SyncWalksInterleavedIds()
        {
            // Stored and on-disk ids alternate and end with the same one, which stays.
            var sync = new Lumia.OneGallery.AppData.Synchronization.SyncHandler(() => new Item(),
                (deleted, added) => new Lumia.OneGallery.AppData.Synchronization.SyncResult(deleted, added));
            // Both lists are sorted by id. Taken in order a, b, c, d, e, f, g, an id only stored
            // is deleted and an id only on disk is new. Only g is in both, so it lands in neither
            // list.
            var stored = new[] { "a", "c", "e", "g" }.Select(id => (IItemId)new ItemId { Id = id }).ToList();
            var files = new[] { "b", "d", "f", "g" }.Select(id => (IMediaFile)new File_(id, id)).ToList();
            var result = sync.Synchronize(stored, files, SourceType.Media);
            Assert.Equal(new[] { "a", "c", "e" }, result.DeletedFiles.Select(i => i.Id));
            Assert.Equal(new[] { "b", "d", "f" }, result.NewFiles.Select(i => i.Id));
        }

        [Fact]
        public async Task DeleteFromAStoryMergeALooseItemAndDeleteAStory()
        {
            string folder = Pictures("e-a1.jpg", 0, 60.17, 24.94, "e-a2.jpg", 1, 60.17, 24.94, "e-a3.jpg", 2, 60.17, 24.94,
                "e-b1.jpg", 48, 61.50, 23.76, "e-b2.jpg", 49, 61.50, 23.76, "e-b3.jpg", 50, 61.50, 23.76, "e-lone.jpg", -200, NaN, NaN);
            var app = await StartApp(folder);
            // Newest first, so Last is the e-a group at hours 0 to 2 and First is the e-b group.
            var older = app.Stories.Last();
            var newer = app.Stories.First();

            // Deleting an item removes its file as well as its row, and its story shrinks from
            // three items to two.
            await app.Manipulator.Delete(new ITimelineItem[] { await app.Storage.GetItem(IdOf(app, "e-a3.jpg")) });
            await app.Loaded();
            Assert.False(File.Exists(Path.Combine(folder, "e-a3.jpg")));
            Assert.Equal(2, app.Stories.Single(s => s.StoryId == older.StoryId).ChildrenCount);

            var lone = await app.Storage.GetItem(IdOf(app, "e-lone.jpg"));
            // Two plus three plus the lone item gives six children. The merged story starts at the
            // lone item's time, 200 hours before Day, in UTC.
            await app.Manipulator.Merge(older, new ITimelineItem[] { newer, lone });
            await app.Loaded();
            var merged = Assert.Single(app.Stories);
            Assert.Equal(6, merged.ChildrenCount);
            Assert.Equal(Day.AddHours(-200).ToUniversalTime(), merged.Timestamp);
            Assert.Empty(app.Orphans);

            // Deleting the story deletes every remaining file, so the folder ends up empty.
            await app.Manipulator.Delete(app.Stories.Single());
            await app.Loaded();
            Assert.Empty(app.Stories);
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public async Task PhotoFavouritesPlacesAndStoryVideoDelete()
        {
            // The second photo is slightly apart from the other two, and all three still count as
            // one place. The lone photo is far away.
            string folder = Pictures("f-a1.jpg", 0, 60.17, 24.94, "f-a2.jpg", 1, 60.171, 24.941, "f-a3.jpg", 2, 60.17, 24.94,
                "f-lone.jpg", -200, 48.86, 2.35);
            // The SVID box is what makes this video a story video. The delete at the end removes
            // it through StoryVideos.
            File.WriteAllBytes(Path.Combine(folder, "f-video.mp4"), TestMedia.Mp4(new DateTime(2014, 7, 1, 0, 0, 0, DateTimeKind.Utc), null,
                TestMedia.Box("SVID", Guid.NewGuid().ToByteArray())));
            // Without that box this clip is an ordinary video and takes its time from the movie
            // header.
            File.WriteAllBytes(Path.Combine(folder, "f-clip.mp4"), TestMedia.Mp4(new DateTime(2014, 7, 2, 0, 0, 0, DateTimeKind.Utc)));
            var app = await StartApp(folder);

            // A video's time comes from its movie header, in UTC like the photos' times.
            var clip = app.Sync.LastResult.NewFiles.Single(i => i.Id == IdOf(app, "f-clip.mp4"));
            Assert.Equal(DateTimeKind.Utc, clip.Timestamp.Kind);

            // Place highlights: places with more than one photo.
            var place = Assert.Single(app.Places.Items);
            // Only the three Helsinki photos form a place, because the lone photo is the only one
            // at its position.
            Assert.Equal(3, place.Count);
            Assert.Equal(60.17, place.Latitude, 2);

            // A photo's favourite flag is also the library's.
            var lone = await app.Storage.GetItem(IdOf(app, "f-lone.jpg"));
            await app.Favorites.Add(lone);
            // Adding and removing a favourite sets and clears IsFavorite on the library's own
            // media file too.
            Assert.True(app.Library.GetMediaFileById(lone.Id).IsFavorite);
            await app.Favorites.Remove(lone);
            Assert.Empty(app.Favorites.Items);
            Assert.False(app.Library.GetMediaFileById(lone.Id).IsFavorite);

            await app.StoryVideos.Delete(app.StoryVideos.Items.ToList());
            Assert.False(File.Exists(Path.Combine(folder, "f-video.mp4")));
        }

        [Fact]
        public async Task GpsFilledInFromExif()
        {
            // Calls LocationRefresh directly, with no app, on two generated camera photos.
            string folder = TestMedia.TempFolder();
            var item = new Item("x") { Timestamp = DateTime.UtcNow };
            var beijing = new Item("y") { Timestamp = DateTime.UtcNow };
            File.WriteAllBytes(Path.Combine(folder, "x.jpg"), TestMedia.CameraJpeg(DateTime.Now, 60.17, 24.94));
            File.WriteAllBytes(Path.Combine(folder, "y.jpg"), TestMedia.CameraJpeg(DateTime.Now, 39.9163, 116.3972));
            var files = new List<IMediaFile> { new File_("x", Path.Combine(folder, "x.jpg")), new File_("y", Path.Combine(folder, "y.jpg")) };
            await LocationRefresh.ReadFromFiles(new List<IOrphanTimelineItem> { item, beijing }, files);
            // The position is read from the EXIF data, and the location id is the quad key of that
            // position.
            Assert.Equal(60.17, item.Latitude.Value, 4);
            Assert.Equal(new QuadKeyLocation(item.Latitude.Value, item.Longitude.Value).QuadKey, item.LocationId);
            // In mainland China the position is shifted as the maps there are.
            Assert.Equal(39.9177, beijing.Latitude.Value, 3);
            Assert.Equal(116.4034, beijing.Longitude.Value, 3);

            // A photo just taken without a position waits for the library to find it.
            var added = new List<IOrphanTimelineItem> { new Item("z") { Timestamp = DateTime.Now } };
            LocationRefresh.CheckItems(added);
            Assert.True(added[0].WaitLocationRefresh);
        }

        /// <summary>
        /// The library properties tests need are a fixed id and path. The rest are constants,
        /// except DateCreated, which returns the current time on each read.
        /// </summary>
        private sealed class File_ : IMediaFile
        {
            public File_(string id, string path)
            {
                Id = id;
                FilePath = path;
            }

            public string Id { get; private set; }
            public string FilePath { get; private set; }
            public DateTimeOffset DateCreated { get { return DateTimeOffset.Now; } }
            public BasicGeoposition Location { get { return new BasicGeoposition(); } }
            public MediaType MediaType { get { return MediaType.Image; } }
            public bool IsFavorite { get; set; }
            public string ThumbnailLargePath { get { return FilePath; } }
            public Windows.Foundation.Size Dimensions { get { return new Windows.Foundation.Size(); } }
            public int Orientation { get { return 1; } }
            public Guid CaptureAppId { get { return Guid.Empty; } }
        }
    }
}
