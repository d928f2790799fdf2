using System.Diagnostics;

namespace RallaRen.PreviewGen.Logging
{
    /// <summary>
    /// The editor's log, written to the trace listeners.
    /// </summary>
    public static class Log
    {
        public static void Debug(string message)
        {
            Trace.WriteLine(message, "Debug");
        }

        public static void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void Error(string message)
        {
            Trace.TraceError(message);
        }
    }
}
