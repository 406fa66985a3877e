using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading.Tasks;
using Lumia.Location;
using Lumia.Location.Here;
using Lumia.Location.Phone;
using Lumia.Location.Phone.Here;
using Lumia.MediaPortal.Base;
using Lumia.OneGallery.AppData;
using Lumia.OneGallery.AppData.Synchronization;
using Lumia.OneGallery.AppLogic.TimelineClustering;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Settings;
using Lumia.OneGallery.Persistence;
using Lumia.OneGallery.Persistence.Upgrade;
using Lumia.Sharing.BackendAuthentication;
using Lumia.Sharing.StoryTeller;

namespace Start
{
    /// <summary>
    /// The app: creates the parts, wires them and runs the start-up flow. It is also the timeline
    /// that the parts tell to reload when its content changes.
    /// </summary>
    public sealed class App : ITimelineData
    {
        public const string DatabaseFile = "appdatabase.db";

        /// <summary>
        /// Points the stand-ins at the pictures folder and the local folder; both must be given
        /// before anything reads them.
        /// </summary>
        public App(string picturesFolder, string localFolder)
        {
            Environment.SetEnvironmentVariable("PICTURES_FOLDER", picturesFolder);
            Environment.SetEnvironmentVariable("LOCAL_FOLDER", localFolder);
            // The isolated store, which the settings use directly, is the local folder: fixed here
            // before anything opens it.
            LocalFolder = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
        }

        /// <summary>The app's local folder: the isolated store under the given folder.</summary>
        public string LocalFolder { get; private set; }

        public MediaLibrary Library { get; private set; }

        public TimelineDatabase Database { get; private set; }

        public PersistentStorage Storage { get; private set; }

        public AddressBook AddressBook { get; private set; }

        public SyncHandler Sync { get; private set; }

        public TimelineClusteringPersistenceHandler Clustering { get; private set; }

        public StoryVideosData StoryVideos { get; private set; }

        public FavoriteData Favorites { get; private set; }

        public HighlightPlacesData Places { get; private set; }

        public TimelineManipulator Manipulator { get; private set; }

        public OneGallerySettings Settings { get; private set; }

        public SharingAPI Sharing { get; private set; }

        /// <summary>The online stories; they ended on 2015-10-30, so they stay off.</summary>
        public SharedStoriesData SharedStories { get; private set; }

        /// <summary>The stories of the timeline, newest first.</summary>
        public IList<IStoryTimelineItem> Stories { get; private set; }

        /// <summary>The items that are in no story, newest first.</summary>
        public IList<IOrphanTimelineItem> Orphans { get; private set; }

        private Task _loading = Task.CompletedTask;

        public Action ContentChanged
        {
            get { return () => { _loading = LoadTimeline(); }; }
        }

        /// <summary>
        /// Creates the parts and runs the start-up flow: sync with the pictures folder, cluster,
        /// story videos, locations, then favourites, places and the online stories.
        /// </summary>
        public async Task StartUp()
        {
            Settings = new OneGallerySettings();
            Library = new MediaLibrary();
            await Upgrade();
            Database = new TimelineDatabase(DatabaseFile);
            if (Database.Init() == InitResult.Fail)
            {
                throw new InvalidOperationException("The database could not be opened.");
            }
            Storage = new PersistentStorage(Database);

            var culture = CultureInfo.CurrentCulture;
            AddressBook = new AddressBook(culture, ReverseGeocoder.Query(new Endpoint(), new Configuration(culture)));
            AutoCaptionConfiguration.AddressBook = AddressBook;

            var settings = new ClusteringSettings();
            var location = new Lumia.OneGallery.AppLogic.TimelineClustering.Location(settings);
            var library = new StoryLibrary(location);
            var author = new StoryAuthor(location, settings, () => new Story(), id => new Item(id),
                new TimeSpanMatcher(location), new LocationDifferenceMatcher(location, settings));
            Clustering = new TimelineClusteringPersistenceHandler(Storage, new TimelineClustering(author, library, settings), library);
            Sync = new SyncHandler(() => new Item(), (deleted, added) => new SyncResult(deleted, added));

            var files = Library.GetMediaFiles();
            var stored = await Database.ReadItemId(SourceType.Media);
            var result = Sync.Synchronize(stored.Cast<IItemId>().ToList(), files, SourceType.Media);
            await Clustering.ReclusterTimeline(result, stored.Count == 0, Storage.DataVersion);

            StoryVideos = new StoryVideosData { MediaPortal = Library, Settings = Settings };
            StoryVideos.Refresh(result.StoryVideos);
            await LocationRefresh.UpdateItems(Storage, Library);

            Favorites = new FavoriteData();
            Favorites.Initialize(new Favorites(DatabaseFile), Library, Settings);
            await Favorites.Refresh(files.ToDictionary(f => f.Id));

            Sharing = new SharingAPI(new SharingAuthClient());
            SharedStories = new SharedStoriesData();
            SharedStories.Initialize(Sharing, Settings, "{0}");

            Manipulator = new TimelineManipulator(Library, Storage, this);
            await LoadTimeline();
        }

        /// <summary>
        /// Carries the settings of an older version over, and its database when one is there: its
        /// files are matched to the library's by their paths, and its favourite photos become the
        /// library's. The old database goes once the upgrade succeeded.
        /// </summary>
        private async Task Upgrade()
        {
            var settings = new IsoStorage();
            await settings.Initialise();
            var upgrade = new UpgradeTool();
            if (upgrade.OldDatabase80Exist())
            {
                var files = Library.GetMediaFiles();
                if (upgrade.Upgrade(files.ToDictionary(f => f.FilePath.ToLower(), f => f.Id)))
                {
                    foreach (var file in files)
                    {
                        var data = UpgradeCommand.FileData(file.FilePath);
                        if (data != null && data.Favorite)
                        {
                            file.IsFavorite = true;
                        }
                    }
                    UpgradeCommand.Clean();
                    await upgrade.DeleteDatabase();
                }
            }
            settings.TimesAppUsed = settings.TimesAppUsed + 1;
        }

        /// <summary>
        /// Reads the stories and the items outside them, and the place highlights of the items.
        /// </summary>
        public async Task LoadTimeline()
        {
            Stories = (await Storage.GetStories(SourceType.Media, null, false)).OrderByDescending(s => s.Timestamp).ToList();
            var items = await Storage.GetItems(SourceType.Media, null, false, true);
            Orphans = items.Where(i => i.ParentId == 0).OrderByDescending(i => i.Timestamp).ToList();
            Places = new HighlightPlacesData();
            Places.Refresh(items.Cast<ITimelineItem>().ToList());
        }

        /// <summary>
        /// Waits for a reload that a change started.
        /// </summary>
        public Task Loaded()
        {
            return _loading;
        }

        /// <summary>
        /// Waits until the stories with a location know their place name, for a few seconds at most.
        /// </summary>
        public async Task ResolvePlaces()
        {
            foreach (var story in Stories.Where(s => !string.IsNullOrEmpty(s.PrimaryLocationId)))
            {
                try
                {
                    await AddressBook.GetAddress(new QuadKeyLocation(story.PrimaryLocationId));
                }
                catch (Exception)
                {
                    // Without the geocoder the story keeps its date caption.
                    continue;
                }
                // Reading the place starts the story's own lookup, which the address book now answers.
                for (int i = 0; i < 40 && story.Place == null; i++)
                {
                    await Task.Delay(50);
                }
            }
        }
    }
}
