using System;
using System.IO;

namespace RalneTor.Common.Log
{
    /// <summary>
    /// 日志: one line per call (time, level, tag, message) appended to RalneTor.log beside the
    /// running program. Calls come from many tasks, so each write holds a lock.
    /// </summary>
    public static class Logging
    {
        private static readonly object fileLock = new object();
        private static readonly string logFile = Path.Combine(AppContext.BaseDirectory, "RalneTor.log");

        public static void i(string tag, string message)
        {
            Write("I", tag, message);
        }

        public static void d(string tag, string message)
        {
            Write("D", tag, message);
        }

        public static void e(string tag, string message)
        {
            Write("E", tag, message);
        }

        private static void Write(string level, string tag, string message)
        {
            string line = string.Format("{0} {1} {2} | {3}{4}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff"), level, tag, message, Environment.NewLine);
            lock (fileLock)
            {
                File.AppendAllText(logFile, line);
            }
        }
    }
}
