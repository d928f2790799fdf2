namespace RallaRen.Logging
{
    /// <summary>
    /// Defines a reporting interface to log external reporting metadata
    /// </summary>
    public interface IDataReporter
    {
        /// <summary>
        /// Log the data report message.
        /// </summary>
        /// <param name="reportId">The report id.</param>
        /// <param name="record">The record to report.</param>
        void Report(string reportId, params object[] record);

        /// <summary>
        /// Is the report enabled.
        /// </summary>
        bool IsEnabled { get; }
    }
}
