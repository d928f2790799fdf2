using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RallaRen.Longitude.Logging
{
    /// <summary>
    /// Wraps an exception under a new correlation id, so the line a user sees can be found in the log.
    /// The "(Exception from HRESULT: 0x...)" text that COM adds is dropped from the message; the
    /// original exception stays as the inner exception.
    /// </summary>
    public class CorrelatedException : Exception
    {
        private const string EventSource = "RallaRen Longitude";
        private static readonly Regex HResultText = new Regex(@"\s*\(Exception from HRESULT: 0x[0-9A-Fa-f]+(\s*\([^)]*\))?\)");

        private CorrelatedException(string message, Exception original)
            : base(message, original)
        {
        }

        public static Exception Get(Exception ex)
        {
            return new CorrelatedException(string.Format("Correlation ID {0}: {1}", Guid.NewGuid(), HResultText.Replace(ex.Message, string.Empty)), ex);
        }

        /// <summary>
        /// Writes to the Windows event log; used when no logger could be set up. Where the event log
        /// cannot be written, the entry goes to trace output instead.
        /// </summary>
        public static void LogEvent(string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(EventSource, message, type);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(type + ": " + message + " (event log: " + ex.Message + ")");
            }
        }
    }
}
