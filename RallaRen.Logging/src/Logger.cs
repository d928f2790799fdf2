/*
 * Each level method passes both the library's LogLevel and the matching log4net Level to Write,
 * which formats the message once and sends it two ways: to the current LoggingContext's sniffer,
 * filtered by the sniffer's own level, and to log4net, filtered by the logger's configured level.
 * The two filters are independent, so a sniffer can capture Debug text that log4net drops.
 * Properties of the context's EventContext are copied onto each event that log4net receives.
 */
using System;
using System.Linq;
using log4net;
using log4net.Core;
using log4net.Util;

namespace RallaRen.Logging
{
    /// <summary>
    /// ILogger over a Log4Net logger. Each event carries the properties of the current
    /// LoggingContext, and is also written to its LogSniffer when one is set.
    /// </summary>
    internal class Logger : ILogger
    {
        private readonly ILog _loggerImpl;

        public Logger(ILog logger)
        {
            _loggerImpl = logger;
        }

        public void Trace(string message, params object[] args) { Write(LogLevel.Trace, Level.Trace, message, args, null); }
        public void Trace(string message, Exception ex) { Write(LogLevel.Trace, Level.Trace, message, null, ex); }
        public void Debug(string message, params object[] args) { Write(LogLevel.Debug, Level.Debug, message, args, null); }
        public void Debug(string message, Exception ex) { Write(LogLevel.Debug, Level.Debug, message, null, ex); }
        public void Info(string message, params object[] args) { Write(LogLevel.Info, Level.Info, message, args, null); }
        public void Info(string message, Exception ex) { Write(LogLevel.Info, Level.Info, message, null, ex); }
        public void Warn(string message, params object[] args) { Write(LogLevel.Warn, Level.Warn, message, args, null); }
        public void Warn(string message, Exception ex) { Write(LogLevel.Warn, Level.Warn, message, null, ex); }
        public void Error(string message, params object[] args) { Write(LogLevel.Error, Level.Error, message, args, null); }
        public void Error(string message, Exception ex) { Write(LogLevel.Error, Level.Error, message, null, ex); }
        public void Fatal(string message, params object[] args) { Write(LogLevel.Fatal, Level.Fatal, message, args, null); }
        public void Fatal(string message, Exception ex) { Write(LogLevel.Fatal, Level.Fatal, message, null, ex); }

        private void Write(LogLevel logLevel, Level level, string message, object[] args, Exception ex)
        {
            // Only the params overloads format; the exception overloads pass null args, so their
            // message is written verbatim even if it contains braces.
            if (args != null)
            {
                // Formatted as Log4Net's *Format methods do: a bad format string is reported in
                // the message instead of throwing.
                message = new SystemStringFormat(null, message, args.Select(a => (object)a.ToStringEx()).ToArray()).ToString();
            }

            var context = LoggingContext.Current;
            // LogLevel values rise with severity, so a sniffer set to Warn keeps Warn, Error and
            // Fatal lines and skips Trace, Debug and Info.
            if (context.LogSniffer != null && logLevel >= context.LogSniffer.LogLevel)
            {
                context.LogSniffer.AppendLine(ex == null ? message : message + Environment.NewLine + ex);
            }

            if (_loggerImpl.Logger.IsEnabledFor(level))
            {
                // typeof(Logger) is the stack boundary log4net uses to find the calling method for
                // location info.
                var le = new LoggingEvent(typeof(Logger), _loggerImpl.Logger.Repository, _loggerImpl.Logger.Name, level, message, ex);
                foreach (var entry in context.EventContext)
                {
                    // A context key overwrites a property of the same name already on the event.
                    le.Properties[entry.Key] = entry.Value;
                }
                _loggerImpl.Logger.Log(le);
            }
        }
    }
}
