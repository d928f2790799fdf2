/*
 * Static logging facade that prefixes each message with the tenant and user ids found in
 * ServiceContext.Current and forwards it to one shared logger. ConfigureLogger must have run
 * before any write, since every Trace, Debug, Info, Warn, Error and Fatal overload calls _logger
 * directly and _logger starts as null.
 */
using RallaRen.Logging;
using SmartPreview.Common.Contracts;
using SmartPreview.Common.Utils;
using System;
using System.Web;

namespace SmartPreviewAppWeb.Logging
{
    public static class SmartPreviewLogger
    {
        private const string configFilePath = "~/Log4NetConfig.xml";
        private const string TENANTID = "TenantId";
        private static string TenantId
        {
            get { return ServiceContext.Current[TENANTID] as string; }
        }
        private const string USERIDENTIFIER = "UserId";
        private static string UserId
        {
            get {
                // Yields an empty string when the entry is missing or is not a string, because the
                // as-cast then gives null; otherwise the stored string is returned.
                if(string.IsNullOrEmpty(ServiceContext.Current[USERIDENTIFIER] as string)) return "";
                return ServiceContext.Current[USERIDENTIFIER].ToString();
            }
        }

        public static ILogger _logger = null;
        private static readonly object _configureLock = new object();

        /// <summary>
        /// must be called within Application_Start, before creating the unity container
        /// </summary>
        public static void ConfigureLogger()
        {          

            // These two steps run on every call and sit outside the lock; only the creation of
            // _logger below is guarded.
            log4net.GlobalContext.Properties["SmartPreviewsVersion"] = Util.GetSmartPreviewsVersion();
            log4net.Config.XmlConfigurator.Configure();

            // The lock with the null check inside means concurrent or repeated calls create the
            // logger only once.
            lock (_configureLock)
            {
                if (_logger == null)
                {
                    // configure the logger
                    string configResolvedFilePath = HttpContext.Current.Server.MapPath(configFilePath);
                    LogManager.EnsureConfiguration(configResolvedFilePath);

                    //Create/retrieve the logger instance
                    _logger = RallaRen.Logging.LogManager.GetLogger(LoggerType.SmartPreviewApplicationLogger.ToString());
                }
            }
            
        }


        /// <summary>
        /// Each level has two overloads: one passes format arguments through and the other takes an
        /// exception, so a call with a single Exception argument binds to the exception overload.
        /// </summary>
        public static void Trace(string message, params object[] args)
        {
            message = ApplyTenantSignature(message);
            _logger.Trace(message, args);
        }

        public static void Trace(string message, Exception ex)
        {
            message = ApplyTenantSignature(message);
            _logger.Trace(message, ex);
        }

        public static void Debug(string message, params object[] args)
        {
            message = ApplyTenantSignature(message);
            _logger.Debug(message, args);
        }

        public static void Debug(string message, Exception ex)
        {
            message = ApplyTenantSignature(message);
            _logger.Debug(message, ex);
        }

        public static void Info(string message, params object[] args)
        {
            message = ApplyTenantSignature(message);
            _logger.Info(message, args);
        }

        public static void Info(string message, Exception ex)
        {
            message = ApplyTenantSignature(message);
            _logger.Info(message, ex);
        }

        public static void Error(string message, params object[] args)
        {
            message = ApplyTenantSignature(message);
            _logger.Error(message, args);
        }

        public static void Error(string message, Exception ex)
        {
            message = ApplyTenantSignature(message);
            _logger.Error(message, ex);
        }

        public static void Warn(string message, params object[] args)
        {
            message = ApplyTenantSignature(message);
            _logger.Warn(message, args);
        }

        public static void Warn(string message, Exception ex)
        {
            message = ApplyTenantSignature(message);
            _logger.Warn(message, ex);
        }

        public static void Fatal(string message, params object[] args)
        {
            message = ApplyTenantSignature(message);
            _logger.Fatal(message, args);
        }

        public static void Fatal(string message, Exception ex)
        {
            message = ApplyTenantSignature(message);
            _logger.Fatal(message, ex);
        }

        private static string ApplyTenantSignature(string message)
        {
            // The prefix is added before formatting, so placeholders in message keep their
            // positions. For example, tenant "t1" with no user gives "[t1][] text", and a missing
            // tenant gives "[MissingContent][] text".
            var tenantId = string.IsNullOrEmpty(TenantId) ? "MissingContent" : TenantId;
            message = "[" + tenantId + "]" + "[" + UserId + "] " + message;
            return message;
        }

    }
}
