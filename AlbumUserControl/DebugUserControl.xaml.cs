/*
 * A debug overlay. Once Init is called, a one-second timer refreshes the memory figures, the
 * native object count, the index and count, the URI and the render thread id on screen. Init also
 * subscribes to the AlbumAPI render-thread exception events, which show a message box. DeInit
 * removes both subscriptions and stops the timer, so Init and DeInit are meant to be called in
 * pairs. The index, count and URI shown come from UpdateIndexUriAndCount and are only displayed on
 * the next tick.
 */
using System.Windows.Controls;
using System;
using Microsoft.Phone.Info;
using AlbumComp;
using System.Windows;

namespace AlbumUserControl
{
    public partial class DebugUserControl : UserControl
    {
        /// <summary>
        /// Creates the timer without starting it; nothing updates until Init runs.
        /// </summary>
        public DebugUserControl(AlbumAPI albumAPI)
        {
            InitializeComponent();

            m_albumAPI = albumAPI;

            m_DebugPrintTimer = new System.Windows.Threading.DispatcherTimer();
            m_DebugPrintTimer.Interval = new TimeSpan(TimeSpan.TicksPerSecond);
            m_DebugPrintTimer.Tick += m_DebugPrintTimer_Tick;
        }

        public void Init()
        {
            m_DebugPrintTimer.Start();
            m_albumAPI.RenderThreadImageDecodeException += RenderThreadImageDecodeException;
            m_albumAPI.RenderThreadUnhandledException += RenderThreadUnhandledException;
        }

        private bool m_messageBoxVisible = false;
        /// <summary>
        /// Shows one message box at a time. While one is pending or open, further reports are
        /// dropped, not queued. The flag is set before posting to the dispatcher and cleared only
        /// after MessageBox.Show returns, that is, after the user dismisses it.
        /// </summary>
        private void showMessageBox(string title, string fileName, string msg, string extra)
        {
            if (!m_messageBoxVisible)
            {
                m_messageBoxVisible = true;

                // File name and extra text are appended only when non-empty, for example "msg
                // (file: a.jpg) (extra: x)".
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (fileName != null && fileName.Length > 0)
                    {
                        msg = msg + " (file: " + fileName + ")";
                    }
                    if (extra != null && extra.Length > 0)
                    {
                        msg = msg + " (extra: " + extra + ")";
                    }

                    MessageBox.Show(msg, title, MessageBoxButton.OK);
                    m_messageBoxVisible = false;
                });
            }
        }

        private void RenderThreadUnhandledException(object sender, string msg, string extra)
        {
            showMessageBox("Render thread exception", null, msg, extra);
        }

        private void RenderThreadImageDecodeException(object sender, string fileName, string msg, string extra)
        {
            showMessageBox("Image decode exception", fileName, msg, extra);
        }

        public void DeInit()
        {
            m_albumAPI.RenderThreadImageDecodeException -= RenderThreadImageDecodeException;
            m_albumAPI.RenderThreadUnhandledException -= RenderThreadUnhandledException;
            m_DebugPrintTimer.Stop();
        }

        /// <summary>
        /// Stores the values for the next timer tick. uri must not be null, since its Length is
        /// read. A URI longer than 30 characters keeps only its last 30, prefixed with "...". A
        /// 45-character URI thus shows as 33 characters.
        /// </summary>
        public void UpdateIndexUriAndCount(int index, string uri, int count)
        {
            const int maxUriDisplayLength = 30;
            m_currentIndex = index;
            m_currentUri = uri;
            if(m_currentUri.Length > maxUriDisplayLength)
            {
                m_currentUri = "..." + m_currentUri.Substring(m_currentUri.Length - maxUriDisplayLength);
            }
            m_listCount = count;
        }

        private void m_DebugPrintTimer_Tick(object sender, EventArgs e)
        {
            // Converts bytes to megabytes with one decimal. Integer division first drops the low
            // digits, for example 123,456,789 / 100000 = 1234, then / 10.0 gives 123.4.
            MemoryCurrent.Text = "" + ((DeviceStatus.ApplicationCurrentMemoryUsage / 100000L) / 10.0d);
            MemoryPeak.Text = "" + ((DeviceStatus.ApplicationPeakMemoryUsage / 100000L) / 10.0d);
            MemoryLimit.Text = "" + ((DeviceStatus.ApplicationMemoryUsageLimit / 100000L) / 10.0d);

            NativeObjects.Text = "" + ObjectTracker.getObjectCount();

            CurrentIndex.Text = "" + m_currentIndex + " / " + m_listCount;
            CurrentUri.Text = m_currentUri;

            // The render thread id is shown only when an AlbumAPI was supplied.
            if (m_albumAPI != null)
            {
                RenderThreadId.Text = "" + m_albumAPI.RenderThreadId;
            }
        }

        private AlbumAPI m_albumAPI;
        private System.Windows.Threading.DispatcherTimer m_DebugPrintTimer;

        // Debug UI
        private int m_currentIndex = 0;
        private int m_listCount = 0;
        private string m_currentUri = "";

    }
}
