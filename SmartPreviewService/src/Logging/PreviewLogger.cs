/*
 * Wraps one process-wide RallaRen logger, created on first use of Instance, behind Trace, Debug,
 * Info, Warn, Error and Fatal overloads. The constructor sets log4net global properties and runs
 * XmlConfigurator. ConfigureLogger then loads the App_Data config file and fetches the logger
 * named after the LoggerType. Every overload passes its text through EscapeMessage, and the
 * methodName overloads prepend the method name with MethodAndMessage.
 */
using RallaRen.Logging;
using log4net;
using SmartPreviewService.Utilities;

namespace SmartPreviewService.Logging
{
    public class PreviewLogger 
    {
        private const string configFilePath = "Log4NetConfig.xml";
        private static PreviewLogger _instance;
        public static PreviewLogger Instance
        {
            get
            {
                // The first access builds the instance with the application logger type; later
                // accesses reuse it.
                if (_instance == null)
                    _instance = new PreviewLogger(LoggerType.SmartPreviewApplicationLogger);
                return _instance;
            }
        }

        public ILogger _logger = null;

        /// <summary>
        /// Guards ConfigureLogger so that the check and the assignment of _logger happen together.
        /// </summary>
        private readonly object _configureLock = new object();

        protected PreviewLogger(LoggerType type)
        {
            // These are set before Configure so that log4net patterns referring to LogPath and
            // SmartPreviewsVersion can resolve them.
            GlobalContext.Properties["LogPath"] = Util.BuildAppDataPath("App_Data");
            GlobalContext.Properties["SmartPreviewsVersion"] = SmartPreview.Common.Utils.Util.GetSmartPreviewsVersion();
            log4net.Config.XmlConfigurator.Configure();
            ConfigureLogger(type);
        }

        public void ConfigureLogger(LoggerType type)
        {
            lock (_configureLock)
            {
                // The null check makes configuration one-shot: once _logger exists, later calls
                // change nothing, even with another LoggerType.
                if (_logger == null)
                {
                    var pathToConfigFile = Util.BuildAppDataPath(configFilePath);
                    RallaRen.Logging.LogManager.EnsureConfiguration(pathToConfigFile);

                    _logger = RallaRen.Logging.LogManager.GetLogger(type.ToString());
                }

            }
        }

        private string MethodAndMessage(string methodName, string message)
        {
            // Example: "Convert" and "failed" give "Convert: failed". Callers escape only the
            // message part, not the method name.
            return methodName + ": " + message;
        }

        public void AddToContext(string key, object o)
        {
            // context adding/removal won't work as we are using a single static logger
        }

        public void Trace(string message, params object[] args)
        {
            _logger.Trace(EscapeMessage(message), args);
        }

        public void Trace(string message, System.Exception ex)
        {
            _logger.Trace(EscapeMessage(message), ex);
        }

        public void Debug(string methodName, string message, System.Exception e)
        {
            _logger.Debug(MethodAndMessage(methodName, EscapeMessage(message)), e);
        }

        public void Debug(string methodName, string message)
        {
            _logger.Debug(MethodAndMessage(methodName, EscapeMessage(message)));
        }

        public void Debug(object message, System.Exception e)
        {
            _logger.Debug(EscapeMessage(message.ToString()), e);
        }

        public void Debug(object message)
        {
            _logger.Debug(EscapeMessage(message.ToString()));
        }

        public void Error(string methodName, string message, System.Exception e)
        {
            _logger.Error(MethodAndMessage(methodName, EscapeMessage(message)), e);
        }

        public void Error(string methodName, string message)
        {
            _logger.Error(MethodAndMessage(methodName, EscapeMessage(message)));
        }

        public void Error(object message, System.Exception e)
        {
            _logger.Error(EscapeMessage(message.ToString()), e);
        }

        public void Error(object message)
        {
            _logger.Error(EscapeMessage(message.ToString()));
        }

        public void Info(string methodName, string message, System.Exception e)
        {
            _logger.Info(MethodAndMessage(methodName, EscapeMessage(message)), e);
        }

        public void Info(string methodName, string message)
        {
            _logger.Info(MethodAndMessage(methodName, EscapeMessage(message)));
        }

        public void Info(object message, System.Exception e)
        {
            _logger.Info(EscapeMessage(message.ToString()), e);
        }

        public void Info(object message)
        {
            _logger.Info(EscapeMessage(message.ToString()));
        }

        public void Warn(string message, System.Exception ex)
        {
            _logger.Warn(EscapeMessage(message), ex);
        }

        public void Warn(string message, params object[] args)
        {
            _logger.Warn(EscapeMessage(message), args);
        }

        public void Fatal(string message, params object[] args)
        {
            _logger.Fatal(EscapeMessage(message), args);
        }

        public void Fatal(string message, System.Exception ex)
        {
            _logger.Fatal(EscapeMessage(message), ex);
        }

        /// <summary>
        /// Always true, whatever level the underlying logger is configured for.
        /// </summary>
        public bool IsDebugEnabled { get { return true; } }

        private static string EscapeMessage(string value)
        {
            // Doubles every brace, so "{id}" becomes "{{id}}" and the logger's formatting prints
            // it literally instead of reading it as a placeholder. A null string throws here, and
            // a null object passed to the object overloads throws earlier, at ToString.
            return value.Replace("{", "{{").Replace("}", "}}");
        }
    }
}
