namespace RallaRen.Longitude.LogParsing
{
    using System;

    /// <summary>
    /// Describes a log file.
    /// </summary>
    public class LogSummary
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="LogSummary"/> class.
        /// </summary>
        /// <param name="date">Date to which the log file applies.</param>
        /// <param name="importedDocsCount">Number of docs that were imported.</param>
        /// <param name="failedDocsCount">Number of docs that failed during import.</param>
        /// <param name="conversionDuration">Duration spent processing lines from the log.</param>
        /// <remarks>
        /// The duration is the time difference between the last conversion
        /// and the first. <b>It is not guaranteed to be the total time from
        /// extraction initialisation to extraction completion.</b>
        /// 
        /// N.B. This duration may be incorrect due to a quirk in the logs. Please check the 
        /// log file for details.
        /// </remarks>
        public LogSummary(DateTime date, int importedDocsCount, int failedDocsCount, TimeSpan conversionDuration)
        {
            m_Date = date;
            m_ImportedDocsCount = importedDocsCount;
            m_FailedDocsCount = failedDocsCount;
            m_ConversionDuration = conversionDuration;
        }

        #endregion

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Compares only the calendar day of the date and the whole hours, minutes and seconds
            // of the duration, so milliseconds and days are ignored.
            LogSummary summary = obj as LogSummary;
            if (summary == null) return false;
            // Equals is overridden without GetHashCode, so summaries used as hash keys will not
            // match by these rules.
            if (m_Date.Year != summary.Date.Year || m_Date.Month != summary.Date.Month || m_Date.Day != summary.Date.Day) return false;
            if (m_ImportedDocsCount != summary.ImportedDocsCount || m_FailedDocsCount != summary.FailedDocsCount) return false;
            // Hours ignores whole days, so durations of 1 hour and 25 hours compare equal.
            if (m_ConversionDuration.Hours != summary.ConversionDuration.Hours || m_ConversionDuration.Minutes != summary.ConversionDuration.Minutes || m_ConversionDuration.Seconds != summary.ConversionDuration.Seconds) return false;
            return true;
        }

        #region Public Properties
        /// <summary>
        /// The date to which the log file applies.
        /// </summary>
        public DateTime Date
        {
            get
            {
                return m_Date;
            }
        }

        /// <summary>
        /// Number of docs that were imported.
        /// </summary>
       public int ImportedDocsCount
        {
            get
            {
                return m_ImportedDocsCount;
            }
        }

        /// <summary>
        /// Number of docs that failed during import.
        /// </summary>
       public int FailedDocsCount
        {
            get
            {
                return m_FailedDocsCount;
            }
        }

        /// <summary>
        /// The time elapsed between the first imported log statement of the day and 
        /// the last imported log statement. See Remarks. 
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is the time difference between the last conversion
        /// and the first. <b>It is not guaranteed to be the total time from
        /// extraction initialisation to extraction completion.</b>
        /// </para>
        /// <para>
        /// This duration may be incorrect due to a quirk in the logs. Please check the 
        /// log file for details.
        /// </para>
        /// </remarks>
       public TimeSpan ConversionDuration
        {
            get
            {
                return m_ConversionDuration;
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// <see cref="Date"/>.
        /// </summary>
        private DateTime m_Date;

        /// <summary>
        /// <see cref="ImportedDocsCount"/>.
        /// </summary>
        private int m_ImportedDocsCount;

        /// <summary>
        /// <see cref="FailedDocsCount"/>.
        /// </summary>
        private int m_FailedDocsCount;

        /// <summary>
        /// <see cref="ConversionDuration"/>.
        /// </summary>
        private TimeSpan m_ConversionDuration;

        #endregion

    }
}
