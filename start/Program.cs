/*
 * Runs the app from the command line: it builds an App on the two folders, blocks on its start-up,
 * then prints the timeline or runs one action named by the third argument. Find turns each
 * argument into a story or an item, and each changing action waits for App.Loaded before it
 * reports done. An ArgumentException, raised by Find, by PrintStory or by indexing past the given
 * ids, becomes exit code 1 with its message; a bad call gives the usage text and code 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.AppData;
using Lumia.OneGallery.AppData.Media;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Persistence;

namespace Start
{
    /// <summary>
    /// start PICTURES LOCAL [action ...]: starts the app on the two folders, then runs the actions
    /// the pages would have run, or, with none, prints the timeline.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: start PICTURES_FOLDER LOCAL_FOLDER [delete ID | merge STORY ID... | split STORY ITEM... | " +
            "favorite ID | unfavorite ID | caption ID TEXT | places ZOOM | story STORY]";

        public static int Main(string[] args)
        {
            // With fewer than the two folders nothing is started.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var app = new App(args[0], args[1]);
            // An exception from start-up, such as a database that cannot be opened, is not caught
            // here and ends the process.
            app.StartUp().GetAwaiter().GetResult();
            if (args.Length == 2)
            {
                PrintTimeline(app).GetAwaiter().GetResult();
                return 0;
            }
            try
            {
                // The words after the action are its arguments: "start P L merge 3 a b" gives
                // action "merge" and ids [3, a, b].
                return Run(app, args[2], args.Skip(3).ToList()).GetAwaiter().GetResult();
            }
            catch (ArgumentException e)
            {
                // A missing argument lands here too: indexing ids past its end throws
                // ArgumentOutOfRangeException, which is an ArgumentException.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static async Task<int> Run(App app, string action, IList<string> ids)
        {
            switch (action)
            {
                case "delete":
                    await app.Manipulator.Delete(new[] { await Find(app, ids[0]) });
                    break;
                case "merge":
                    var targets = new List<ITimelineItem>();
                    // Every word after the first is a target merged into the first; all are looked
                    // up before Merge runs, so one unknown id stops the action before anything
                    // changes.
                    foreach (var id in ids.Skip(1))
                    {
                        targets.Add(await Find(app, id));
                    }
                    await app.Manipulator.Merge(await Find(app, ids[0]), targets);
                    break;
                case "split":
                    // The first argument must be a story number; only the story's items whose ids
                    // are listed are split off, so "split 5 a x" splits just "a" when "x" is not
                    // in story 5.
                    var story = new StoryData(app.Storage, app.Library, app.StoryVideos);
                    await story.Refresh(int.Parse(ids[0], CultureInfo.InvariantCulture));
                    await story.Split(story.Items.Where(i => ids.Skip(1).Contains(i.Id)).ToList());
                    break;
                case "favorite":
                    await app.Favorites.Add(await Find(app, ids[0]));
                    break;
                case "unfavorite":
                    await app.Favorites.Remove(await Find(app, ids[0]));
                    break;
                case "caption":
                    // A story's caption is set and saved through the manipulator; any other item
                    // is captioned through a content list opened on it.
                    var captioned = await Find(app, ids[0]) as IStoryTimelineItem;
                    if (captioned != null)
                    {
                        captioned.Caption = string.Join(" ", ids.Skip(1));
                        await app.Manipulator.Update(captioned);
                        break;
                    }
                    // The list reports an id through this callback, and the action waits for that
                    // report before going on; TrySetResult keeps only the first one.
                    var written = new TaskCompletionSource<string>();
                    var list = ContentListHelper.Create(app.Library, app.Storage, id => written.TrySetResult(id), 0, null, ids[0], false);
                    await list.Initialize();
                    var item = await list.GetAtAsync(list.SelectedIndex);
                    item.CaptionText = string.Join(" ", ids.Skip(1));
                    await written.Task;
                    break;
                case "places":
                    // Places are clustered from every media item at the zoom level given; nothing
                    // changes, so it returns without waiting for a reload.
                    var model = new Lumia.OneGallery.AppLogic.PlacesClustering.PlacesModel();
                    model.Refresh((await app.Storage.GetItems(SourceType.Media, null, false, true)).Cast<ITimelineItem>().ToList());
                    foreach (var place in model.GetPlaces(int.Parse(ids[0], CultureInfo.InvariantCulture)))
                    {
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "place {0}: {1} items at {2:0.####} {3:0.####}, latest {4:yyyy-MM-dd}",
                            place.PlaceInfo.LocationId, place.PlaceInfo.Count, place.PlaceInfo.Latitude, place.PlaceInfo.Longitude, place.PlaceInfo.MaxDate.ToLocalTime()));
                    }
                    return 0;
                case "story":
                    await PrintStory(app, int.Parse(ids[0], CultureInfo.InvariantCulture));
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            // Every action that broke out of the switch changed content, so this waits for the
            // reload that the change may have started (already complete when none did).
            await app.Loaded();
            Console.WriteLine(action + ": done");
            return 0;
        }

        /// <summary>
        /// A story by its number, or an item by its id.
        /// </summary>
        private static async Task<ITimelineItem> Find(App app, string id)
        {
            // NumberStyles.None allows digits only: "12" is story 12, while "-12", " 12" or a
            // number too big for int is looked up as an item id.
            int storyId;
            ITimelineItem found = int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out storyId)
                ? (ITimelineItem)await app.Storage.GetStory(storyId)
                : await app.Storage.GetItem(id);
            if (found == null)
            {
                throw new ArgumentException("No story or item " + id);
            }
            return found;
        }

        private static string Time(DateTime time)
        {
            // Stored times are treated as UTC whatever their Kind and shown in local time as
            // "yyyy-MM-dd HH:mm".
            return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        private static async Task PrintTimeline(App app)
        {
            // Place names are resolved first so that story lines can show them.
            await app.ResolvePlaces();
            Console.WriteLine("Timeline");
            var stories = app.Stories.Select(s => new { Time = s.Timestamp, Text = StoryLine(s) });
            var items = app.Orphans.Select(i => new { Time = i.Timestamp, Text = ItemLine(app, i) });
            // Stories and loose items are each sorted already, but after joining they are sorted
            // again by time, newest first, so they interleave.
            foreach (var line in stories.Concat(items).OrderByDescending(l => l.Time))
            {
                Console.WriteLine(line.Text);
            }
            Console.WriteLine("Favourites");
            foreach (var favorite in app.Favorites.Items)
            {
                var story = favorite as IStoryTimelineItem;
                // A favourite story is replaced by the timeline's story with the same StoryId when
                // there is one, otherwise it is printed as it is.
                story = story == null ? null : app.Stories.FirstOrDefault(s => s.StoryId == story.StoryId) ?? story;
                Console.WriteLine(story != null ? "  story " + story.StoryId + " " + story.Caption : "  item " + favorite.Id);
            }
            Console.WriteLine("Places");
            foreach (var place in app.Places.Items)
            {
                // Coordinates keep at most four decimals: 47.123456 prints as 47.1235.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0}: {1} items at {2:0.####} {3:0.####}, latest {4}",
                    place.LocationId, place.Count, place.Latitude, place.Longitude, Time(place.MaxDate)));
            }
        }

        private static string StoryLine(IStoryTimelineItem story)
        {
            // An empty place prints as "-", and the favourite mark is added only for favourites.
            return string.Format(CultureInfo.InvariantCulture, "story {0}: {1} to {2} \"{3}\" place: {4}, {5} items{6}",
                story.StoryId, Time(story.Timestamp), Time(story.EndTimestamp), story.Caption,
                string.IsNullOrEmpty(story.Place) ? "-" : story.Place, story.ChildrenCount, story.IsFavorite ? ", favourite" : "");
        }

        private static string ItemLine(App app, IOrphanTimelineItem item)
        {
            // An item whose file the library does not know prints with an empty file name.
            var file = app.Library.GetMediaFileById(item.Id);
            return string.Format(CultureInfo.InvariantCulture, "item {0}: {1} {2}{3}{4}", item.Id, Time(item.Timestamp),
                file == null ? "" : System.IO.Path.GetFileName(file.FilePath),
                string.IsNullOrEmpty(item.Caption) ? "" : " \"" + item.Caption + "\"", item.IsFavorite ? ", favourite" : "");
        }

        private static async Task PrintStory(App app, int storyId)
        {
            await app.ResolvePlaces();
            // Only stories in the loaded timeline are found; a number unknown there is reported
            // like an unknown id.
            var story = app.Stories.FirstOrDefault(s => s.StoryId == storyId);
            if (story == null)
            {
                throw new ArgumentException("No story or item " + storyId);
            }
            Console.WriteLine(StoryLine(story));
            var page = new StoryData(app.Storage, app.Library, app.StoryVideos);
            await page.Refresh(storyId);
            foreach (var item in page.Items)
            {
                Console.WriteLine("  " + ItemLine(app, item));
            }
            foreach (var video in page.StoryVideos)
            {
                Console.WriteLine("  story video: " + System.IO.Path.GetFileName(app.Library.GetMediaFileById(video.Id).FilePath) + " \"" + video.Caption + "\"");
            }
            // This list is opened on the whole story, with no callback and no selected item.
            var list = ContentListHelper.Create(app.Library, app.Storage, null, storyId, null, null, true);
            await list.Initialize();
            // The count is asked again on each pass of the loop.
            for (int i = 0; i < await list.CountAsync(); i++)
            {
                var content = (MediaContentItem)await list.GetAtAsync(i);
                // Each kind the content reports is listed, so one entry can show several, such as
                // "video, related video".
                var kinds = new List<string>();
                if (content.IsVideo) kinds.Add("video");
                if (content.IsCinemagraph) kinds.Add("cinemagraph");
                if (content.IsRichContent) kinds.Add("rich content");
                if (content.GetRelatedVideoItem() != null) kinds.Add("related video");
                if (content.GetMediaContentPlayableSource() != null) kinds.Add("relive");
                // The MIME type is left blank when the content has no source.
                Console.WriteLine(string.Format("  content {0}: {1} [{2}] {3}", i, System.IO.Path.GetFileName(content.Path),
                    string.Join(", ", kinds), content.GetSource() == null ? "" : content.GetSource().MimeType));
            }
        }
    }
}
