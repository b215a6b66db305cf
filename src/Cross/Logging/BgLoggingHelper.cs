using System;

namespace MIRIVO.Cross.Logging
{
    /// <summary>
    /// Log levels; the short spellings are aliases of the same values.
    /// </summary>
    public enum LoggingLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
        Dbg = Debug,
        Warn = Warning,
        Err = Error,
    }

    /// <summary>
    /// Writes one line per message, with time and level, to standard output.
    /// </summary>
    public static class BgLoggingHelper
    {
        public static void Log(string message, LoggingLevel level = LoggingLevel.Debug)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
