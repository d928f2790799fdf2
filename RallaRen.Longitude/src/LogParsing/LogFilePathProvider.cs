namespace RallaRen.Longitude.LogParsing
{
    using System;
    using System.IO;

    using RallaRen.Longitude.Administration;
    
    /// <summary>
    /// Provides a path to a log file given a date.
    /// </summary>
    public abstract class LogFilePathProvider : ILogFilePathProvider
    {
        #region Constants and Fields
        /// <summary>
        /// Turns a base name and date into names like Conversion-240315.log, matching the pattern
        /// the file listing searches for.
        /// </summary>
        private const string ConversionLogFile = "{0}-{1:yyMMdd}.log";
        #endregion

        /// <summary>
        /// Settings are required because the log directory is read from them on every call.
        /// </summary>
        public LogFilePathProvider(ServerSettings serverSettings)
        {
            if (serverSettings == null)
            {
                throw new ArgumentNullException("serverSettings");
            }
            ServerSettings = serverSettings;
        }

        protected abstract string GetLogFileBaseName();

        #region Properties

        /// <summary>
        /// Gets or sets the server settings.
        /// </summary>
        /// <value>The server settings.</value>
        protected ServerSettings ServerSettings { get; private set; }
       
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the log file path.
        /// </summary>
        /// <param name="date">The date.</param>
        /// <returns>The full path of the log file</returns>
        public string GetLogFilePath(DateTime date)
        {
            // The base name comes from the subclass, so each kind of log shares this naming rule.
            string logFileName = string.Format(ConversionLogFile,GetLogFileBaseName(), date);
            // A relative log directory is resolved against the current directory of the process.
            string path = Path.Combine(new DirectoryInfo(ServerSettings.LogDirectory).FullName, logFileName);

            return path;
        }

        #endregion


    }
}
