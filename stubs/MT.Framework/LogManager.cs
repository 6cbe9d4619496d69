// Stand-in for the maker's MT.Framework.LogManager: a plain log file, Log/MTLogger.log under the program folder.
using System;
using System.IO;

namespace MT.Framework.LogManager
{
    public enum LogLevel
    {
        Debug, DEBUG = Debug, MsgDetail,
        Info, INFO = Info, Information = Info,
        Error, ERROR = Error
    }

    public static class MTLogger
    {
        private static readonly object _lock = new object();

        public static void WriteLog(string message, LogLevel level)
        {
            WriteLog(message, null, level);
        }

        public static void WriteLog(string message, Exception ex)
        {
            WriteLog(message, ex, LogLevel.Error);
        }

        public static void WriteLog(string message, Exception ex, LogLevel level)
        {
            try
            {
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                lock (_lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "MTLogger.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}{4}",
                        DateTime.Now, level, message, ex == null ? "" : " : " + ex, Environment.NewLine));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
