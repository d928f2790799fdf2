/*
 * Gathers the import server's status and today's import counts for display. Update reads the local
 * import server's status first. It then pulls today's log summary through the import log file
 * provider and summary cache. If that step throws, the error is logged and the counts and duration
 * keep their previous values.
 */
using System;
using System.Linq;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.LogParsing;
using RallaRen.Longitude.WebAdmin;

namespace WebAdmin.Classes
{
    public class ImportStatusInfo
    {

        private readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(ImportStatusInfo));

        #region Properties

        public ServerStatus Status { get; private set; }

        public int Processed { get; private set; }

        /// <summary>
        /// Number of successfully imported documents from the starting point of the statistics
        /// </summary>
        public int Successes {get; private set;}

        /// <summary>
        /// Number of failed imports from the starting point of the statistics
        /// </summary>

        public int Failures {get; private set;}

        public TimeSpan ImportDuration { get; private set; }
        #endregion

        public void Update()
        {
            // This read sits outside the try, so a failure here reaches the caller instead of
            // being logged.
            Status = FarmManager.CurrentFarm.LocalImportServer.Status; 
            try
            {
                var logSummary = LogSummaryCalculator.GetLogSummary(DateTime.Today, LogManagementFactory.ImportLogFileProvider, LogManagementFactory.ImportLogSummaryCache);
                Successes = logSummary.ImportedDocsCount;
                Failures = logSummary.FailedDocsCount;
                // Processed is derived, e.g. 40 imported and 2 failed give 42.
                Processed = Successes + Failures;
                ImportDuration = logSummary.ConversionDuration;
            }
            catch(Exception ex)
            {
                m_Log.Error(ex);
            }
        }
    }
}
