/*
 * Hosts a full-screen photo and video album on a Windows Phone page. A native AlbumComp.AlbumAPI
 * view system draws the content onto a DrawingSurfaceBackgroundGrid, and this control feeds it raw
 * touch input and drives the XAML overlays around it: caption, video controls, play button and an
 * optional debug panel. A caller constructs the control, assigns Grid, then calls SetContent,
 * which hooks the view-system events through InitDrawingSurface and starts the renderer;
 * DeInitDrawingSurface removes that hookup. Touch frames are rotated into portrait coordinates,
 * filtered against the registered overlay elements and passed on; a single tap toggles the
 * overlays, which hide again five seconds after a one-finger release. Index, flick and zoom events
 * from the view system are posted to the dispatcher and keep the caption, the play button and the
 * control's own public events in step with the current item.
 */
namespace AlbumUserControl
{
    using Microsoft.Phone.Controls;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using Windows.Storage.Streams;
    using AlbumUserControlInterface;
    using ManagedUtils;
    using System.Windows.Media.Imaging;
    using Microsoft.Phone.Info;
    using AlbumComp;

    public partial class AlbumUserControl : UserControl
    {
        /// <summary>
        /// Lower-case suffix that isCinemagraph matches; items whose URI ends with it never get the
        /// video controls, even when they are playable.
        /// </summary>
        private static readonly String CINEMAGRAPH_VIDEO = "_cinemagraph.mp4.thm";
        /// <summary>
        /// Used as the Interval of m_blockHideUITimer, which is started each time the caption text
        /// changes.
        /// </summary>
        private const long m_blockHideUITime = 10000000; //blocks for a second. time is measured in ticks
        /// <summary>
        /// Events raised to the host; each one is checked for null before it is raised, so none of
        /// them needs a subscriber.
        /// </summary>
        public event EventHandler<IndexChangedEventArgs> OnIndexChanged;
        public event EventHandler<GoingToSemanticViewEventArgs> OnGoingToSemanticView;
        public event EventHandler<CaptionChangedEventArgs> OnCaptionChanged;
        public event EventHandler<ContentRemovedEventArgs> OnContentRemoved;
        public event EventHandler<int> OnPlayButtonPressed;
        public event EventHandler<int> OnHideUI;
        public event EventHandler<int> OnShowUI;
        public event EventHandler<SaveStateEventArgs> OnSaveState;
        /// <summary>
        /// Orientation last handed to the view system; StoreOrientation calls SetOrientation on the
        /// view system only when a new value differs from this one.
        /// </summary>
        private Microsoft.Phone.Controls.PageOrientation m_currentOrientation = Microsoft.Phone.Controls.PageOrientation.PortraitUp;
        private const int VIDEO_BACKGROUND = 51;
        /// <summary>
        /// Alpha values of the black caption gradient built by CorrectCaptionColor; the start value
        /// is also every channel of DefaultCaptionColor.
        /// </summary>
        private const int PHOTO_GRADIENT_START = 102;
        private const int PHOTO_GRADIENT_END = 0;
        /// <summary>
        /// Milliseconds that TimedUIFadeOut waits after a one-finger release before hiding the
        /// overlays.
        /// </summary>
        private const int UI_FADEOUT_TIMEOUT = 5000;
        private const string DEFAULT_PROCESSING_MESSAGE = "Processing...";
        private const string DEFAULT_CANT_DIASPLAY_MESSAGE = "We can't display this content";
        /// <summary>
        /// Set by InitDrawingSurface and cleared by DeInitDrawingSurface; it stops the event
        /// subscriptions from being added twice and tells the Unobscured handler whether a reload
        /// is possible.
        /// </summary>
        private bool m_drawingSurfaceInitialized;
        /// <summary>
        /// Screen size in the current orientation, computed by StoreOrientation; the host content's
        /// portrait size is swapped for any orientation other than PortraitUp.
        /// </summary>
        private double m_Width;
        private double m_Height;
        /// <summary>
        /// Last size reported for the layout grid; StoreOrientation passes it to the video UI as
        /// its layout rectangle, and it is zero until the first SizeChanged.
        /// </summary>
        private double m_layoutGridWidth;
        private double m_layoutGridHeight;
        /// <summary>
        /// Together with m_interactionEnabledPending, this decides whether presses and moves are
        /// forwarded to the view system; SetInteractionEnabled shows how enabling waits for the
        /// next press.
        /// </summary>
        private bool m_interactionEnabled = true;
        /// <summary>
        /// Set by SetContent and null until then, in which case ListCountAsync reports zero.
        /// </summary>
        private IMediaContentList m_contentList;
        private bool m_interactionEnabledPending;
        /// <summary>
        /// Overlays that take touches for themselves: a press or move landing on a visible one is
        /// not forwarded to the view system.
        /// </summary>
        private List<UIElement> m_externalElementHitList = new List<UIElement>();
        private TapRecognizer m_tapRecognizer = new TapRecognizer();
        /// <summary>
        /// Index last reported by OnIndexSelected, or -1 from SetContent until the view system
        /// selects one; the play button and OnPlayButtonPressed use it.
        /// </summary>
        private int m_selectedIndex = -1;
        private bool m_rightToLeftOrder = false;
        /// <summary>
        /// Cancels the pending auto-hide that the last one-finger release started; a new source
        /// replaces it for each new countdown.
        /// </summary>
        private CancellationTokenSource m_cancelVideoFade = null;
        private CaptionUserControl m_captionView;
        private VideoUIUserControl m_videoUI;
        private DebugUserControl m_debugUI;
        private bool m_enableAutoFlick;
        private bool m_startInFlickMode;
        private AutoFlick m_autoFlick;
        /// <summary>
        /// True from a flick start until the next index selection; a showUI call made meanwhile is
        /// remembered in m_showUIPending and repeated after the selection.
        /// </summary>
        private bool m_isInFlick = false;
        /// <summary>
        /// Whether the overlays count as shown; a single tap toggles it through showUI and hideUI.
        /// </summary>
        private bool m_showUI = false;
        private bool m_showUIPending = false;
        /// <summary>
        /// Runs once after a caption text change to clear m_blockHideUI, and hideUI returns early
        /// while that flag is set.
        /// </summary>
        DispatcherTimer m_blockHideUITimer = new DispatcherTimer();
        /// <summary>
        /// True on OS major version 10 or above; DeInitDrawingSurface then skips waiting for the
        /// video player to shut down.
        /// </summary>
        private bool m_isWin10OrLater;
        private bool m_blockHideUI = false;
        /// <summary>
        /// Copy of the state dictionary captured in OnBeforeTearDown; it is passed back to
        /// SetContent when the frame becomes unobscured.
        /// </summary>
        private object m_lastState;

        /// <summary>
        /// Process-wide hook that makes the native renderer clear and flush its Direct3D resources
        /// when the app is deactivated or closing; the first control creates the single instance
        /// and stores it in m_appEventHandler.
        /// </summary>
        class AppEventHandler
        {
            public AppEventHandler()
            {
                Microsoft.Phone.Shell.PhoneApplicationService.Current.Deactivated += Application_Deactivated;
                Microsoft.Phone.Shell.PhoneApplicationService.Current.Closing += Application_Closing;
            }

