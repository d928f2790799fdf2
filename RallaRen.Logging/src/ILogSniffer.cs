namespace RallaRen.Logging
{
    /// <summary>
    /// The log sniffer do not log anything to the log, Instead
    /// it saves log messages in memory.
    /// </summary>
    public interface ILogSniffer
    {
        /// <summary>
        /// Gets or the lowest log level to sniff.
        /// If set to Debug for example, every log entry from Info up will
        /// be sniffed.
        /// </summary>
        LogLevel LogLevel { get; set; }

        /// <summary>
        /// Append text to the Log Sniffer buffer
        /// </summary>
        /// <param name="message">the text</param>
        void Append(string message);

        /// <summary>
        /// Append a line to the log buffer, with a new line.
        /// </summary>
        /// <param name="message">the line</param>
        void AppendLine(string message);

        /// <summary>
        /// Append a line to the log buffer with new line and formating.
        /// </summary>
        /// <param name="message">the formatted line</param>
        /// <param name="args">the arguments</param>
        void AppendFormat(string message, object[] args);

        /// <summary>
        /// Clear the sniffed values from the log.
        /// </summary>
        void Clear();
    }
}
