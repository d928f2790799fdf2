/*
 * Adapts one static log4net logger to the plugin ILogger interface. The constructor first tries
 * the application's own configuration and, if log4net is still unconfigured, falls back to a
 * log4net.config file. Exceptions are logged at Error, and any inner exception is logged at Info.
 */
using System;
using System.IO;
using System.Diagnostics;
using RallaRen.LongitudeCews.PluginInterfaces;
using log4net;
using log4net.Config;

namespace RallaRen.Longitude.FastWriter
{
    public class Log4NetLogger : ILogger, IDisposable
    {
        /// <summary>
        /// Shared by every instance, so all of them write to the same named logger.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("RallaRen.LongitudeCews.Windows");

        public Log4NetLogger() {
            if (!LogManager.GetRepository().Configured)
            {
                XmlConfigurator.Configure();
            }
            if (!LogManager.GetRepository().Configured)
            {
                // The relative path is resolved against the process's current working directory,
                // not the assembly folder.
                XmlConfigurator.Configure(new FileInfo(".\\log4net.config"));
            }
        }

        /// <summary>
        /// Information is logged at Info, Verbose at Debug and Warning at Warn. The activity event
        /// types (Start, Stop and the like) are not logged.
        /// </summary>
        public void Log(string message, TraceEventType eventType) {
            switch (eventType) {
                case TraceEventType.Error:
                case TraceEventType.Critical:
                    this.Error(message);
                    break;
                case TraceEventType.Warning:
                    _log.Warn(message);
                    break;
                case TraceEventType.Information:
                    this.Info(message);
                    break;
                case TraceEventType.Verbose:
                    this.Debug(message);
                    break;
            }
        }

        public void Debug(string message) {
            if (_log != null)
                _log.Debug(message);
        }

        public void Info(string message) {
            if (_log != null)
                _log.Info(message);
        }

        public void Error(string message) {
            if (_log != null)
                _log.Error(message);
        }

        public void Log(string message, Exception exception) {
            _log.Error(message, exception);
        }

        /// <summary>
        /// Log it
        /// </summary>
        /// <param name="e">Exception to log</param>
        public void Log(Exception e)
        {
            // Only the direct InnerException is logged separately; its ToString output already
            // includes any deeper inner exceptions.
            this.Error(e.ToString());
            if (e.InnerException != null)
            {
                // The outer message is pushed onto the NDC stack so the inner exception entry
                // carries it as context; disposing the returned scope pops it.
                using (log4net.ThreadContext.Stacks["NDC"].Push(e.Message))
                {
                    this.Info(e.InnerException.ToString());
                }
            }
        }
        public void Dispose() {
            // Shutdown applies to every log4net logger in the process, so disposing one instance
            // also stops logging for the others, which share the static logger.
            LogManager.Shutdown();
        }
    }
}