            /// <summary>
            /// Unsubscribes only when the instance is finalized; the static field that holds it is
            /// never reset in this class, so the subscriptions stay for as long as that field keeps
            /// the instance.
            /// </summary>
            ~AppEventHandler()
            {
                Microsoft.Phone.Shell.PhoneApplicationService.Current.Deactivated -= Application_Deactivated;
                Microsoft.Phone.Shell.PhoneApplicationService.Current.Closing -= Application_Closing;
            }

            void Application_Deactivated(object sender, Microsoft.Phone.Shell.DeactivatedEventArgs e)
            {
                AlbumComp.AlbumAPI.ClearAndFlushD3D();
            }

            void Application_Closing(object sender, Microsoft.Phone.Shell.ClosingEventArgs e)
            {
                AlbumComp.AlbumAPI.ClearAndFlushD3D();
            }
        };

        private static AppEventHandler m_appEventHandler;

        /// <summary>
        /// Builds the view system and the overlays in a fixed order: the video UI must exist before
        /// StoreOrientation configures it, and StoreOrientation must run before the pointer limits
        /// are read from m_Width and m_Height.
        /// </summary>
        public AlbumUserControl(bool useSemanticZoom, bool optimizeForLowMem, bool useCaption, FlowDirection flowDirection, string errorMessage = DEFAULT_CANT_DIASPLAY_MESSAGE, string processingMessage = DEFAULT_PROCESSING_MESSAGE, bool enableDebugUI = false, bool enableAutoFlick = false, bool startInFlickMode = false)
        {
            this.InitializeComponent();

            this.FlowDirection = flowDirection;

            // Example: OS 8.0 gives isWp81OrLater false, while 8.1 and 10.0 give true; only 10.0
            // and later set m_isWin10OrLater. The third AlbumAPI argument is the negation, so it
            // is true only below 8.1.
            Version osVersion = Environment.OSVersion.Version;
            bool isWp81OrLater = ((osVersion.Major >= 9) || ((osVersion.Major == 8) && (osVersion.Minor >= 1)));
            m_isWin10OrLater = osVersion.Major >= 10;

            this.InternalViewSystem = new AlbumComp.AlbumAPI(useSemanticZoom, optimizeForLowMem, !isWp81OrLater, true);

            int outWidth;
            int outHeight;
            // The message texts are rendered into raw pixel buffers so the native renderer can
            // draw them itself; the error text is larger and unpadded, the processing text smaller
            // and padded.
            IBuffer bmImgData = CreateTextImage(errorMessage, 35.0, false, out outWidth, out outHeight); // MAGIC_NUMBER
            this.InternalViewSystem.SetErrorMessageImageData(bmImgData, outWidth, outHeight);

            bmImgData = CreateTextImage(processingMessage, 17.0, true, out outWidth, out outHeight); // MAGIC_NUMBER
            this.InternalViewSystem.SetProcessingMessageImageData(bmImgData, outWidth, outHeight);

            // Without useCaption no caption view exists, and most caption-related paths below
            // check m_captionView for null.
            if (useCaption)
            {
                this.m_captionView = new CaptionUserControl();
                this.m_captionView.Visibility = Visibility.Collapsed;
                this.m_captionView.setFlowDirection(flowDirection);

                RootLayout.Children.Add(this.m_captionView);
                // Registered so that touches on the caption go to it rather than to the view
                // system.
                RegisterOverlaidUIElement(this.m_captionView);
            }

            this.m_videoUI = new VideoUIUserControl(this.InternalViewSystem);
            // The orientation passed here equals m_currentOrientation, so this call only fills
            // m_Width and m_Height and places the overlays; SetContent sets the view system's
            // orientation later.
            StoreOrientation(this.m_currentOrientation);

            this.m_videoUI.Visibility = Visibility.Collapsed;
            this.m_videoUI.VerticalAlignment = VerticalAlignment.Bottom;
            this.m_videoUI.HorizontalAlignment = HorizontalAlignment.Center;

            RootLayout.Children.Add(this.m_videoUI);

            if (enableDebugUI)
            {
                this.m_debugUI = new DebugUserControl(this.InternalViewSystem);
                RootLayout.Children.Add(this.m_debugUI);
            }

            this.m_enableAutoFlick = enableAutoFlick;
            this.m_startInFlickMode = startInFlickMode;

            this.InternalViewSystem.IsRightToLeft = flowDirection == FlowDirection.RightToLeft;

            // These limits come from the portrait content size that StoreOrientation measured
            // above, and this is the only place that sets them.
            this.InternalViewSystem.MaxPointerXPosition = (float)this.m_Width;
            this.InternalViewSystem.MaxPointerYPosition = (float)this.m_Height;

            RegisterOverlaidUIElement(this.m_videoUI);
            RegisterOverlaidUIElement(OverlayPlayButton);

            // Only the first control created in the process builds the handler; later instances
            // share it.
            if (m_appEventHandler == null)
            {
                m_appEventHandler = new AppEventHandler();
            }

            initSemanticZoom();

            // The Tick handler stops the timer, so each Start produces a single tick.
            m_blockHideUITimer.Interval = new TimeSpan(m_blockHideUITime);
            m_blockHideUITimer.Tick += m_blockHideUITimer_Tick;
        }

        /// <summary>
        /// When the frame is unobscured again and the renderer is not running, this reloads the
        /// same list, index and order with the state saved by OnBeforeTearDown, so the view resumes
        /// where it was. Nothing happens before the surface is initialized or before any index has
        /// been selected, that is while m_selectedIndex is below 0.
        /// </summary>
        private async void AlbumUserControl_Unobscured(object sender, EventArgs e)
        {
            if ((this.m_drawingSurfaceInitialized) && (this.InternalViewSystem != null) && (this.m_contentList != null) && (this.m_selectedIndex >= 0) && (this.InternalViewSystem.IsRendering == false))
            {
                await this.SetContent(this.m_contentList, this.m_selectedIndex, this.m_rightToLeftOrder, this.m_lastState);
            }
        }

        /// <summary>
        /// Ends the one-second window that CaptionTextUpdated opens, during which hideUI does
        /// nothing.
        /// </summary>
        void m_blockHideUITimer_Tick(object sender, object e)
        {
            m_blockHideUITimer.Stop();
            m_blockHideUI = false;
        }

        /// <summary>
        /// Stops the native renderer if the control is collected while the view system still
        /// exists.
        /// </summary>
        ~AlbumUserControl()
        {
            if (this.InternalViewSystem != null)
            {
                this.InternalViewSystem.StopRenderer();
            }
        }

        /// <summary>
        /// Renders white text into a WriteableBitmap and returns its pixels as bytes, with the
        /// bitmap size in the out parameters. Each 32-bit pixel becomes four bytes: a 200 by 40
        /// bitmap, for example, gives 8000 ints and a 32000-byte buffer.
        /// </summary>
        private IBuffer CreateTextImage(string errorMessage, double fontSize, bool usePadding, out int outWidth, out int outHeight)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = errorMessage;
            textBlock.FontSize = fontSize;
            textBlock.Foreground = new SolidColorBrush(Colors.White); // MAGIC_NUMBER
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;

            if (usePadding)
            {
                // Padding of 10 on every side enlarges the rendered bitmap around the text.
                textBlock.Padding = new Thickness(10);
            }

            WriteableBitmap wbDatasource = new WriteableBitmap(textBlock, null);
            wbDatasource.Invalidate();

            int[] inBuffer = wbDatasource.Pixels;

            int bufferSize = inBuffer.Length * 4;
            byte[] outBuffer = new byte[bufferSize];

