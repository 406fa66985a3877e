/*
 * Runs an automatic slideshow over an AlbumUserControl. A one-second dispatcher timer cycles
 * through three states: step to the neighbouring index, inject a double tap, then inject another
 * double tap, before stepping again. A menu item on the application bar toggles whether ticks do
 * anything. The control is held weakly, so the timer does not keep it alive. Dispose removes the
 * menu item and stops the timer.
 */
using AlbumComp;
using System;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using Microsoft.Phone.Shell;

namespace AlbumUserControl
{
    /// <summary>
    /// AutoFlick
    /// </summary>
    public class AutoFlick : IDisposable
    {
        /// <summary>
        /// Phase of the three-tick cycle. Each tick that reaches a live control runs the current
        /// phase and then advances Flick to ZoomIn to ZoomOut and back to Flick.
        /// </summary>
        private enum FlickState
        {
            Flick,
            ZoomIn,
            ZoomOut
        };

        /// <summary>
        /// The timer starts at once whatever startInFlickMode is. That flag only sets whether the
        /// ticks act before the menu item is first clicked.
        /// </summary>
        public AutoFlick(AlbumUserControl userControl, IApplicationBar appBar, bool startInFlickMode)
        {
            m_weakUserControl = new System.WeakReference<AlbumUserControl>(userControl);
            m_appBar = appBar;

            m_bAutoFlickRunning = startInFlickMode;

            m_autoFlickTimer = new DispatcherTimer();
            m_autoFlickTimer.Interval = new TimeSpan(TimeSpan.TicksPerSecond);
            m_autoFlickTimer.Tick += AutoFlickTimer_Tick;
            m_autoFlickTimer.Start();

            const string AutoFlickText = "AutoFlick";

            // Add AppBar menu item for toggling AutoFlick
            if (appBar != null)
            {
                // Any menu item already on the bar with the same text is removed before a new one
                // is added, so building a second instance against the same bar leaves one entry.
                ApplicationBarMenuItem existingItem = null;
                foreach (ApplicationBarMenuItem item in appBar.MenuItems)
                {
                    if(item.Text == AutoFlickText)
                    {
                        existingItem = item;
                    }
                }
                if(existingItem != null)
                {
                    appBar.MenuItems.Remove(existingItem);
                }

                m_menuItem = new ApplicationBarMenuItem();
                m_menuItem.Text = AutoFlickText;
                m_menuItem.Click += ApplicationBarAutoFlickButton_Click;
                appBar.MenuItems.Add(m_menuItem);
            }
        }

        /// <summary>
        /// Removes only the item this instance added, then stops the timer so no further ticks run.
        /// </summary>
        public void Dispose()
        {
            if (m_appBar != null && m_menuItem != null)
            {
                m_appBar.MenuItems.Remove(m_menuItem);
            }

            m_autoFlickTimer.Stop();
        }

        private void ApplicationBarAutoFlickButton_Click(object sender, EventArgs e)
        {
            m_bAutoFlickRunning = !m_bAutoFlickRunning;
        }

        private async void AutoFlickTimer_Tick(object sender, EventArgs e)
        {
            // Puts the menu item back on every tick if something removed it from the bar.
            if (m_appBar != null && !m_appBar.MenuItems.Contains(m_menuItem))
            {
                m_appBar.MenuItems.Add(m_menuItem);
            }

            if (m_bAutoFlickRunning)
            {
                AlbumUserControl userControl = null;
                // If the control has been collected, nothing happens and the phase does not
                // advance.
                if (m_weakUserControl.TryGetTarget(out userControl))
                {
                    // Forces the screen not to lock
                    PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;

                    if (m_flickState == FlickState.Flick)
                    {
                        if (userControl != null)
                        {
                            int listCount = await userControl.ListCountAsync();
                            // With zero or one entries there is nowhere to move, but the phase
                            // still advances to ZoomIn below.
                            if (listCount > 1)
                            {
                                // The index bounces between the ends. For example, with count 3,
                                // index 2 and delta +1, newIndex is 3, which is clamped to 2 and
                                // turns delta to -1. The following flicks give 1, then 0, then -1,
                                // which is clamped to 0 with delta +1. The index therefore stays
                                // put for one cycle at each end.
                                int newIndex = userControl.CurrentIndex + m_autoFlickDelta;
                                if (newIndex < 0)
                                {
                                    newIndex = 0;
                                    m_autoFlickDelta = 1;
                                }
                                else if (newIndex >= listCount)
                                {
                                    newIndex = listCount - 1;
                                    m_autoFlickDelta = -1;
                                }

                                userControl.CurrentIndex = newIndex;
                            }
                        }

                        m_flickState = FlickState.ZoomIn;
                    }
                    else if (m_flickState == FlickState.ZoomIn)
                    {
                        // ZoomIn
                        injectDoubleTap(userControl);
                        m_flickState = FlickState.ZoomOut;
                    }
                    else
                    {
                        // ZoomOut
                        injectDoubleTap(userControl);
                        m_flickState = FlickState.Flick;
                    }

                }
            }


        }

        /// <summary>
        /// Feeds two press/release pairs straight into the control's view system as if the user had
        /// tapped twice. The same call is used for both the ZoomIn and ZoomOut phases.
        /// </summary>
        private void injectDoubleTap(AlbumUserControl userControl)
        {
            var vs = userControl.InternalViewSystem;

            vs.OnPointerPressedManaged(0, 100, 100, 1);
            vs.OnPointerReleasedManaged(100, 100, 100, 1);

            vs.OnPointerPressedManaged(200, 100, 100, 1);
            vs.OnPointerReleasedManaged(300, 100, 100, 1);
        }

        private FlickState m_flickState = FlickState.Flick;

        private WeakReference<AlbumUserControl> m_weakUserControl;

        private IApplicationBar m_appBar;
        private ApplicationBarMenuItem m_menuItem; // AutoFlick

        private bool m_bAutoFlickRunning = false;
        private DispatcherTimer m_autoFlickTimer;
        /// <summary>
        /// Direction of travel through the list, always +1 or -1, flipped when a step runs past
        /// either end.
        /// </summary>
        private int m_autoFlickDelta = 1;
    };
}
