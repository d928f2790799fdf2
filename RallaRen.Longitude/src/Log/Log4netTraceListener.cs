using System.Diagnostics;
using log4net;
using log4net.Config;

namespace RallaRen.Longitude.Log
{
    /// <summary>
    /// Custom TraceListener for Log4Net
    /// </summary>
    public class Log4netTraceListener : TraceListener
    {
        /// <summary>
        /// Reference for log4net logger
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Static constructor
        /// </summary>
        static Log4netTraceListener()
        {
            // Runs once per process, before the first listener is created, so log4net reads the
            // application's XML configuration.
            XmlConfigurator.Configure();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Log4netTraceListener(string loggerName)
        {
            logger = LogManager.GetLogger(loggerName);
        }

        /// <summary>
        /// Writes the specified message
        /// </summary>
        /// <param name="message"> The message to write</param>
        public override void Write(string message)
        {
            // Write and WriteLine both log at Debug level, so the log4net logger level decides
            // whether trace output appears.
            logger.Debug(message);
        }

        /// <summary>
        /// Writes the specified message
        /// </summary>
        /// <param name="message">The message to write</param>
        public override void WriteLine(string message)
        {
            logger.Debug(message);
        }
    }
}