            // BlockCopy counts in bytes, which is why bufferSize and not the pixel count is
            // passed.
            Buffer.BlockCopy(inBuffer, 0, outBuffer, 0, bufferSize);

            outWidth = wbDatasource.PixelWidth;
            outHeight = wbDatasource.PixelHeight;

            // Clean up any temp objects used (you don't want them living in RAM longer than needed)
            textBlock = null;
            wbDatasource = null;

            return outBuffer.AsBuffer();
        }

        /// <summary>
        /// Default zoom parameters applied once at construction; hosts can change them later
        /// through the public setters below.
        /// </summary>
        private void initSemanticZoom()
        {
            SetSemanticZoomInitialRadius(1.0f);
            SetSemanticZoomSpeedMultiplier(1.7f);
            SetSemanticZoomCenter(0.5f, 0.5f);
            SetSemanticZoomFinalRadius(0.3f);
        }

        /// <summary>
        /// Elements added here are hit-tested for every touch point. The list is only ever appended
        /// to, so an element stays registered for the control's lifetime.
        /// </summary>
        public void RegisterOverlaidUIElement(UIElement element)
        {
            this.m_externalElementHitList.Add(element);
        }

        internal AlbumComp.AlbumAPI InternalViewSystem { get; set; }

        /// <summary>
        /// Must be assigned before SetContent, because InitDrawingSurface does nothing while it is
        /// null.
        /// </summary>
        public DrawingSurfaceBackgroundGrid Grid { get; set; }
        /// <summary>
        /// Reads and writes go straight to the view system; SetContent sets it to the start index
        /// before handing over the list.
        /// </summary>
        public int CurrentIndex
        {
            get
            {
                return this.InternalViewSystem.CurrentIndex;
            }
            set
            {
                this.InternalViewSystem.CurrentIndex = value;
            }
        }


        /// <summary>
        /// Records the new grid size and re-anchors the video controls only while they are visible:
        /// centered vertically at the left or right edge in landscape, bottom center otherwise. It
        /// then reapplies the current orientation so the video UI receives the new layout
        /// rectangle.
        /// </summary>
        private void LayoutGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.m_layoutGridWidth = e.NewSize.Width;
            this.m_layoutGridHeight = e.NewSize.Height;

