using System;
using System.Diagnostics;

namespace RallaRen.PreviewCacheUpdater.Logging
{
    /// <summary>
    /// Writes the run's log lines to the console and to the trace listeners of the app.config
    /// (the log file).
    /// </summary>
    public static class ExceptionManager
    {
        public static void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public static void LogError(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}";
            Console.WriteLine(line);
            Trace.WriteLine(line);
        }
    }
}
