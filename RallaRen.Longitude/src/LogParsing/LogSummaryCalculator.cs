namespace RallaRen.Longitude.LogParsing
{
    using System;
    using log4net;

    /// <summary>
    /// Provides log summary of logfiles.
    /// </summary>
    public static class LogSummaryCalculator
    {
        #region Private Fields
        private static readonly ILog m_Log = LogManager.GetLogger(typeof (LogSummaryCalculator));
        #endregion


        #region GetLogSummary

        /// <summary>
        /// Gets logfile summary.
        /// </summary>
        /// <param name="date">Date of imporeted logfile.</param>
        /// <param name="pathProvider">Path provider.</param>
        /// <param name="logSummaryCache">Cache holding LogSummaries for log files.</param>
        /// <returns>Log summary for the provided date.</returns>
        /// <remarks>
        /// The cache must be externally (e.g. in the UI layer) defined in order
        /// to avoid unjust coupling between the LongitudeDataProcessing assembly
        /// and the the server and process caching mechanisms employed by the various
        /// desktop and web applications.
        /// </remarks>
        /// <exception cref="ArgumentNullException">pathProvider must not be null</exception>
        /// <exception cref="ArgumentNullException">logSummaryCache must not be null</exception>
        /// <exception cref="ArgumentException">Cannot process requested logfile</exception>
        public static LogSummary GetLogSummary(DateTime date, ILogFilePathProvider pathProvider, ILogSummaryCache logSummaryCache)
        {
            if (pathProvider == null)
            {
                throw new ArgumentNullException("pathProvider");
            }

            if (logSummaryCache == null)
            {
                throw new ArgumentNullException("logSummaryCache");
            }
            // Any failure, including a missing file or bad file name, is logged and rethrown as
            // ArgumentException with the cause kept as inner exception.
            try
            {
                string logPath = pathProvider.GetLogFilePath(date);
                // The cache is keyed by full log path, so the same date from different providers
                // is cached apart.
                var retLogSummary = logSummaryCache.GetLogSummary(logPath);
                if (retLogSummary == null)
                {
                    m_Log.Debug("GetLogSummary(" + date + ") - cache miss.");
                    // A cache miss reads and parses the whole file; the summary is added before
                    // returning so the next call is a hit.
                    var logParser = new LogFileParser(logPath);
                    retLogSummary = logParser.Summary;
                    logSummaryCache.AddLogSummary(logPath, retLogSummary);
                    return retLogSummary;
                }
                m_Log.Debug("GetLogSummary(" + date + ") - cache hit. Returning cached value.");
                return retLogSummary;
            }
            catch (Exception ex)
            {
                m_Log.Error("GetLogSummary: cannot parse logfile. Date = " + date,ex);
                throw new ArgumentException("Cannot process requested logfile",ex);
            }
        }

        #endregion
    }
}
