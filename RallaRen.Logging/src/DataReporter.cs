using log4net;
using log4net.Core;

namespace RallaRen.Logging
{
    /// <summary>
    /// Implementation of the IDataReporter for Log4Net 
    /// </summary>
    internal class DataReporter : IDataReporter
    {
        private readonly ILog _loggerImpl;
        private readonly string _reportName;
        private readonly string[] _columnHeaders;
        /// <summary>
        /// Reports always carry exactly ten header and value slots, whatever the column count.
        /// </summary>
        private const int MaxColumns = 10;

        /// <summary>
        /// Creates the report object.
        /// </summary>
        /// <param name="logger">The underlying Log4Net logger.</param>
        /// <param name="reportName">The name of the report.</param>
        /// <param name="columnHeaders">The columns of the report.</param>
        public DataReporter(ILog logger, string reportName, params string[] columnHeaders)
        {
            _loggerImpl = logger;
            _reportName = reportName;
            _columnHeaders = columnHeaders;
        }

        /// <summary>
        /// Report the log event.
        /// </summary>
        /// <param name="reportId">The report id.</param>
        /// <param name="record">The column values.</param>
        public void Report(string reportId, params object[] record)
        {
            if (record == null)
            {
                // A null record is treated as no values, so every column value becomes empty.
                record = new object[0];
            }
            // Events are logged at Trace with an empty message; the data travels only in the
            // properties.
            var le = new LoggingEvent(
                typeof(DataReporter), _loggerImpl.Logger.Repository, _loggerImpl.Logger.Name, Level.Trace, "", null);
            le.Properties["ReportName"] = _reportName;
            le.Properties["ReportId"] = reportId;

            for (int i = 0; i < MaxColumns; i++)
            {
                // Headers go to the thread context, not the event, so they remain set on this
                // thread after the call and are overwritten by the next report.
                log4net.ThreadContext.Properties["ColumnHeader" + (i + 1)] = i < _columnHeaders.Length ? _columnHeaders[i] : "";
                // Values beyond ten are dropped and missing ones become empty strings, so layouts
                // always find all ten properties.
                le.Properties["ColumnValue" + (i + 1)] = i < record.Length ? record[i] : "";
            }
            
            _loggerImpl.Logger.Log(le);
        }

        /// <summary>
        /// Is the report enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _loggerImpl.Logger.IsEnabledFor(Level.Trace);
            }
        }
    }
}
