using Nokia.PureViewUtils.Native;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nokia.PureViewUtils
{
    /// <summary>
    /// Collects high-resolution and wall-clock timestamps for startup and repeated capture events,
    /// then formats them as a latency log.
    /// </summary>
    public static class TimestampCollector
    {
        /// <summary>
        /// Different events measured from the capture process
        /// </summary>
        public enum CaptureEvent
        {
            UI_ShutterKeyPressed,
            UI_StartCapturing,
            UI_RequestCaptureFromDriver,

            Driver_CaptureCommandReceived,
            Driver_ExposureStart,

            UI_FrameBuffered,
            UI_ShowPreview,
            UI_PreviewVisible,
            UI_FrameReady,
            UI_HighresSaved,
            UI_LowresSaved,
            UI_NavigatedToPhotoPreview,
        }

        /// <summary>
        /// Different events measured from the startup process
        /// </summary>
        public enum StartupEvent
        {
            UI_ViewfinderVisible,
        }

        /// <summary>
        /// Both counts are the last enum member + 1, which gives 1 startup slot and 12 capture
        /// slots. A member added after the current last one is not counted unless these lines are
        /// changed.
        /// </summary>
        private const int STARTUP_EVENTS_COUNT = (int)StartupEvent.UI_ViewfinderVisible + 1;
        private const int CAPTURE_EVENTS_COUNT = (int)CaptureEvent.UI_NavigatedToPhotoPreview + 1;

        /// <summary>
        /// A single timestamp gathered from the High Resolution Timer and the normal DateTime
        /// </summary>
        private class Timestamp
        {
            /// <summary>
            /// The timestamp value from the High Resolution Timer
            /// </summary>
            public long timestamp;

            /// <summary>
            /// The timestamp value from the normal DateTime structure
            /// </summary>
            public DateTime datetime = DateTime.MinValue;
        }

        private enum Mode
        {
            Off = 0,
            On = 1,
        };


        /// <summary>
        /// Current mode of the TimestampCollector
        /// </summary>
        private static Mode mode = Mode.Off;

        /// <summary>
        /// List of startup events gathered during the startup process
        /// </summary>
        private static Timestamp[] startupEvents = new Timestamp[STARTUP_EVENTS_COUNT];

        /// <summary>
        /// List of capture events gathered during a single capture process. There can be multiple
        /// lists of events when the capture process is repeated.
        /// </summary>
        private static List<Timestamp>[] captureEvents = new List<Timestamp>[CAPTURE_EVENTS_COUNT];

        /// <summary>
        /// Flag telling whether any timestamps have been collected. This is used to prevent outputting
        /// anything to the log.
        /// </summary>
        private static bool timestampsCollected = false;

        /// <summary>
        /// Query if timestamp collecting is enabled
        /// </summary>
        public static bool Enabled()
        {
            return (mode == Mode.On);
        }

        /// <summary>
        /// Starts the timestamp collecting
        /// </summary>
        public static void Start()
        {
            // Start also resets all data. Each capture event gets an empty list, with an initial
            // capacity of 50 entries, and the startup slots get fresh entries.
            mode = Mode.On;
            for (int i = 0; i < STARTUP_EVENTS_COUNT; i++)
            {
                startupEvents[i] = new Timestamp();
            }
            for (int i = 0; i < CAPTURE_EVENTS_COUNT; i++)
            {
                captureEvents[i] = new List<Timestamp>(50);
            }
            timestampsCollected = false;
        }

        /// <summary>
        /// Stops timestamp collecting
        /// </summary>
        public static void Stop()
        {
            mode = Mode.Off;
        }

        /// <summary>
        /// Adds a capture event timestamp with current timestamp
        /// </summary>
        /// <param name="eventType">The event to add the timestamp for</param>
        public static void LogEvent(CaptureEvent eventType)
        {
            if (mode == Mode.On)
            {
                // The mode check above also guarantees that the arrays were filled by Start, since
                // mode becomes On only there.
                long timestamp = HighResolutionTimer.GetValue();
                AppendEventTimestamp(eventType, timestamp, DateTime.Now);
                timestampsCollected = true;
            }
        }

        /// <summary>
        /// Adds a capture event timestamp with a given timestamp
        /// </summary>
        /// <param name="eventType">The event to add the timestamp for</param>
        public static void LogEvent(CaptureEvent eventType, long timestamp)
        {
            if (mode == Mode.On)
            {
                AppendEventTimestamp(eventType, timestamp, DateTime.Now);
                timestampsCollected = true;
            }
        }

        /// <summary>
        /// Adds a startup event timestamp with current timestamp
        /// </summary>
        /// <param name="eventType">The event to add the timestamp for</param>
        public static void LogEvent(StartupEvent eventType)
        {
            if (mode == Mode.On)
            {
                // This range check keeps a value cast from an out-of-range integer from indexing
                // past the array.
                if (eventType >= StartupEvent.UI_ViewfinderVisible + 1)
                {
                    return;
                }
                // A repeated startup event overwrites its single slot, so only the latest
                // occurrence is kept.
                startupEvents[(int)eventType].timestamp = HighResolutionTimer.GetValue();
                startupEvents[(int)eventType].datetime = DateTime.Now;
                timestampsCollected = true;
            }
        }

        /// <summary>
        /// Reports the log of gathered events. This can only be called after
        /// one or more tak/photo pictures have been taken. Otherwise returns null.
        /// </summary>
        /// <returns>A string presentation of the log</returns>
        public static String GetLog()
        {
            if (timestampsCollected)
            {
                // The built string is shown as is in the log header and footer.
                String log = "\r\n+++++++ Latenct test log start +++++++\r\n";

                for (int i = 0; i < STARTUP_EVENTS_COUNT; i++)
                {
                    // X16 prints the high-resolution tick count as 16 hex digits. A startup event
                    // that was never logged shows 0 and DateTime.MinValue.
                    log += String.Format("{0:X16} : {1:MM/dd/yyyy HH:mm:ss.fff} : {2}\r\n", startupEvents[i].timestamp, startupEvents[i].datetime, (StartupEvent)i);
                }

                int iteration = 0;
                // Block n holds the n-th occurrence of each capture event. An event logged fewer
                // than n+1 times is left out of that block.
                while (IterationAvailable(iteration))
                {
                    log += "{\r\n";
                    for (int i = 0; i < CAPTURE_EVENTS_COUNT; i++)
                    {
                        if (iteration < captureEvents[i].Count)
                        {
                            log += String.Format("\t{0:X16} : {1:MM/dd/yyyy HH:mm:ss.fff} : {2}\r\n", captureEvents[i].ElementAt(iteration).timestamp, captureEvents[i].ElementAt(iteration).datetime, (CaptureEvent)i);
                        }
                    }
                    log += "},\r\n";
                    iteration++;
                }

                log += "------- Latenct test log end --------\r\n";
                return log;
            }
            // Returns null when nothing has been logged since the last Start.
            return null;
        }

        /// <summary>
        /// The timestamps coming from the driver through video settings are only 32-bits, whereas the
        /// High Resolution Timer tick count is 64-bit. To make the timestamps comparable in meaningful way
        /// we need to fix the wraparound issue. We can do that because we know that the process is measured
        /// using timestamps taken within one second. Therefore we can check the if the timestamp wrapped around
        /// (by checking the 32 most significant bits of the current timestamp being larger than the ones of
        /// the previous timestamp.
        /// </summary>
        /// <param name="previousEvent">The previous event wich was logged before with an up-to-date high resolution timestamp</param>
        /// <param name="timestamp">The new timestamp coming from the driver with a possible wraparound issue</param>
        /// <returns>The new timestamp fixed for potential wraparound issue</returns>
        private static long FixDriverTimestamp(CaptureEvent previousEvent, long timestamp)
        {
            // Precondition: the previous event must already have at least one entry, because Last
            // throws on an empty list.
            long previousTimestamp = captureEvents[(int)previousEvent].Last().timestamp;
            // This assumes the driver value has zero upper 32 bits. The mask keeps bit 63 clear,
            // so the result stays non-negative.
            timestamp |= (previousTimestamp & 0x7fffffff00000000); // Fill the 4 most significant bytes with the previous timestamp
            // Example: previous = 0x5_FFFFFFF0 and driver = 0x10. The OR gives 0x5_00000010, which
            // is smaller than previous. Adding 2^32 gives 0x6_00000010.
            if (previousTimestamp > timestamp) // Wraparound issue
            {
                timestamp += 0x0000000100000000;
            }

            return timestamp;
        }

        /// <summary>
        /// Appends a new event to the current capture events. Make sure to append with ascending
        /// order (which is normally the case since events are appended as they happen).
        /// </summary>
        /// <param name="eventType">The event type to append</param>
        /// <param name="timestamp">The high resolution timestamp of the event</param>
        private static void AppendEventTimestamp(CaptureEvent eventType, long timestamp, DateTime datetime)
        {
            // Values outside the enum range are ignored instead of indexing past the array.
            if (eventType >= CaptureEvent.UI_NavigatedToPhotoPreview + 1)
            {
                return;
            }

            switch (eventType)
            {
                case CaptureEvent.Driver_CaptureCommandReceived:
                    // Driver events are rebuilt from the event logged just before them in the
                    // capture sequence. The order UI_RequestCaptureFromDriver, then
                    // CommandReceived, then ExposureStart must therefore hold.
                    timestamp = FixDriverTimestamp(CaptureEvent.UI_RequestCaptureFromDriver, timestamp);
                    break;
                case CaptureEvent.Driver_ExposureStart:
                    timestamp = FixDriverTimestamp(CaptureEvent.Driver_CaptureCommandReceived, timestamp);
                    break;
            }

            captureEvents[(int)eventType].Add(new Timestamp { timestamp = timestamp, datetime = datetime });
        }

        /// <summary>
        /// Checks if there is still iterations available for given iteration number.
        /// The captured events are gathered to arrays. If the iteration number is higher
        /// or equal to the element count of the array that mean that there is no iteration
        /// for that event. If none of the events have any iterations for it mean that there
        /// is no more iterations available.
        /// </summary>
        /// <param name="iteration">The iteration number to check</param>
        /// <returns>True if the iteration number is availble; false otherwise</returns>
        private static bool IterationAvailable(int iteration)
        {
            // Returns true as soon as any capture event has more than `iteration` entries. GetLog
            // stops at the first number for which none does.
            bool result = false;
            for (int i = 0; i < CAPTURE_EVENTS_COUNT; i++)
            {
                if (iteration < captureEvents[i].Count)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
