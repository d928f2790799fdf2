/*
 * Static factory for log-reading objects. Each property access creates a new provider or cache,
 * and GetLogReader pairs a date with the file provider for the requested log type.
 */
using System;

using RallaRen.Longitude.Administration;
using RallaRen.Longitude.LogParsing;

namespace RallaRen.Longitude.WebAdmin
{
    public static class LogManagementFactory
    {
        #region Other Members

        public static ImportLogFileProvider ImportLogFileProvider
        {
            get
            {
				return new ImportLogFileProvider(ServerSettings.Current);
			}
		}

		public static ILogSummaryCache ImportLogSummaryCache
		{
			get
			{
				// ASPLogSummaryCache binds to HttpContext.Current.Cache, so this property needs a
				// current request.
				return new ASPLogSummaryCache();
			}
		}

        /// <summary>
        /// This overload always reads import logs, the same as LogType.Import below.
        /// </summary>
        public static LogReader GetLogReader(DateTime date)
        {
            return new LogReader(date, ImportLogFileProvider);
        }

        public static LogReader GetLogReader(DateTime date, LogType logType)
        {
            switch(logType)
            {
                case LogType.Import:
                    return new LogReader(date, new ImportLogFileProvider(ServerSettings.Current));
                case LogType.WebAdmin:
                    return new LogReader(date, new WebAdminLogFileProvider(ServerSettings.Current));
                // Any other LogType value, including an undefined integer cast to LogType, throws
                // NotSupportedException naming the value.
                default:
                    throw new NotSupportedException("LogType not supported: " + logType);
            }
        }
        #endregion
    }
}
