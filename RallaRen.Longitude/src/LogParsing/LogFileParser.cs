namespace RallaRen.Longitude.LogParsing
{
    using System;
    using System.Text.RegularExpressions;
    using System.IO;

    /// <summary>
    /// Describes a log file.
    /// </summary>
    internal class LogFileParser
    {
        #region Constants
        // Regexes:
        private static readonly Regex m_regexFileName =
            new Regex(@".*(?<year>\d\d)(?<month>\d\d)(?<day>\d\d)",
                      RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Regex to match all statements that are contained on 1 line.
        /// Can exclude any statements with multi-line content to giv us
        /// back quick counts of Import successes/failures.
        /// </summary>
        private static readonly Regex m_regexSingleLineStatements =
            new Regex(@"(?<Imported> ^ (Importer:)? \s* \[ (?<Hour>\d\d) : (?<Minute>\d\d) : (?<Second>\d\d) \] [^\r\n]+? (imported | is \s sent \s to \s the \s Import \s Service) [^\r\n]*
\r\n) |
                                (?<Failed> ^ (Importer:)? \s* \[ (?<Hour>\d\d) : (?<Minute>\d\d) : (?<Second>\d\d) \] [^\r\n]+? failed \s \[ .*? \] [^\r\n]* 
\r\n) |
                                (?<ImportStarted> ^ (Importer \s Application:)? \s* \[ (?<Hour>\d\d) : (?<Minute>\d\d) : (?<Second>\d\d) \] \s* 
(Importing \s from [^\r\n]+? | Queue \s population \s is \s started.)
\r\n) |
                                (?<ImportCompleted> ^ (Importer \s Application:)? \s* \[ (?<Hour>\d\d) : (?<Minute>\d\d) : (?<Second>\d\d) \] \s* (Import \s completed) \.)|
                                (?<General> ^ [^\r\n]+? \s* \[ (?<Hour>\d\d) : (?<Minute>\d\d) : (?<Second>\d\d) \] \s* [^\r\n]+? 
\r\n)",
                      RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
        
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="LogFileParser"/> class.
        /// </summary>
        /// <param name="filePath">Full file path that describes a log file.</param>
        public LogFileParser(string filePath)
        {
            // Parses one log file, reading all of its text at once; counts and duration are worked
            // out lazily and cached.
            if(string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("filePath");
            }
            // FileShare.ReadWrite lets the file be read while the importer is still writing to it.
            using (StreamReader sr = new StreamReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                m_sText = sr.ReadToEnd();
            }

            m_sFilePath = filePath;

            // Strip the path from the file
            // This results in the file name
            m_sFileName = Path.GetFileName(filePath);

            // Set them to some default values:
            m_LogDate = DateTime.MinValue;
            // MinValue and -1 mark values not yet computed; a real duration or count never takes
            // them.
            m_ConversionDuration = TimeSpan.MinValue;
            m_ImportCount = -1;
            m_FailureCount = -1;
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Gets the log summary.
        /// </summary>
        public LogSummary Summary
        {
            get
            {
                return GetSummary();
            }
        }

        #endregion
            
        #region Helper Methods

        private LogSummary GetSummary()
        {
           
            return new LogSummary(LogDate, ImportCount, FailureCount, ConversionDuration);
        }
        
        private DateTime LogDate
        {
            get
            {
                // The date comes only from the file name, never from the file contents.
                if (m_LogDate == DateTime.MinValue)
                {
                    m_LogDate = ParseLogDate();
                }
                return m_LogDate;
            }
        }

        private DateTime ParseLogDate()
        {
            Match match = m_regexFileName.Match(m_sFileName);
            if (match.Success)
            {
                // Same yymmdd rule as the file listing: 240315 gives 15 March 2024.
                return new DateTime(2000 + Convert.ToInt32(match.Groups["year"].Value),
                                    Convert.ToInt32(match.Groups["month"].Value),
                                    Convert.ToInt32(match.Groups["day"].Value));
            }
            throw new Exception("Invalid file name for log file: " + m_sFileName);
        }

        private int ImportCount
        {
            get
            {
                // One ParseFile call fills both counts, so the failure count getter finds them
                // already set.
                if (m_ImportCount < 0)
                {
                    // Have to parse the file - the result will then
                    // be known   
                    ParseFile();
                }
                return m_ImportCount;
            }
        }

        private int FailureCount
        {
            get
            {
                if (m_FailureCount < 0)
                {
                    // Have to parse the file - the result will then
                    // be known   
                    ParseFile();
                }
                return m_FailureCount;
            }
        }

        private TimeSpan ConversionDuration
        {
            get
            {
                if (m_ConversionDuration == TimeSpan.MinValue)
                {
                    ConversionDurationParser parser = new ConversionDurationParser();
                    // The duration parser relies on the matches being in file order, which Matches
                    // keeps.
                    m_ConversionDuration = parser.ParseConversionDuration(SingleLineMatches);
                }
                return m_ConversionDuration;
            }
        }

        private MatchCollection SingleLineMatches
        {
            get
            {
                if (m_SingleLineMatches == null)
                {
                    // The same collection backs the counts and the duration, so the regex runs
                    // once per file.
                    m_SingleLineMatches = m_regexSingleLineStatements.Matches(m_sText);
                }
                return m_SingleLineMatches;
            }
        }

        #endregion

        #region ParseFile
   
        private void ParseFile()
        {
            m_ImportCount = 0;
            m_FailureCount = 0;

            foreach (Match match in SingleLineMatches)
            {
                // A line matching the Imported branch is counted only as imported, never also as
                // failed.
                if (match.Groups["Imported"].Success)
                {
                    m_ImportCount++;
                }
                else if (match.Groups["Failed"].Success)
                {
                    m_FailureCount++;
                }
            }

        }
     
        #endregion

        #region Private Fields

        /// <summary>
        /// All the statements that are contained on a singhle line.
        /// Used by ParseFile and ConversionDuration property getter.
        /// </summary>
        private MatchCollection m_SingleLineMatches;

        /// <summary>
        /// Text of the file
        /// </summary>
        private string m_sText;

        /// <summary>
        /// The full path of the log file.
        /// </summary>
        private string m_sFilePath;

        /// <summary>
        /// The file name of the log file.
        /// </summary>
        private string m_sFileName;

        /// <summary>
        /// The date to which the log file relates.
        /// </summary>
        private DateTime m_LogDate;

        /// <summary>
        /// The number of imported docs.
        /// </summary>
        private int m_ImportCount;

        /// <summary>
        /// The number of failed docs.
        /// </summary>
        private int m_FailureCount;

        /// <summary>
        /// The duration of the conversion.
        /// </summary>
        private TimeSpan m_ConversionDuration;

#endregion
    }
}
