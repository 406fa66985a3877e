using System;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows;
namespace ManagedUtils {

    /// <summary>
    /// Recognizes "taps" from pointer press and release notifications.
    /// "Tap" == (1 x [press, release]) or (2 x [press, release])
    /// TapRecognizer is standalone. The interesting thing about this code is double tap recognition.
    /// Every press reported to the recognizer must be followed by its release.
    /// Nothing is done on press, it is just recorded.
    /// If an accepted press/release pair becomes a recognized tap, it is not confirmed right away:
    ///   We wait for a timer to see if someone calls OnPress before confirming a single tap.
    ///   If our timer runs out, we raise OnSingleTapConfirmed.
    ///   If another press is received first, the tap is not confirmed and the next tap counts as a double tap.
    /// </summary>
    public class TapRecognizer
    {
        public event EventHandler<EventArgs> OnSingleTapConfirmed;

        private const int DEFAULT_MAX_DOUBLE_TAP_TIME_MILLIS = 200;
        private const int DEFAULT_MAX_PRESS_TIME = 200;
        private const int DEFAULT_MAX_SLOP = 15; // max distance for a MOVE that's considerd not a movement caused by touch error

        /// <summary>
        /// TapRecognizer timestamps are in milliseconds.
        /// </summary>
        public TapRecognizer()
        {
            m_timer = new DispatcherTimer();
            // The tick count is built from milliseconds so 200 becomes 2,000,000 ticks; the cast
            // to long keeps larger values from overflowing int.
            m_timer.Interval = new TimeSpan((long)DEFAULT_MAX_DOUBLE_TAP_TIME_MILLIS * TimeSpan.TicksPerMillisecond); // Milliseconds
            m_timer.Tick += m_timer_Tick;
            m_waitingOnSingleTapConfirmation = false;
            m_pressPoint = new TapPoint();
            m_activePointers = new HashSet<int>();
            MaxDoubleTapTime = DEFAULT_MAX_DOUBLE_TAP_TIME_MILLIS;
            MaxPressTime = DEFAULT_MAX_PRESS_TIME;
            MaxTapSlop = DEFAULT_MAX_SLOP;
        }


        public void OnPress(double x, double y, int id, int timestamp)
        {
            // Any new press cancels a pending single-tap confirmation, so the earlier tap is never
            // reported as single.
            m_timer.Stop();
            m_activePointers.Add(id);
            // Only a lone pointer can start a tap; a second finger down invalidates the press so a
            // pinch never yields a tap.
            if (m_activePointers.Count == 1)
            {
                // The press inherits whether a tap was awaiting confirmation, which is what lets
                // the following release count as the second half of a double tap.
                m_pressPoint.init(x, y, id, timestamp, m_waitingOnSingleTapConfirmation);
            }
            else
            {
                m_pressPoint.invalidate();
            }
            m_waitingOnSingleTapConfirmation = false;
        }

        public void OnRelease(double x, double y, int id, int timestamp)
        {
            // While a single tap awaits confirmation the active pointer set is left unchanged
            // here, so a press must come first to clear the flag before releases are tracked
            // again.
            if (m_waitingOnSingleTapConfirmation)
            {
                // do nothing, timer will produce a result without clients calling APIs here.
                return;
            }
            else
            {
                m_activePointers.Remove(id);
                // A tap needs every pointer lifted, a press still valid, and the release from the
                // same pointer that pressed.
                if (m_activePointers.Count == 0 && m_pressPoint.isValid && id == m_pressPoint.id)
                {
                    if ((timestamp - m_pressPoint.timestamp) <= MaxPressTime)
                    {
                        double xDelta = Math.Abs(x - m_pressPoint.x);
                        double yDelta = Math.Abs(y - m_pressPoint.y);
                        // Slop is checked per axis with a strict bound, so with slop 15 a move of
                        // exactly 15 pixels on either axis is rejected.
                        if (xDelta < MaxTapSlop && yDelta < MaxTapSlop)
                        {
                            tapDetected(m_pressPoint.canBeDoubleTap);
                        }
                    }
                }
            }
        }

        public int MaxPressTime
        {
            get;
            set;
        }
        public int MaxDoubleTapTime
        {
            get { if (m_timer != null) return (int)m_timer.Interval.TotalMilliseconds; else return DEFAULT_MAX_DOUBLE_TAP_TIME_MILLIS; }
            // Unlike the getter this does not check for a null timer; it relies on the constructor
            // having created it.
            set { m_timer.Interval = new TimeSpan((long)value * TimeSpan.TicksPerMillisecond); }
        }
        public int MaxTapSlop
        {
            get;
            set;
        }

        private void tapDetected(bool doubleTap)
        {
            // A double tap only ends the wait; nothing is raised for it here, and the next press
            // starts a fresh sequence.
            if (!doubleTap)
            {
                m_waitingOnSingleTapConfirmation = true;
                m_timer.Start();
            }
        }

        /// <summary>
        /// Fires after MaxDoubleTapTime with no intervening press, which is what turns a pending
        /// tap into a confirmed single tap.
        /// </summary>
        void m_timer_Tick(object sender, object e)
        {
            m_timer.Stop();
            if (m_waitingOnSingleTapConfirmation)
            {
                m_waitingOnSingleTapConfirmation = false;
                var handler = OnSingleTapConfirmed;
                if (handler != null)
                {
                    handler(this, new EventArgs());
                }
            }
        }

        private DispatcherTimer m_timer;
        private bool m_waitingOnSingleTapConfirmation;
        private TapPoint m_pressPoint;
        private HashSet<Int32> m_activePointers;

        private class TapPoint
        {
            public void init(double _x, double _y, int _id, int _timestamp, bool _canBeDouble)
            {
                x = _x;
                y = _y;
                id = _id;
                timestamp = _timestamp;
                canBeDoubleTap = _canBeDouble;
                isValid = true;
            }
            public void invalidate()
            {
                canBeDoubleTap = false;
                x = -1;
                y = -1;
                timestamp = -1;
                id = -1;
                isValid = false;
            }
            public bool canBeDoubleTap;
            public double x;
            public double y;
            public int timestamp;
            public int id;
            public bool isValid;
        }
    }
}
