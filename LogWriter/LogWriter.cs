/*
 * Every WriteLog overload formats one line and hands it to a single private writer, which appends
 * it with a millisecond timestamp to a log file named by the current date.
 */
using System;
using System.IO;

namespace BelneLia.RALLAREX.LogWriter
{
    /// <summary>
    /// Appends timestamped lines to a daily log file in the application folder's logs folder. A
    /// failure to write is swallowed, so logging never reaches the caller.
    /// </summary>
    public static class LogWriter
    {
        /// <summary>
        /// Serializes folder creation and appends across the threads of this process.
        /// </summary>
        private static readonly object m_locker = new object();

        public static void WriteLog(string className, string title, string message)
        {
            Write("[" + className + "] " + title + ": " + message);
        }

        public static void WriteLog(string message)
        {
            Write(message);
        }

        public static void WriteLog(string className, string title, DateTime start, DateTime end, string folder, string homeDir, string message)
        {
            // Both times use yyyy-MM-dd HH:mm:ss, and folder and homeDir are written in the order
            // given, before the message.
            Write("[" + className + "] " + title + ": start " + start.ToString("yyyy-MM-dd HH:mm:ss") + ", end " + end.ToString("yyyy-MM-dd HH:mm:ss")
                + ", folder " + folder + ", " + homeDir + ": " + message);
        }

        public static void WriteDebugLog(string className, string title, string message)
        {
            Write("DEBUG [" + className + "] " + title + ": " + message);
        }

        private static void Write(string line)
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                lock (m_locker)
                {
                    Directory.CreateDirectory(folder);
                    // The name carries the date, so each day starts a new file; a tab separates
                    // each line from its timestamp.
                    File.AppendAllText(Path.Combine(folder, "ScheduleTimer_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
