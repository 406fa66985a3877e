/*
 * Keeps the list of online stories for one sharing service, along with a state value that says
 * whether that list can be shown. Initialize connects the sharing API's story, error and preparing
 * events and the platform network-status event to this object, then checks connectivity once.
 * After that, network changes move the state into and out of Offline and start Refresh. Refresh,
 * Publish and both Delete overloads call the API's InitAsync and stop on a failed login before
 * they change the list. Items is changed under a lock on the collection itself, which the API
 * event callbacks also take, and Publish remembers a hero image file and orientation per story id
 * for later thumbnail lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Lumia.OneGallery.AppData.Media;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Settings;
using Lumia.OneGallery.Persistence;
using Lumia.Sharing.Interface;
using Lumia.Sharing.StoryTeller;

namespace Lumia.OneGallery.AppData
{
    public class SharedStoriesData : NotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Off lasts until Initialize succeeds; Offline is set when there is no internet; Error
        /// follows a failed login or a null story list; Preparing covers a list or delete request
        /// in flight; Ready follows a successful reload.
        /// </summary>
        public enum SharingState
        {
            Off = 0,
            Offline = 1,
            Error = 2,
            Initialized = 3,
            Preparing = 4,
            Ready = 5
        }

        public const string ShareServiceName = "lumiastoryteller.com";
        public string ServiceName
        {
            get { return ShareServiceName; }
        }
        
        /// <summary>
        /// Used as a composite format string with the story caption as argument 0, so "Shared {0}"
        /// with caption "Trip" gives "Shared Trip"; Publish swallows any formatting error.
        /// </summary>
        public string ToastTitle { get; set; }

        
        public event EventHandler<SharingStoryEventArgs> StoryEventHandler;
        public event EventHandler<PreparingEventArgs> PreparingEventHandler;
        public event EventHandler<SharingErrorEventArgs> ErrorEventHandler;

        /// <summary>
        /// Keyed by story id and holding the hero image file name and orientation given to Publish;
        /// entries are only added, never replaced or removed, so a second Publish of the same story
        /// keeps the first file.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, uint>> _cachedThumbnails = new Dictionary<string, Tuple<string, uint>>(); 
        public SharedStoriesData()
        {
            _items = new ObservableCollection<IStoryInformation>();
        }
        
        private LoginInformation _loginInformation;
        public LoginInformation LoginInformation
        {
            get { return _loginInformation; }
            set
            {
                // Compares references, so assigning a new object with identical contents still
                // raises the notification, while assigning the same instance again does not.
                if (!ReferenceEquals(_loginInformation,value))
                {
                    _loginInformation = value;
                    OnPropertyChanged("LoginInformation");
                }
            }
        }

        public SharingState State
        {
            get { return _state; }
            set
            {
                // _previousState is updated only on a real change, which is what lets the network
                // handler tell where to return after Offline.
                if (_state != value)
                {
                    _previousState = _state;
                    _state = value;
                    OnPropertyChanged("State");
                }
            }
        }

        private ObservableCollection<IStoryInformation> _items;
        private SharingAPI _sharingApi;
        private OneGallerySettings _settings;
        private SharingState _state;
        private SharingState _previousState;
        private LoginErrorCode _errorCode;
        private bool _isLoginInProgress;
        
        public LoginErrorCode ErrorCode
        {
            get { return _errorCode; }
            set
            {
                if (_errorCode != value)
                {
                    _errorCode = value;
                    OnPropertyChanged("ErrorCode");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this raises PropertyChanged on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public bool IsLoginInProgress
        {
            get { return _isLoginInProgress; }
            set
            {
                _isLoginInProgress = value;
                OnPropertyChanged("IsLoginInProgress");
            }
        }

        /// <summary>
        /// An empty or null list counts as completed; null entries are ignored.
        /// </summary>
        public bool IsEverythingCompleted
        {
            get
            {
                if(_items != null)
                {
                    lock (_items)
                    {
                        // Make sure that there's no item being published
                        foreach (var item in _items)
                        {
                            if (item != null && item.StoryState != SharingStoryState.Standard)
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
        }


        /// <summary>
        /// Initializes this SharedStoriesData for use.
        /// SetCardsData must be set and the service needs to be already initialized by the calle, eg. PreDownloadDataAction must be run successfully.
        /// </summary>
        /// <param name="sharingApi"></param>
        /// <param name="settings"></param>
        public void Initialize(SharingAPI sharingApi, OneGallerySettings settings, string toastTitle)
        {
            // When OnlineStories is unsupported nothing happens and State stays Off, so Publish
            // and Delete will later throw.
            if (SupportedFeatures.Instance().OnlineStories)
            {
                // Dispose does not reset State, so an instance can be initialized only once.
                if (_state != SharingState.Off)
                {
                    throw new InvalidOperationException("You cannot initialize SharedStoriesData after it has been initialized");
                }

                ToastTitle = toastTitle;
                _sharingApi = sharingApi;
                // These subscriptions are removed again in Dispose.
                _sharingApi.StoryEventHandler += SharingStoryEventHandler;
                _sharingApi.ErrorEventHandler += SharingErrorEventHandler;
                _sharingApi.PreparingEventHandler += SharingPreparingEventHandler;
                _settings = settings;
                State = SharingState.Initialized;
                NetworkInformation.NetworkStatusChanged += OnNetworkInformationNetworkStatusChanged;

                
                // Passing this as sender lets the handler mark the object Offline when there is no
                // connection, but when online it skips both the state change and Refresh, leaving
                // State at Initialized.
                OnNetworkInformationNetworkStatusChanged(this);
            }
        }


        /// <summary>
        /// Called by the platform event with some other sender, and by Initialize with this.
        /// </summary>
        private void OnNetworkInformationNetworkStatusChanged(object sender)
        {
            // Check for the internet connection.
            // Note that InternetConnectionProfile can return null even through there is an internet connection.
            // This check does not cover all the scenarios (NetworkConnectivityLevel.ConstrainedInternetAccess is not caught here)
            ConnectionProfile connections = NetworkInformation.GetInternetConnectionProfile();

            // No profile, or any level short of full InternetAccess, counts as offline; Items is
            // emptied under its lock so stale stories are not shown.
            if (connections == null || connections.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.InternetAccess)
            {
                State = SharingState.Offline;
                lock (_items)
                {
                    _items.Clear();
                }
                return;
            }

            if (sender != this)// when self we don't have to refresh.
            {
                // Coming back from offline: start again from the initialized state.
                if (_previousState == SharingState.Offline)
                {
                    State = SharingState.Initialized;
                }
                //Otherwise, set the sate to what it was before going offline.
                else if (_state == SharingState.Offline)
                {
                    // A network change while still online keeps the state, so a Ready list is
                    // refreshed again rather than put back to the Preparing it came from.
                    State = _previousState;
                }
                // Example: Ready goes offline (previous becomes Ready); when back online State
                // returns to Ready and Refresh runs; a later network change while online sees
                // previous Offline and goes to Initialized before Refresh.
                Refresh();
            }
        }


        /// <summary>
        /// Refresh list of the stories.
        /// </summary>
        /// <returns></returns>
        public async Task Refresh()
        {

            // When OnlineStories is unsupported, Refresh returns without even checking for Off.
            if (SupportedFeatures.Instance().OnlineStories)
            {
                if (_state == SharingState.Off)
                {
                    throw new InvalidOperationException("SharedStoriesData needs to be Initialized before calling Refresh()");
                }

                // Skipped when sharing is disabled in settings, when offline, or while a request
                // is already Preparing, so repeated network events do not start a second listing.
                if (_settings.IsSharingEnabled && _state!=SharingState.Offline && State != SharingState.Preparing)
                {
                    // Reset first so anything bound to ErrorCode sees Success during Preparing
                    // rather than the previous failure.
                    ErrorCode = LoginErrorCode.Success;
                    State = SharingState.Preparing;
                    
                    LoginInformation = await _sharingApi.InitAsync(true, true, true);
                        
                    ErrorCode = LoginInformation.ErrorCode;
                    if (ErrorCode != LoginErrorCode.Success)
                    {
                        State = SharingState.Error;
                        // Only these four codes switch sharing off in settings, so later Refresh
                        // calls skip the service until Publish turns it back on; other codes leave
                        // it on and the next Refresh retries.
                        if (ErrorCode == LoginErrorCode.InvalidLogin
                            || ErrorCode == LoginErrorCode.AccessDenied
                            || ErrorCode == LoginErrorCode.SharingDisabled
                            || ErrorCode == LoginErrorCode.UserSaidNo)
                        {
                            _settings.IsSharingEnabled = false;
                        }
                    }
                    else
                    {
                        IList<IStoryInformation> items = await _sharingApi.ListStoriesOnlineAsync();
                        // A null list means the listing failed; Items keeps its old contents while
                        // State becomes Error.
                        if (items == null)
                        {
                            State = SharingState.Error;
                        }
                        else
                        {
                            // Clearing and refilling inside one lock means the story event handler
                            // and IsEverythingCompleted never see a half-built list; null entries
                            // are dropped.
                            lock (_items)
                            {
                                _items.Clear();
                                foreach (var item in items)
                                {
                                    if (item != null)
                                    {
                                        _items.Add(item);
                                    }
                                }
                            }
                            // Ready is set only after the list has been replaced.
                            State = SharingState.Ready;
                        }
                    }
                }                
            }
        }

        /// <summary>
        /// Returns null when OnlineStories is unsupported, otherwise the InitAsync result; unlike
        /// Refresh it changes neither State nor ErrorCode, and IsLoginInProgress covers only the
        /// await.
        /// </summary>
        public async Task<LoginInformation> Login()
        {            
            LoginInformation information = null;
            if (SupportedFeatures.Instance().OnlineStories)
            {
                IsLoginInProgress = true;
                
                information = await _sharingApi.InitAsync(true, true, true);

                IsLoginInProgress = false;
            }

            return information;
        }

        /// <summary>
        /// Forwards the API's event unchanged, keeping the API as sender.
        /// </summary>
        private void SharingErrorEventHandler(object sender, SharingErrorEventArgs e)
        {
            if (ErrorEventHandler != null)
            {
                ErrorEventHandler(sender, e);
            }
        }

        /// <summary>
        /// Looks up the story by id under the lock: a Deleted event removes it, and any other state
        /// is copied onto it so IsEverythingCompleted reflects it; stories not in Items are not
        /// added.
        /// </summary>
        private void SharingStoryEventHandler(object sender, SharingStoryEventArgs e)
        {
            IStoryInformation story;
            lock (_items)
            {
                story = _items.FirstOrDefault(c => c != null && c.StoryId == e.StoryId);
                if (e.State == SharingStoryState.Deleted)
                {
                    _items.Remove(story);
                }
                else
                {
                    if (story != null)
                    {
                        story.StoryState = e.State;
                    }
                }
            }
  
            // Listeners are called only after Items has been updated for the new state.
            if (StoryEventHandler != null)
            {
                StoryEventHandler(sender, e);
            }
        }

        private void SharingPreparingEventHandler(object sender, PreparingEventArgs e)
        {
            if (PreparingEventHandler != null)
            {
                PreparingEventHandler(sender, e);
            }
        }

        /// <summary>
        /// Replacing the collection also changes the object that every lock in this class
        /// synchronizes on.
        /// </summary>
        public ObservableCollection<IStoryInformation> Items
        {
            get { return _items; }
            set
            {
                if (_items != value)
                {
                    _items = value;
                    OnPropertyChanged("Items");
                }
            }
        }

        #region Actions
        /// <summary>
        /// Removes the API and network subscriptions and drops the API reference, but leaves State,
        /// Items and settings as they are; SuspendPublish does nothing afterwards.
        /// </summary>
        public void Dispose()
        {
            //Clean all
            if (_sharingApi != null)
            {
                _sharingApi.StoryEventHandler -= SharingStoryEventHandler;
                _sharingApi.ErrorEventHandler -= SharingErrorEventHandler;
                _sharingApi.PreparingEventHandler -= SharingPreparingEventHandler;
                _sharingApi = null;
            }
            NetworkInformation.NetworkStatusChanged -= OnNetworkInformationNetworkStatusChanged;
        }

        

        /// <summary>
        /// Cancels preparation of the story by its id; does nothing after Dispose or for a null
        /// story.
        /// </summary>
        public void SuspendPublish(IStory story)
        {
            if (_sharingApi != null && story != null)
            {
                _sharingApi.CancelPrepare(story.StoryId);
            }
        }

        /// <summary>
        /// Throws when Off, then logs in, caches the hero image, sets the toast, syncs the story
        /// and puts it at the top of Items; returns null when login fails or OnlineStories is
        /// unsupported.
        /// </summary>
        public async Task<IStoryInformation> Publish(IStory story, string heroImageFilename, uint orientation)
        {
            if (_state == SharingState.Off)
            {
                throw new InvalidOperationException("SharedStoriesData needs to be Initialized before calling Publish()");
            }
                        
            IStoryInformation storyInformation = null;
            if (await Initialize())
            {
                // The first Publish of a story id with a non-empty file name is the one kept.
                if (!_cachedThumbnails.ContainsKey(story.StoryId) && !string.IsNullOrEmpty(heroImageFilename))
                {
                    _cachedThumbnails.Add(story.StoryId, new Tuple<string, uint>(heroImageFilename, orientation));
                }

                if (!string.IsNullOrEmpty(ToastTitle))
                {
                    try
                    {
                        // The toast gets an empty first argument, the formatted caption text, and
                        // a page address that opens the online stories pivot.
                        string toastText = string.Format(ToastTitle, story.Caption);
                        _sharingApi.SetToastInformation(string.Empty, toastText, "/Pages/MainPage.xaml?PivotName=OnlineStoriesPivotItem");
                    }
                    catch
                    {
                        // Ignore so that it doesnt affect to back client share
                    }
                }

                storyInformation = await _sharingApi.SyncStoryAsync(story);

                if (storyInformation != null)
                {
                    lock (_items)
                    {
                        // Inserted at index 0 so the new story appears first until the next
                        // Refresh or Delete replaces the list.
                        Items.Insert(0, storyInformation);
                    }
                }

                // A successful login turns sharing back on even if the sync returned null, undoing
                // the automatic disable that Refresh applies after certain login errors.
                if (!_settings.IsSharingEnabled)
                {
                    _settings.IsSharingEnabled = true;
                }
            }


            return storyInformation;
        }

        /// <summary>
        /// Returns true only when OnlineStories is supported and login succeeds; a failed login
        /// sets State to Error but, unlike Refresh, neither resets ErrorCode nor touches
        /// IsSharingEnabled.
        /// </summary>
        private async Task<bool> Initialize()
        {              
            if (SupportedFeatures.Instance().OnlineStories)
            {
                // SharingApi.Init() should be called at least once before publish is called,
                //  to ensure that we are logged in.
                LoginInformation = await _sharingApi.InitAsync(true, true, true);

                if (LoginInformation.ErrorCode != LoginErrorCode.Success)
                {
                    State = SharingState.Error;
                    return false;
                }

                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Replaces the current items with the given stories.
        /// </summary>
        /// <param name="items"></param>
        private void RefreshItems(IEnumerable<IStoryInformation> items)
        {
            // Used by both Delete overloads; a null list just empties Items, and unlike Refresh
            // nothing sets State to Error.
            lock (_items)
            {
                _items.Clear();

                if (items != null)
                {
                    foreach (IStoryInformation item in items.Where(item => item != null))
                    {
                        _items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// State is Preparing during the delete and reload, then Ready even if the listing returned
        /// null; the delete result is not checked, so true means only that login succeeded.
        /// </summary>
        public async Task<bool> Delete(string storyId)
        {
            if (_state == SharingState.Off)
            {
                throw new InvalidOperationException("SharedStoriesData needs to be Initialized before calling Delete()");
            }
            
            if (await Initialize())
            {
                State = SharingState.Preparing;
                await _sharingApi.DeleteStoryAsync(storyId); 
                IList<IStoryInformation> items = await _sharingApi.ListStoriesOnlineAsync();
                State = SharingState.Ready;
                RefreshItems(items);
                return true;
            }

            return false;
        }

        public async Task Delete(IEnumerable<string> storyIds)
        {
            if (_state == SharingState.Off)
            {
                throw new InvalidOperationException("SharedStoriesData needs to be Initialized before calling Delete()");
            }

            if (await Initialize())
            {
                State = SharingState.Preparing;
                // Deletions run concurrently; WhenAll waits for all of them, and if any fails the
                // await throws, leaving State at Preparing and Items unchanged.
                await Task.WhenAll(storyIds.Select(DeleteStory).ToArray());
                IList<IStoryInformation> items = await _sharingApi.ListStoriesOnlineAsync();
                State = SharingState.Ready;
                RefreshItems(items);
            }
        }

        /// <summary>
        /// Used as the method group in Select, turning each id into its deletion task.
        /// </summary>
        private Task DeleteStory(string storyId)
        {
            return _sharingApi.DeleteStoryAsync(storyId); 
        }

        /// <summary>
        /// Makes no login, state or Off check; the local item changes only when the service reports
        /// success, so Items follows the server.
        /// </summary>
        public async Task<bool> SetOnlineVisibility(IStoryInformation story, ShareVisibility visibility)
        {
            if (await _sharingApi.SetOnlineVisibilityAsync(story.StoryId, visibility))
            {
                lock (_items)
                {
                    var item = _items.FirstOrDefault(c => c.StoryId == story.StoryId);
                    if (item != null)
                    {
                        item.Visibility = visibility;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null for a story id that was never cached through Publish.
        /// </summary>
        public Tuple<string, uint> GetCachedThumbnailPathAndOrientation(string storyId)
        {
            Tuple<string, uint> filenameAndOrientation;
            _cachedThumbnails.TryGetValue(storyId, out filenameAndOrientation);
            return filenameAndOrientation;
        }
    }
}
