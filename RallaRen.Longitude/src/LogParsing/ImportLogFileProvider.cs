/*
 * Lists the dates of Conversion log files in the configured log directory, while the inherited
 * GetLogFilePath maps a date back to a Conversion-yyMMdd.log path. GetLatestLogDates reads the
 * date from each matching file name, logs and skips names that cannot be parsed, and returns the
 * dates newest first.
 */
using System.Diagnostics;
namespace RallaRen.Longitude.LogParsing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;
    
    using RallaRen.Longitude.Administration;

    /// <summary>
    /// Responsible for find log files in the log directory.
    /// </summary>
    public class ImportLogFileProvider : LogFilePathProvider, ILogFileFinder
    {
        #region Constants and Fields
        private const string LogFileBaseName = "Conversion";
        #endregion

        private TraceSwitch traceLevel;

        public ImportLogFileProvider(ServerSettings serverSettings) : base(serverSettings)
        {
            traceLevel = new TraceSwitch("Importer", "Log messages from the import process");
        }


        #region Public Methods
        /// <summary>
        /// Gets the dates of the latest log files, newest first.
        /// </summary>
        /// <returns>At most maxCount log file dates.</returns>
        public List<DateTime> GetLatestLogDates(int maxCount)
        {
            var logDates = new List<DateTime>();

            var di = new DirectoryInfo(ServerSettings.LogDirectory);
            // Matches names built from the same base name, dash and six-character suffix that
            // GetLogFilePath produces.
            FileInfo[] fiArr = di.GetFiles($"{LogFileBaseName}-??????.log");
            
            foreach (FileInfo logFile in fiArr)
            {
                try
                {
                    // Names without six digits, or with digit groups such as a month of 13, throw
                    // ArgumentException or its subclass ArgumentOutOfRangeException; the file is
                    // skipped with a warning.
                    logDates.Add(ParseLogFileDate(logFile));
                }
                catch (ArgumentException ex)
                {
                    LogHelper.WriteWarning($"{ex.Message} {ex.StackTrace}", traceLevel);
                }
                
            }
            // Comparing the second date against the first sorts in descending order, so the newest
            // date comes first.
            logDates.Sort((logDate1, logDate2) => logDate2.CompareTo(logDate1) ); //sort descending
            // maxCount caps the result: zero gives an empty list, and a negative value makes
            // GetRange throw.
            if (logDates.Count > maxCount)
            {
                return logDates.GetRange(0,maxCount);
            }
            return logDates;
        }

        #endregion

        #region Protected Methods

        protected override string GetLogFileBaseName()
        {
            return LogFileBaseName;
        }

        #endregion


        #region Private Methods

        private static DateTime ParseLogFileDate(FileInfo logFile)
        {
            // The greedy .* backtracks to the last run of six digits in the name, which is read as
            // yy, MM and dd, with 2000 added to the year.
            Match match = Regex.Match(logFile.Name, @".*(?<year>\d\d)(?<month>\d\d)(?<day>\d\d)");

            if (match.Success)
            {
                return  new DateTime(2000 + Convert.ToInt32(match.Groups["year"].Value),
                                     Convert.ToInt32(match.Groups["month"].Value),
                                     Convert.ToInt32(match.Groups["day"].Value));
            }
            throw new ArgumentException("Cannot parse logfile name = " + logFile.Name, "logFile");
        }

        #endregion
    }
}