            if (this.m_videoUI.Visibility == Visibility.Visible)
            {
                switch (this.m_currentOrientation)
                {
                    case Microsoft.Phone.Controls.PageOrientation.LandscapeLeft:
                        this.m_videoUI.VerticalAlignment = VerticalAlignment.Center;
                        this.m_videoUI.HorizontalAlignment = HorizontalAlignment.Left;

                        break;
                    case Microsoft.Phone.Controls.PageOrientation.LandscapeRight:
                        this.m_videoUI.VerticalAlignment = VerticalAlignment.Center;
                        this.m_videoUI.HorizontalAlignment = HorizontalAlignment.Right;

                        break;
                    default:
                        this.m_videoUI.VerticalAlignment = VerticalAlignment.Bottom;
                        this.m_videoUI.HorizontalAlignment = HorizontalAlignment.Center;
                        break;
                }
            }
            // The orientation is unchanged here, so the view system is not told again; only the
            // overlay sizes and the play-button position are refreshed.
            StoreOrientation(this.m_currentOrientation);
        }

        #region Semantic Zoom

        /// <summary>
        /// The semantic zoom setters forward to the view system; initSemanticZoom supplies their
        /// starting values.
        /// </summary>
        public void SetSemanticZoomInitialRadius(float radius)
        {
            this.InternalViewSystem.SetSemanticZoomInitialRadius(radius);
        }

        public void SetSemanticZoomSpeedMultiplier(float speedMultiplier)
        {
            this.InternalViewSystem.SetSemanticZoomSpeedMultiplyer(speedMultiplier);
        }

        public void SetSemanticZoomCenter(float xCenter, float yCenter)
        {
            this.InternalViewSystem.SetSemanticZoomCenter(xCenter, yCenter);
        }

        public void SetSemanticZoomFinalRadius(float radius)
        {
            this.InternalViewSystem.SetSemanticZoomFinalRadius(radius);
        }

        #endregion

        /// <summary>
        /// Disabling takes effect at once. Enabling only sets the pending flag and keeps
        /// interaction off until the next TouchAction.Down in Touch_FrameReported turns it on, so
        /// forwarding resumes with a fresh press and the moves of a gesture already in progress are
        /// not passed on. A call with true while enabled is false and pending is true simply
        /// repeats the pending state.
        /// </summary>
        public void SetInteractionEnabled(bool enabled)
        {
            if (enabled != this.m_interactionEnabled
                || enabled != this.m_interactionEnabledPending)
            {
                if (!enabled)
                {
                    this.m_interactionEnabled = false;
                    this.m_interactionEnabledPending = false;
                }
                else
                {
                    this.m_interactionEnabled = false;
                    this.m_interactionEnabledPending = true;
                }
            }
        }

        /// <summary>
        /// Reads and writes the caption view directly with no null check, so it needs the caption
        /// view that exists only when the control was built with useCaption.
        /// </summary>
        public bool CaptionEditingEnabled
        {
            get
            {
                return m_captionView.CaptionEditingEnabled;
            }

            set
            {
                m_captionView.CaptionEditingEnabled = value;
            }
        }

        /*
         *  escalates the text updated event from the CaptionView
         */
        void CaptionTextUpdated(Object sender, CaptionChangedEventArgs e)
        {
            // Forwards the change to the host, then opens a one-second window during which hideUI
            // returns without hiding anything.
            if (this.OnCaptionChanged != null)
                this.OnCaptionChanged(this, e);
            m_blockHideUI = true;
            m_blockHideUITimer.Start(); //block hiding the UI for a second
        }

        /*
         * returns true if caption is not null and is editing
         */
        bool CaptionIsEditing()
        {
            return m_captionView != null && m_captionView.IsEditing;
        }

        /// <summary>
        /// A confirmed single tap toggles the overlays according to m_showUI.
        /// </summary>
        private async void m_tapRecognizer_OnSingleTapConfirmed(object sender, System.EventArgs e)
        {
            if (this.m_showUI == true)
            {
                this.hideUI();
            }
            else
            {
                await this.showUI();
            }
        }

        /// <summary>
        /// Called after each video media event: if the overlays should be shown but the video
        /// controls are collapsed, it tries to show them, which succeeds only for playable items
        /// that are not cinemagraphs.
        /// </summary>
        private void verifyUiVisibility()
        {
            if (this.m_showUI == true
                && this.m_videoUI.Visibility == Visibility.Collapsed)
            {
                this.showVideoUI();
            }
        }

        /// <summary>
        /// Case-insensitive suffix test: a URI ending in _Cinemagraph.MP4.THM matches, for example.
        /// A null URI gives false, and any exception from the string calls is also reported as
        /// false.
        /// </summary>
        public static bool isCinemagraph(string uriString)
        {
            try
            {
                return uriString == null ? false : uriString.ToLower().EndsWith(CINEMAGRAPH_VIDEO);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// The video controls appear only for playable media that is not a cinemagraph; when they
        /// do, the caption's full-screen background is switched off, and hideVideoUI switches it
        /// back on.
        /// </summary>
        private void showVideoUI()
        {
            if (this.InternalViewSystem.CurrentIsPlayableMedia && !isCinemagraph(this.InternalViewSystem.GetCurrentUri()))
            {
                this.m_videoUI.FadeIn();

                if (this.m_captionView != null)
                {
                    this.m_captionView.FullScreenBackgroundOff();
                }
            }
        }

        private void hideVideoUI()
        {
            this.m_videoUI.FadeOut();

            if (this.m_captionView != null)
            {
                this.m_captionView.FullScreenBackgroundOn();
            }
        }

        /// <summary>
        /// Refreshes and shows the caption, shows the video controls and the play button, and
        /// raises OnShowUI. During a flick it still does all of this but also marks the request as
        /// pending, so InternalViewSystem_OnIndexSelected repeats it once the new item is selected.
        /// m_showUI becomes true only after the awaited steps finish.
        /// </summary>
        private async Task showUI()
        {
            if (this.m_isInFlick)
            {
                this.m_showUIPending = true;
            }

            if (this.m_captionView != null)
            {
                await this.UpdateCaption();
                this.m_captionView.FadeIn();
            }

            this.showVideoUI();
            this.SendShowUI();

            await this.UpdateOverlayPlayButtonVisibility();


            this.m_showUI = true;
        }

        /// <summary>
        /// Returns with nothing changed while m_blockHideUI is set. Otherwise it slides or fades
        /// out the caption, hides the video controls, raises OnHideUI and drops any pending show
        /// request; the play button is left as it is.
        /// </summary>
        private void hideUI(bool slide = false)
        {
            if (m_blockHideUI)
                return;

            if (this.m_captionView != null)
            {
                if(slide) {
                    this.m_captionView.SlideOut();
                }
                else {
                    this.m_captionView.FadeOut();
                }
            }

            this.hideVideoUI();
            this.SendHideUI();

            this.m_showUI = false;
            this.m_showUIPending = false;
        }

        /// <summary>
        /// Any direct manipulation of the image hides the overlays; the call is posted to the
        /// dispatcher so the hide runs on the UI thread.
        /// </summary>
        void InternalViewSystem_OnImageInteractionStarted(object sender)
        {
            base.Dispatcher.BeginInvoke(() =>
            {
                hideUI(false);
            });
        }

        /// <summary>
        /// Copies the view system's state pairs into a new Dictionary, keeps it as m_lastState for
        /// a later reload from the Unobscured handler, and passes the same copy to the host through
        /// OnSaveState. A null state leaves m_lastState as it was.
        /// </summary>
        void InternalViewSystem_OnBeforeTearDown(object sender, object state)
        {
            if (state != null)
            {
                IDictionary<String, String> captionStateIn = state as IDictionary<String, String>;
                Dictionary<String, String> captionStateOut = new Dictionary<String, String>();
                foreach (KeyValuePair<String, String> p in captionStateIn)
                {
                    captionStateOut.Add(p.Key, p.Value);
                }
                m_lastState = captionStateOut;
                if (OnSaveState != null)
                {
                    OnSaveState(this, new SaveStateEventArgs(captionStateOut));
                }
            }
        }

        /// <summary>
        /// Relays the URI of the removed item to the host.
        /// </summary>
        private void InternalViewSystem_OnContentRemoved(object sender, string uri)
        {
            if (OnContentRemoved != null)
            {
                OnContentRemoved(this, new ContentRemovedEventArgs(uri));
            }
        }

        /// <summary>
        /// On the UI thread it marks the flick so that showUI requests wait for the next selection,
        /// hides the overlays and animates the play button out.
        /// </summary>
        void InternalViewSystem_OnFlickStarted(object sender)
        {
            base.Dispatcher.BeginInvoke(async () =>
            {
                this.m_isInFlick = true;
                this.hideUI(false);
                await this.HideOverlayPlayButton();
            });
        }

        /// <summary>
        /// With no subscriber the zoom is cancelled at once. Otherwise, on the UI thread, video is
        /// paused and the BGRA screenshot is copied into a WriteableBitmap of the given size. The
        /// subscriber is checked again before raising the event, because it may have been removed
        /// before the posted work ran, and the zoom is cancelled if it is gone.
        /// </summary>
        private void InternalViewSystem_OnGoingToSemanticView(object sender, IBuffer screenshotBGRAData, int width, int height)
        {
            if (this.OnGoingToSemanticView != null)
                base.Dispatcher.BeginInvoke(() =>
                {
                    // Pause video playback and raise OnGoingToSemanticView event
                    this.InternalViewSystem.PauseVideo();

                    Image screenshot = null;
                    // A missing buffer or a zero width or height leaves screenshot null, and the
                    // event is raised with no image.
                    if ((screenshotBGRAData != null) && (width > 0) && (height > 0))
                    {
                        screenshot = new Image();
                        WriteableBitmap wb = new WriteableBitmap(width, height);
                        // The byte count comes from the buffer length: a 480 by 800 screenshot
                        // carries 480*800*4 = 1536000 bytes, which fill all 384000 pixels.
                        Buffer.BlockCopy(screenshotBGRAData.ToArray(), 0, wb.Pixels, 0, (int)screenshotBGRAData.Length);
                        screenshot.Source = wb;
                    }

                    if (this.OnGoingToSemanticView != null)
                    {
                        this.OnGoingToSemanticView(this, new GoingToSemanticViewEventArgs(screenshot));
                    }
                    else
                    {
                        this.InternalViewSystem.CancelSemanticZoom();
                    }
                });
            else
                this.InternalViewSystem.CancelSemanticZoom();
        }

        /*
         * if this is invoked while we are zooming, keep in mind that semantic zoom might not have completed
         */
        public void CancelSemanticZoom()
        {
            this.InternalViewSystem.CancelSemanticZoom();
        }

        /// <summary>
        /// Media events are posted to the UI thread and used only to re-check whether the video
        /// controls should be visible; the event code is not read.
        /// </summary>
        private void InternalViewSystem_OnMediaEvent(object sender, AlbumComp.MediaEventType eventCode)
        {
            base.Dispatcher.BeginInvoke(() =>
            {
                verifyUiVisibility();
            });
        }

        /// <summary>
        /// Cancels any running auto-hide countdown; with restart, it also starts a new five-second
        /// countdown under a fresh token. The TimedUIFadeOut task is not awaited, so this returns
        /// at once and the hide comes later.
        /// </summary>
        private void cancelVideoFadeTimer(bool restart = false)
        {
            if (m_cancelVideoFade != null)
            {
                if (m_cancelVideoFade.Token.CanBeCanceled == true)
                {
                    m_cancelVideoFade.Cancel();
                }
            }

            if (restart == true)
            {
                m_cancelVideoFade = new CancellationTokenSource();
                this.TimedUIFadeOut(m_cancelVideoFade.Token);
            }
        }

        /// <summary>
        /// Runs on each selection by the view system. Only a change of index refreshes the caption
        /// and fades the video volume up; the index is stored either way, and the flick flag, any
        /// deferred showUI and the play button are then handled on the UI thread. SetContent resets
        /// m_selectedIndex to -1, so the first selection after it always counts as a change.
        /// </summary>
        private async void InternalViewSystem_OnIndexSelected(object sender, int index)
        {
            if (index != this.m_selectedIndex)
            {
                await this.updateCaptionWithIndex(index);
                this.m_videoUI.FadeUpVolume();
            }
            this.m_selectedIndex = index;
            this.Dispatcher.BeginInvoke(async () =>
            {
                this.m_isInFlick = false;
                if (this.m_showUIPending)
                {
                    this.m_showUIPending = false;
                    await this.showUI();
                }
                await this.UpdateOverlayPlayButtonVisibility();
            });
        }


        /// <summary>
        /// The index must lie in 0..count-1: index 5 of a 5-item list, for example, returns without
        /// touching the caption. The caption receives the item's text, capture time, an empty
        /// location and the gradient from CorrectCaptionColor.
        /// </summary>
        private async Task updateCaptionWithIndex(int index)
        {
            if ((index < 0) || !(index < (await this.m_contentList.CountAsync())))
            {
                return;
            }

            IMediaContentItem item = await this.m_contentList.GetAtAsync(index);

            if (item != null)
            {
                Color col1;
                Color col2;
                this.CorrectCaptionColor(this.getDominantColor(item), item, out col1, out col2);
                this.SetCaption(item.CaptionText, item.CaptureTime, "", item.CaptionEditingAllowed, col1, col2);
            }
        }

        /// <summary>
        /// The item's dominant color, made fully opaque.
        /// </summary>
        private Color getDominantColor(IMediaContentItem item)
        {
            RGBColor rgb = item.DominantColor.RGB;
            return Color.FromArgb(255, rgb.R, rgb.G, rgb.B);
        }

        /// <summary>
        /// Both notifications carry the view system's current index, not m_selectedIndex.
        /// </summary>
        private void SendHideUI()
        {
            if (this.OnHideUI != null)
            {
                this.OnHideUI(this, this.CurrentIndex);
            }
        }

        private void SendShowUI()
        {
            if (this.OnShowUI != null)
            {
                this.OnShowUI(this, this.CurrentIndex);
            }
        }

        /// <summary>
        /// Opaque gray with every channel set to PHOTO_GRADIENT_START.
        /// </summary>
        private Color DefaultCaptionColor
        {
            get
            {
                return Color.FromArgb(255, PHOTO_GRADIENT_START, PHOTO_GRADIENT_START, PHOTO_GRADIENT_START);
            }
        }

        /// <summary>
        /// Works out the screen size for the given orientation, passes viewport rectangles to the
        /// caption and video overlays, tells the view system only when the orientation actually
        /// changes, and places the play button. Example with host content 480 by 800: PortraitUp
        /// gives m_Width 480 and m_Height 800, every other orientation gives 800 and 480.
        /// </summary>
        private void StoreOrientation(Microsoft.Phone.Controls.PageOrientation pageOrientation)
        {
            var content = Application.Current.Host.Content;

            if (pageOrientation == PageOrientation.PortraitUp)
            {
                this.m_Width = content.ActualWidth;
                this.m_Height = content.ActualHeight;
            }
            else
            {
                this.m_Width = content.ActualHeight;
                this.m_Height = content.ActualWidth;
            }

            // The caption is laid out against the whole screen, while the video UI below gets the
            // layout grid's last reported size.
            Rect maximumViewportRect = new Rect(0.0, 0.0, m_Width, m_Height);

            if (this.m_captionView != null)
            {
                this.m_captionView.SetOrientation(pageOrientation, maximumViewportRect);
            }

            Rect layoutRootRect = new Rect(0.0, 0.0, m_layoutGridWidth, m_layoutGridHeight);
            this.m_videoUI.SetOrientation(pageOrientation, layoutRootRect);

            if (this.m_currentOrientation != pageOrientation)
            {
                this.m_currentOrientation = pageOrientation;
                AlbumComp.Orientation compOrientation = this.m_currentOrientation.SinglePhotoViewerCompOrientation();
                this.InternalViewSystem.SetOrientation(compOrientation);
            }

            // In landscape the button is anchored to the left or right edge and pushed in by half
            // the host height minus 50; with a host height of 800 that margin is 350.
            if (this.m_currentOrientation == Microsoft.Phone.Controls.PageOrientation.LandscapeLeft)
            {
                this.OverlayPlayButton.HorizontalAlignment = HorizontalAlignment.Left;
                this.OverlayPlayButton.Margin = new Thickness(Application.Current.Host.Content.ActualHeight / 2 - 50, 0, 0, 0);
            }
            else if (this.m_currentOrientation == Microsoft.Phone.Controls.PageOrientation.LandscapeRight)
            {
                this.OverlayPlayButton.HorizontalAlignment = HorizontalAlignment.Right;
                this.OverlayPlayButton.Margin = new Thickness(0, 0, Application.Current.Host.Content.ActualHeight / 2 - 50, 0);
            }
            else
            {
                this.OverlayPlayButton.HorizontalAlignment = HorizontalAlignment.Center;
                this.OverlayPlayButton.Margin = new Thickness(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Refreshes the caption for the view system's current index; a list must already have been
        /// supplied through SetContent.
        /// </summary>
        public async Task UpdateCaption()
        {
            await this.updateCaptionWithIndex(this.InternalViewSystem.CurrentIndex);
        }

        public bool HasCurrentViewFailed()
        {
            return this.InternalViewSystem.HasCurrentViewFailed();
        }

        /// <summary>
        /// The property updates are posted to the dispatcher so they run on the UI thread; a null
        /// text resets the caption instead of setting it. Nothing happens without a caption view.
        /// </summary>
        private void SetCaption(String text, DateTimeOffset captureDate, String location, bool editingEnabled, Color color1, Color color2)
        {
            if (this.m_captionView != null)
            {
                base.Dispatcher.BeginInvoke(() =>
                {
                    if (text != null)
                    {
                        this.m_captionView.CaptionText = text;
                    }
                    else
                    {
                        this.m_captionView.ResetText();
                    }

                    this.m_captionView.CaptureDate = captureDate.DateTime;
                    this.m_captionView.CaptureLocation = location;
                    this.m_captionView.SetBackgroundGradient(color1, color2);
                    this.m_captionView.CaptionEditingEnabled = editingEnabled;
                });
            }
        }

        /// <summary>
        /// Playable means the item's source has a MIME type starting with video/, such as
        /// video/mp4; a missing item, a missing source or an empty type gives false.
        /// </summary>
        private bool isPlayableVideo(IMediaContentItem item)
        {
            if (item != null)
            {
                IMediaContentSource itemVideoSource = item.GetSource();
                if ((itemVideoSource != null) && (!String.IsNullOrEmpty(itemVideoSource.MimeType)))
                {
                    return itemVideoSource.MimeType.StartsWith("video/");
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the play button only for a valid selected index whose item asks for it, fading it
        /// in only if it was not already visible; in every other case it hides the button without
        /// animation. The index is copied before the await so the range check and the lookup use
        /// the same value.
        /// </summary>
        private async Task UpdateOverlayPlayButtonVisibility()
        {
            FadeOutStoryboard.Stop(); // prevent previous overlay play button fading
            int selectedIndex = this.m_selectedIndex;
            int itemCount = await this.ListCountAsync();

            if ((selectedIndex >= 0) && (itemCount > 0) && (selectedIndex < itemCount))
            {
                IMediaContentItem videoItem = await this.m_contentList.GetAtAsync(selectedIndex);

                if ((videoItem != null) && (videoItem.ShowPlayButton))
                {
                    OverlayPlayButton.IsEnabled = true;
                    if (OverlayPlayButton.Visibility != Visibility.Visible)
                    {
                        OverlayPlayButton.Visibility = Visibility.Visible;
                        FadeInStoryboard.Begin();
                    }
                }
                else
                {
                    await this.HideOverlayPlayButton(false);
                }
            }
            else
            {
                await this.HideOverlayPlayButton(false);
            }
        }

        /// <summary>
        /// Disables the button at once so it cannot be clicked while it fades. Animation is used
        /// only when requested and when the selected item shows a play button; the button then
        /// collapses in FadeOutStoryboard_Completed, and otherwise it collapses immediately.
        /// </summary>
        private async Task HideOverlayPlayButton(bool animate = true)
        {
            OverlayPlayButton.IsEnabled = false;
            FadeInStoryboard.Stop(); // prevent previous overlay play button fading

            int itemCount = await this.ListCountAsync();

            if ((animate == true) && (itemCount > 0) && (m_selectedIndex < itemCount) && (m_selectedIndex > -1))
            {
                IMediaContentItem videoItem = await this.m_contentList.GetAtAsync(m_selectedIndex);
                if (videoItem.ShowPlayButton == true)
                {
                    FadeOutStoryboard.Begin();
                }
                else
                {
                    OverlayPlayButton.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                OverlayPlayButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Completes an animated hide by collapsing the button once its fade has finished.
        /// </summary>
        private void FadeOutStoryboard_Completed(object sender, object e)
        {
            if (OverlayPlayButton != null)
            {
                OverlayPlayButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The sender passed on is the button itself, with the selected index as the argument.
        /// </summary>
        private void OverlayPlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (OnPlayButtonPressed != null)
            {
                OnPlayButtonPressed(sender, m_selectedIndex);
            }
        }

        /// <summary>
        /// Both outputs are fixed black colors with alpha PHOTO_GRADIENT_START and
        /// PHOTO_GRADIENT_END; the input color and the item do not change the result.
        /// </summary>
        private void CorrectCaptionColor(Color col, IMediaContentItem item, out Color gradient1, out Color gradient2)
        {
            gradient1 = Color.FromArgb(PHOTO_GRADIENT_START, 0, 0, 0);
            gradient2 = Color.FromArgb(PHOTO_GRADIENT_END, 0, 0, 0);
        }

        /// <summary>
        /// Reports zero before SetContent has supplied a list, so callers can use it before any
        /// content is set.
        /// </summary>
        public async Task<int> ListCountAsync()
        {
            return (this.m_contentList != null) ? await this.m_contentList.CountAsync() : 0;
        }

        /// <summary>
        /// Null when there is no caption view; setting it then has no effect.
        /// </summary>
        public String AddCaptionLabel
        {
            get
            {
                return m_captionView != null ? m_captionView.AddCaptionLabel : null;
            }
            set
            {
                if (m_captionView != null)
                {
                    m_captionView.AddCaptionLabel = value;
                }
            }
        }

        public IRegionOfInterest CurrentViewport
        {
            get
            {
                return this.InternalViewSystem.GetCurrentViewport();
            }
        }

        /// <summary>
        /// Reports false, rather than throwing, when the view system is missing.
        /// </summary>
        public bool IsVideoPlaying
        {
            get
            {
                return (this.InternalViewSystem != null) && (this.InternalViewSystem.VideoIsPlaying);
            }
        }

        /// <summary>
        /// Validates the arguments, stores the list, initializes the drawing surface if needed,
        /// hands the list and the optional saved state to the view system and starts rendering.
        /// startIndex 0 is accepted even for an empty list, but any other value must be below the
        /// count: with 3 items, index 3 throws. savedState is passed on only if it is an
        /// IDictionary&lt;String, String&gt;, and as null otherwise.
        /// </summary>
        public async Task SetContent(IMediaContentList contentList, int startIndex, bool rightToLeft = false, object savedState = null)
        {
            if (contentList == null)
            {
                throw new ArgumentNullException("contentList");
            }

            Int32 itemCount = await contentList.CountAsync();
            if ((startIndex < 0) || ((startIndex > 0) && (startIndex >= itemCount)))
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            // Forgetting the previous selection makes the next OnIndexSelected count as a change,
            // so the caption is refreshed even if the same index is selected again.
            this.m_selectedIndex = -1;

            this.m_contentList = contentList;
            this.CurrentIndex = startIndex;

            this.m_rightToLeftOrder = rightToLeft;
            // Has no effect when Grid is null or the surface is already set up; the event hookup
            // happens here on the first call.
            this.InitDrawingSurface();

            AlbumComp.Orientation compOrientation = this.m_currentOrientation.SinglePhotoViewerCompOrientation();
            this.InternalViewSystem.SetOrientation(compOrientation);
            if (this.m_debugUI != null)
            {
                this.m_debugUI.UpdateIndexUriAndCount(startIndex, "", itemCount);
            }

            this.InternalViewSystem.SetContent(this.m_contentList, startIndex, rightToLeft, savedState as IDictionary<String, String>);

            // Raw DPI values from DeviceExtendedProperties; -1 is passed for a property that is
            // not available.
            float rawDPIX = this.GetDeviceExtenededProperty("RawDpiX");
            float rawDPIY = this.GetDeviceExtenededProperty("RawDpiY");
            this.InternalViewSystem.StartRenderer(rawDPIX, rawDPIY);

            // Auto-flick is created once, from the first enclosing PhoneApplicationPage found by
            // walking the Parent links. The walk stops at any element that is not a
            // FrameworkElement; if no page is found, m_autoFlick stays null and the search runs
            // again on the next SetContent.
            if (this.m_enableAutoFlick == true && this.m_autoFlick == null)
            {
                DependencyObject p = this.Parent;
                while (p != null && !(p is Microsoft.Phone.Controls.PhoneApplicationPage))
                {
                    if (p is FrameworkElement)
                    {
                        p = (p as FrameworkElement).Parent;
                    }
                    else
                    {
                        p = null;
                    }
                }

                if (p != null)
                {
                    this.m_autoFlick = new AutoFlick(this, (p as Microsoft.Phone.Controls.PhoneApplicationPage).ApplicationBar, this.m_startInFlickMode);
                }
            }

            // The debug panel first shows an empty URI and is then updated with the start item's
            // source URI, once the count is known to be positive.
            if ((this.m_debugUI != null) && (itemCount > 0))
            {
                IMediaContentItem imageItem = await this.m_contentList.GetAtAsync(startIndex);
                this.m_debugUI.UpdateIndexUriAndCount(startIndex, imageItem.GetSource().Uri, (await this.m_contentList.CountAsync()));
            }
        }

        /// <summary>
        /// Returns the property as a float, or -1 when it is not present.
        /// </summary>
        private float GetDeviceExtenededProperty(string name)
        {
            object val = null;
            if (DeviceExtendedProperties.TryGetValue(name, out val))
            {
                return System.Convert.ToSingle(val);
            }
            else
            {
                //some error case - shouldn't be happening
                return -1;
            }
        }

        public void DebugFillTextureCache()
        {
            this.InternalViewSystem.DebugFillTextureCache();
        }

        /// <summary>
        /// Checks the index against the current count, then asks the view system to remove the item
        /// and hides the overlays; the host hears about the removal through OnContentRemoved when
        /// the view system raises it.
        /// </summary>
        public async Task RemoveContentItemAt(int index)
        {
            int itemCount = await this.ListCountAsync();

            if ((index < 0) || (index >= itemCount))
            {
                throw new ArgumentOutOfRangeException("index");
            }

            this.InternalViewSystem.RemoveContentItemAt(index);
            this.hideUI(false);
        }

        public void SetOrientation(Microsoft.Phone.Controls.PageOrientation pageOrientation)
        {
            this.StoreOrientation(pageOrientation);
        }

        /// <summary>
        /// Does its work once until DeInitDrawingSurface runs: it sizes the view system, attaches
        /// it to Grid as content provider and manipulation handler, and subscribes every handler
        /// this control uses. DeInitDrawingSurface removes the same set.
        /// </summary>
        public void InitDrawingSurface()
        {
            if ((this.Grid != null) && (this.m_drawingSurfaceInitialized == false))
            {
                this.InternalViewSystem.WindowBounds =
                    new Windows.Foundation.Size((float)Application.Current.Host.Content.ActualWidth, (float)Application.Current.Host.Content.ActualHeight);

                // The native resolution is the host size times ScaleFactor/100, rounded half up
                // through Floor(x + 0.5); 480 by 800 at ScaleFactor 150, for example, gives 720 by
                // 1200.
                this.InternalViewSystem.NativeResolution =
                    new Windows.Foundation.Size(
                        (float)Math.Floor((Application.Current.Host.Content.ActualWidth * Application.Current.Host.Content.ScaleFactor) / 100.0 + 0.5),
                        (float)Math.Floor((Application.Current.Host.Content.ActualHeight * Application.Current.Host.Content.ScaleFactor) / 100.0 + 0.5));

                this.InternalViewSystem.RenderResolution = this.InternalViewSystem.NativeResolution;

                this.Grid.SetBackgroundContentProvider(this.InternalViewSystem.CreateContentProvider());
                this.Grid.SetBackgroundManipulationHandler(this.InternalViewSystem);

                this.FadeOutStoryboard.Completed += FadeOutStoryboard_Completed;


                if (this.m_captionView != null)
                {
                    this.m_captionView.OnCaptionChanged += CaptionTextUpdated;
                }

                this.InternalViewSystem.OnIndexChanged += ViewSystem_OnIndexChanged;
                this.InternalViewSystem.OnIndexSelected += InternalViewSystem_OnIndexSelected;
                this.InternalViewSystem.OnGoingToSemanticView += InternalViewSystem_OnGoingToSemanticView;

                this.m_tapRecognizer.OnSingleTapConfirmed += m_tapRecognizer_OnSingleTapConfirmed;
                this.InternalViewSystem.OnFlickStarted += InternalViewSystem_OnFlickStarted;
                this.InternalViewSystem.OnImageInteractionStarted += InternalViewSystem_OnImageInteractionStarted;

                this.InternalViewSystem.OnSemanticZoomStateChanged += InternalViewSystem_OnSemanticZoomStateChanged;

                //media events (mostly video) may fire even if the m_showUI is false, therefore we need to handle that message
                this.InternalViewSystem.OnVideoMediaEvent += InternalViewSystem_OnMediaEvent;
                this.InternalViewSystem.OnBeforeTearDown += InternalViewSystem_OnBeforeTearDown;
                this.InternalViewSystem.OnContentRemoved += InternalViewSystem_OnContentRemoved;

                this.m_drawingSurfaceInitialized = true;

                // Removing the handler first prevents Touch_FrameReported from being added twice
                // if an earlier subscription is still in place.
                Touch.FrameReported -= Touch_FrameReported;
                Touch.FrameReported += Touch_FrameReported;

                /*
                 * Hook event into phone application frame, so that we know when visibility changed.
                 */
                PhoneApplicationFrame frame = Application.Current.RootVisual as PhoneApplicationFrame;
                if (frame != null)
                {
                    frame.Unobscured += AlbumUserControl_Unobscured;
                }

                if (this.m_debugUI != null)
                {
                    this.m_debugUI.Init();
                }

                if (this.m_videoUI != null)
                {
                    this.m_videoUI.Init();
                }
            }
        }

        /// <summary>
        /// Entering zoom hides the overlays; leaving it restores the play button, unless a flick is
        /// in progress, in which case OnIndexSelected updates the button later.
        /// </summary>
        void InternalViewSystem_OnSemanticZoomStateChanged(object sender, bool active)
        {
            this.Dispatcher.BeginInvoke(async () =>
            {
                if (active == true)
                {
                    this.hideUI();
                }
                else
                {
                    if (this.m_isInFlick == false)
                    {
                        await this.UpdateOverlayPlayButtonVisibility();
                    }
                }
            });
        }

        /// <summary>
        /// Rotates each touch point of a frame into the portrait coordinate space the view system
        /// expects, and forwards presses and moves unless an overlay was hit or interaction is off;
        /// releases are always forwarded. Any exception silently drops the rest of the frame.
        /// </summary>
        private void Touch_FrameReported(object sender, TouchFrameEventArgs e)
        {
            try
            {
                TouchPointCollection points = e.GetTouchPoints(this.Grid);

                // True only for a frame in which the primary point is lifted while it is the only
                // point; that restarts the five-second auto-hide, and every other frame just
                // cancels the countdown.
                bool touchDown = e.GetPrimaryTouchPoint(null).Action == TouchAction.Up && points.Count == 1;
                cancelVideoFadeTimer(touchDown);

                foreach (TouchPoint point in points)
                {
                    TouchAction action = point.Action;
                    double pointerXPosition = point.Position.X;
                    double pointerYPosition = point.Position.Y;
                    int contactTimeStamp = e.Timestamp;
                    int touchDeviceId = point.TouchDevice.Id;
                    //convert to Win8 Style snapped/fullscreen coordinates
                    double winPhonePointerYPosition = pointerXPosition;

                    // The orientation comes from the root frame, or from a root page, and defaults
                    // to PortraitUp.
                    PageOrientation orientation = Microsoft.Phone.Controls.PageOrientation.PortraitUp;

                    PhoneApplicationFrame frame = Application.Current.RootVisual as PhoneApplicationFrame;
                    if (frame != null)
                    {
                        orientation = frame.Orientation;
                    }
                    else
                    {
                        PhoneApplicationPage page = Application.Current.RootVisual as PhoneApplicationPage;
                        if (page != null)
                        {
                            orientation = page.Orientation;
                        }
                    }

                    var content = Application.Current.Host.Content;
                    double width = 0;
                    double height = 0;
                    if (orientation != PageOrientation.PortraitUp)
                    {
                        width = content.ActualHeight;
                        height = content.ActualWidth;
                    }
                    else
                    {
                        width = content.ActualWidth;
                        height = content.ActualHeight;
                    }

                    // Worked example with host 480 by 800 in LandscapeLeft: width is 800 and
                    // height 480, so a touch at (100, 200) becomes x = 480 - 200 = 280 and y =
                    // 100. PortraitDown mirrors both axes, and PortraitUp passes the point through
                    // unchanged.
                    switch (orientation)
                    {
                        case PageOrientation.PortraitDown:
                            pointerXPosition = width - pointerXPosition;
                            pointerYPosition = height - pointerYPosition;
                            break;
                        case PageOrientation.LandscapeLeft:
                            pointerXPosition = height - pointerYPosition;
                            pointerYPosition = winPhonePointerYPosition;
                            break;
                        case PageOrientation.LandscapeRight:
                            pointerXPosition = pointerYPosition;
                            pointerYPosition = width - winPhonePointerYPosition;
                            break;
                    }

                    Point touch_pt = new Point(pointerXPosition, pointerYPosition);
                    // Hit-testing uses the rotated point.
                    bool isExternalPontrolHit = this.CheckExternalUIElementHit(touch_pt);
                    switch (action)
                    {
                        case TouchAction.Down:
                            // Completes a deferred enable from SetInteractionEnabled at the start
                            // of a new contact.
                            if (this.m_interactionEnabledPending)
                            {
                                this.m_interactionEnabledPending = false;
                                this.m_interactionEnabled = true;
                            }

                            if (isExternalPontrolHit == false
                                && this.m_interactionEnabled)
                            {
                                this.m_tapRecognizer.OnPress(pointerXPosition, pointerYPosition, touchDeviceId, contactTimeStamp);
                                this.InternalViewSystem.OnPointerPressedManaged((ulong)contactTimeStamp, (float)pointerXPosition, (float)pointerYPosition, touchDeviceId);
                            }
                            break;

                        case TouchAction.Move:

                            // Moves are also held back while the caption is being edited.
                            if (isExternalPontrolHit == false
                                && this.m_interactionEnabled && (!this.CaptionIsEditing()))
                            {
                                this.InternalViewSystem.OnPointerMovedManaged((ulong)contactTimeStamp, (float)pointerXPosition, (float)pointerYPosition, touchDeviceId);
                            }
                            break;

                        case TouchAction.Up:
                            // Releases reach the tap recognizer and the view system even when
                            // interaction is off or an overlay was hit, so a press that was
                            // delivered always gets its release.
                            this.m_tapRecognizer.OnRelease(pointerXPosition, pointerYPosition, touchDeviceId, contactTimeStamp);
                            this.InternalViewSystem.OnPointerReleasedManaged((ulong)contactTimeStamp, (float)pointerXPosition, (float)pointerYPosition, touchDeviceId);

                            break;
                    }
                }
            }
            catch
            {
                // Ignore touch events
            }
        }


        /// <summary>
        /// Raises OnIndexChanged to the host before refreshing the debug panel; the handler is
        /// copied to a local so that an unsubscribe between the check and the call cannot leave it
        /// null.
        /// </summary>
        private async void ViewSystem_OnIndexChanged(object sender, int index, string uri)
        {
            EventHandler<IndexChangedEventArgs> eventHandler = this.OnIndexChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new IndexChangedEventArgs(index, uri));
            }

            await this.UpdateUIOnIndexChangeAsync(index, uri);

        }

        /// <summary>
        /// True if any registered overlay contains the point; once one hits, the short-circuit
        /// skips hit-testing the rest.
        /// </summary>
        private bool CheckExternalUIElementHit(Point point)
        {
            bool hit = false;

            foreach (var element in this.m_externalElementHitList)
            {
                hit = hit || this.IsControlHit(element, point);
            }

            return hit;
        }

        /// <summary>
        /// A collapsed or fully transparent element never counts as hit; otherwise the point hits
        /// if any element of the control's subtree lies under it.
        /// </summary>
        private bool IsControlHit(UIElement control, Point point)
        {
            if (control.Visibility == Visibility.Collapsed || control.Opacity == 0)
            {
                return false;
            }

            var hits = VisualTreeHelper.FindElementsInHostCoordinates(point, control);
            return hits.Count() > 0;
        }

        /// <summary>
        /// Hides the overlays after the delay unless a newer touch frame cancelled the countdown or
        /// the caption is being edited.
        /// </summary>
        private async Task TimedUIFadeOut(CancellationToken token)
        {
            await Task.Delay(UI_FADEOUT_TIMEOUT);
            if ((token.IsCancellationRequested != true) && (this.CaptionIsEditing() == false))
            {
                this.hideUI(false);
            }
        }

        /// <summary>
        /// Tears down in order: it saves a caption being edited, hides the overlays, pauses video
        /// and releases auto-flick and the overlay panels. If the surface was initialized, it then
        /// detaches the view system from Grid and removes every subscription made by
        /// InitDrawingSurface. Before Windows 10 it also waits for the view system's video player
        /// to shut down.
        /// </summary>
        public void DeInitDrawingSurface()
        {
            if (this.m_captionView != null)
            {
                this.m_captionView.SaveCaptionIfEditing();
            }

            // If the caption text changed within the last second, m_blockHideUI turns this hide
            // into a no-op.
            this.hideUI(false);
            this.InternalViewSystem.PauseVideo();

            if (this.m_autoFlick != null)
            {
                this.m_autoFlick.Dispose();
                this.m_autoFlick = null;
            }

            if (this.m_debugUI != null)
            {
                this.m_debugUI.DeInit();
            }

            if (this.m_videoUI != null)
            {
                this.m_videoUI.DeInit();
            }

            if ((this.Grid != null) && (this.m_drawingSurfaceInitialized == true))
            {
                this.Grid.SetBackgroundContentProvider(null);
                this.Grid.SetBackgroundManipulationHandler(null);
                this.m_drawingSurfaceInitialized = false;

                this.FadeOutStoryboard.Completed -= FadeOutStoryboard_Completed;

                if (this.m_captionView != null)
                {
                    this.m_captionView.OnCaptionChanged -= CaptionTextUpdated;
                }

                this.InternalViewSystem.OnIndexChanged -= ViewSystem_OnIndexChanged;
                this.InternalViewSystem.OnIndexSelected -= InternalViewSystem_OnIndexSelected;
                this.InternalViewSystem.OnGoingToSemanticView -= InternalViewSystem_OnGoingToSemanticView;

                this.m_tapRecognizer.OnSingleTapConfirmed -= m_tapRecognizer_OnSingleTapConfirmed;
                this.InternalViewSystem.OnFlickStarted -= InternalViewSystem_OnFlickStarted;
                this.InternalViewSystem.OnImageInteractionStarted -= InternalViewSystem_OnImageInteractionStarted;

                this.InternalViewSystem.OnSemanticZoomStateChanged -= InternalViewSystem_OnSemanticZoomStateChanged;

                //media events (mostly video) may fire even if the m_showUI is false, therefore we need to handle that message
                this.InternalViewSystem.OnVideoMediaEvent -= InternalViewSystem_OnMediaEvent;
                this.InternalViewSystem.OnBeforeTearDown -= InternalViewSystem_OnBeforeTearDown;
                this.InternalViewSystem.OnContentRemoved -= InternalViewSystem_OnContentRemoved;

                // Stop touch events from being reported
                Touch.FrameReported -= Touch_FrameReported;

                //unhook Unobscured once view is destoreyd
                PhoneApplicationFrame frame = Application.Current.RootVisual as PhoneApplicationFrame;
                if (frame != null)
                {
                    frame.Unobscured -= AlbumUserControl_Unobscured;
                }
            }

            if (!this.m_isWin10OrLater)
            {
                this.InternalViewSystem.WaitForVideoPlayerShutdown();
            }
        }

        /// <summary>
        /// Only the debug panel reacts to an index change here, showing the new index, URI and item
        /// count.
        /// </summary>
        private async Task UpdateUIOnIndexChangeAsync(int nextIndex, string uri)
        {
            if (this.m_debugUI != null)
            {
                this.m_debugUI.UpdateIndexUriAndCount(nextIndex, uri, (await this.m_contentList.CountAsync()));
            }
        }
    }
}
