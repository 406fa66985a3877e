using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Nokia.PureViewUtils.Native;

namespace Nokia.PureViewUtils
{
    /// <summary>
    /// Debug-only file logger. In builds without DEBUG every public method and the file opening are
    /// compiled away, so nothing is written.
    /// </summary>
    public static class Logger
    {
        /// <summary>Type of a log entry</summary>
        private enum LogType { Message, FunctionEnter, FunctionReturn }
        /// <summary>
        /// Logging is opt-in: the file is appended to only if it already exists at this path. It is
        /// never created here.
        /// </summary>
        private const string LOG_FILE = @"C:\Data\Users\Public\Pictures\NokiaCameraLog.txt";

        private static FileHelper fileHelper = null;

        /// <summary>
        /// The call below is conditional on DEBUG. Without DEBUG, fileHelper stays null and every
        /// writer below returns early.
        /// </summary>
        static Logger()
        {
            LoadLogFile();
        }

        /// <summary>
        /// Writes a message into the log file, preceded by the time and the thread id.
        /// </summary>
        /// <param name="str">The given string</param>
        [Conditional("DEBUG")]
        public static void Print(string str)
        {
            // The entry is built before the null check, so the timestamp is taken even when no
            // file is open.
            string entry = BuildLogEntry(str, LogType.Message);
            if (fileHelper == null) return;
            fileHelper.WriteFile(entry + "\n");
        }

        /// <summary>
        /// Logs a string which describes the entry of a function
        /// </summary>
        /// <param name="str">The function name or function description</param>
        [Conditional("DEBUG")]
        public static void Enter(string str)
        {
            string entry = BuildLogEntry(str, LogType.FunctionEnter);
            if (fileHelper == null) return;
            fileHelper.WriteFile(entry + "\n");
        }

        /// <summary>
        /// Logs a string which describes the return of a function
        /// </summary>
        /// <param name="str">The function name or function description</param>
        [Conditional("DEBUG")]
        public static void Exit(string str)
        {
            string entry = BuildLogEntry(str, LogType.FunctionReturn);
            if (fileHelper == null) return;
            fileHelper.WriteFile(entry + "\n");
        }

        /// <summary>
        /// Logs a line which marks a critical point in the log.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Mark()
        {
            // Writes a line of spaces only, so that it stands out as a visual break between
            // timestamped entries.
            string entry = " ";
            if (fileHelper == null) return;
            fileHelper.WriteFile(entry + " \n");
        }

        /// <summary>
        /// Logs an exception, including the source, message and stack trace
        /// </summary>
        /// <param name="ex">The incoming exception</param>
        [Conditional("DEBUG")]
        public static void Error(Exception ex)
        {
            // Source, message and stack trace go out as three separate writes with no timestamp or
            // thread prefix.
            if (fileHelper == null) return;
            fileHelper.WriteFile(ex.Source + "\n");
            fileHelper.WriteFile(ex.Message + "\n");
            fileHelper.WriteFile(ex.StackTrace + "\n");
        }

        /// <summary>
        /// Loads a log file for recording logs.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LoadLogFile()
        {
            // The file is not opened while a debugger is attached.
            if ((fileHelper == null) && (!Debugger.IsAttached))
            {
                if (File.Exists(LOG_FILE))
                {
                    fileHelper = new FileHelper();
                    // Any nonzero result is treated as a failure and drops the helper, so the
                    // writers stay silent.
                    int result = fileHelper.OpenFile(LOG_FILE, "a");
                    if (result != 0)
                    {
                        fileHelper = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a log entry for a given message
        /// </summary>
        /// <param name="str">The message</param>
        /// <param name="type">The logging type</param>
        /// <returns>The entry for the message</returns>
        private static string BuildLogEntry(string str, LogType type)
        {
            string sign = null;
            if (type == LogType.Message)
            {
                sign = "   ";
            }
            else
            {
                // The managed thread with id 1 gets "==" and other threads get "--". This makes
                // that thread's enter and return lines easy to tell apart.
                string separator = (Thread.CurrentThread.ManagedThreadId == 1) ? "==" : "--";
                if (type == LogType.FunctionEnter)
                {
                    sign = separator + ">";
                }
                else
                {
                    sign = "<" + separator;
                }
            }
            // Example output: "14:03:07.2 | 01 ==> Init", or "14:03:07.2 | 07    text" for a plain
            // message. The id is padded to two digits and the time shows tenths of a second.
            return DateTime.Now.ToString("HH:mm:ss.f") + " | " +
                        String.Format("{0:00}", Thread.CurrentThread.ManagedThreadId) +
                        " " + sign + " " + str;
        }
    }
}
