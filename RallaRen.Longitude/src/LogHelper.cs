using System;
using System.Diagnostics;
using RallaRen.Longitude.Log;
using log4net;
using log4net.Core;
using log4net.Config;
using Level=log4net.Core.Level; 

namespace RallaRen.Longitude
{
    /// <summary>
    /// Provides helper methods that write to the log or trace file, if Configurer is setup
    /// </summary>
    public class LogHelper
    {

        #region Constants

        /// <summary>
        /// Default log to write data to
        /// </summary>
        private const string DefaultLoggerName = "ImportServerLog";
        /// <summary>
        /// Log that could be flushed right away to write data to
        /// </summary>
        private const string ImmediateLoggerName = "ImportServerQuickLog";

        #endregion


		#region Fields

		private static readonly log4net.ILog m_Logger;
        private static readonly log4net.ILog m_ImmediateLogger;

		#endregion



		#region Public Methods

		/// <summary>Creates a <see cref="System.Diagnostics.TraceListener"/> that forwards messages to <see cref="System.Diagnostics.TraceSource"/> configured in the application's config file (App.config or Web.config) under the name specified.</summary>
		/// <param name="nameInConfig">The name of the <see cref="System.Diagnostics.TraceSource"/> in the configuration file to forward messages to.</param>
		public static TraceListener CreateListener(string nameInConfig)
		{
			return new Log4netTraceListener(nameInConfig);
		}

		#endregion


        #region Constructors

        /// <summary>
        /// Runs once before first use: reads log4net settings from the application config, then
        /// resolves both named loggers; a missing or bad config section leaves logging
        /// unconfigured.
        /// </summary>
        static LogHelper()
        {
            XmlConfigurator.Configure();

            m_Logger = LogManager.GetLogger(DefaultLoggerName);
            m_ImmediateLogger = LogManager.GetLogger(ImmediateLoggerName);
        }

		#endregion



		#region Methods

		/// <summary>Write verbose data.</summary>
		/// <param name="errorInfo">An <see cref="System.Exception"/> that contains information about the error that occurred.</param>
		/// <param name="message">The message to be logged.</param>
		/// <param name="sw">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
		public static void WriteVerbose(Exception errorInfo, string message, TraceSwitch sw)
        {
            // The exception is embedded in the message text via ToString, not passed to log4net as
            // an exception object.
            string extendedMessage = String.Format(" [{0}]", errorInfo);
            WriteVerbose(String.Format("Error: {0}{1}.", message, extendedMessage), sw);
        }

		/// <summary>Write verbose data.</summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
		public static void WriteVerbose(string message, TraceSwitch traceSwitch)
        {
            WriteVerbose(message, null, traceSwitch);
        }

		/// <summary>Write verbose data.</summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="comment">The page, section, event handler etc where the message occurred.</param>
		/// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
		public static void WriteVerbose(string message, string comment, TraceSwitch traceSwitch)
        {
            Write(message, comment, traceSwitch, Level.Verbose, m_Logger);
        }
        
        /// <summary>Write info data.</summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
        public static void WriteInfo(string message, TraceSwitch traceSwitch)
        {
            WriteInfo(message, null, traceSwitch);
        }

        /// <summary>Write info data.</summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="comment">The page, section, event handler etc where the message occurred.</param>
        /// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
        public static void WriteInfo(string message, string comment, TraceSwitch traceSwitch)
        {
            Write(message, comment, traceSwitch, Level.Info, m_Logger);
        }
		
		/// <summary>Write warning data.</summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
		public static void WriteWarning(string message, TraceSwitch traceSwitch)
        {
            WriteWarning(message, null, traceSwitch);
        }

		/// <summary>Write warning data.</summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="comment">The page, section, event handler etc where the message occurred.</param>
		/// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
		public static void WriteWarning(string message, string comment, TraceSwitch traceSwitch)
        {
            Write(message, comment, traceSwitch, Level.Warn, m_Logger);
        }

		/// <summary>Write error data.</summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
		public static void WriteError(string message, TraceSwitch traceSwitch)
        {
            Write(message, null, traceSwitch, Level.Error, m_Logger);
        }

        /// <summary>Write error data with exception.</summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="exception">An <see cref="System.Exception"/> that contains information about the error that occurred.</param>
        /// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
        public static void WriteError(string message, Exception exception, TraceSwitch traceSwitch)
        {
            Write(message, null, traceSwitch, Level.Error, m_Logger, exception);
        }


		/// <summary>Write error data.</summary>
		/// <param name="message">The message to be logged.</param>
		/// <param name="comment">The page, section, event handler etc where the message occurred.</param>
		/// <param name="traceSwitch">A <see cref="System.Diagnostics.TraceSwitch"/> object that controls whether or not this message should be logged.</param>
		public static void WriteError(string message, string comment, TraceSwitch traceSwitch)
		{
			Write(message, comment, traceSwitch, Level.Error, m_Logger);
		}

        /// <summary>
        /// Writes the error data with immediate flush.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="traceSwitch">The trace switch.</param>
        public static void WriteErrorImmediate(string message, TraceSwitch traceSwitch)
        {
            // Uses the separate immediate logger, whose appenders are set up in config to flush
            // right away.
            Write(message, null, traceSwitch, Level.Error, m_ImmediateLogger);            
        }

		private static void Write(string message, string comment, TraceSwitch sw, Level logLevel, ILog logger)
		{
		    Write(message, comment, sw, logLevel, logger, null);
        }

        /// <summary>
        /// The trace switch is accepted but never consulted, so filtering is left entirely to
        /// log4net levels.
        /// </summary>
        private static void Write(string message, string comment, TraceSwitch sw, Level logLevel, ILog logger, Exception ex)
        {
            // Every line is prefixed with the local time, for example "[14:05:09] Import started
            // [Watcher]" when a comment is given.
            string extendedMessage = string.Format("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss"), message);

            if (comment != null)
            {
                extendedMessage += string.Format(" [{0}]", comment);
            }

            // Only the Error level passes the exception to log4net; Info and Warn ignore it, and
            // any other level, including Verbose, is written as Debug.
            if (logLevel == Level.Error)
            {
                logger.Error(extendedMessage, ex);
            }
            else if (logLevel == Level.Info)
            {
                logger.Info(extendedMessage);
            }
            else if (logLevel == Level.Warn)
            {
                logger.Warn(extendedMessage);
            }
            else
            {
                logger.Debug(extendedMessage);
            }
        }

		#endregion
    }
}
