/*
 * Extends log4net's rolling file appender so that, for Date or Composite rolling with a positive
 * MaxSizeRollBackups, old dated log files are removed. After each appended event, at most once an
 * hour, it lists files in the log folder that start with the base file name and parses the rest of
 * each name with DatePattern. It keeps the newest MaxSizeRollBackups files and deletes the older
 * ones. Failures go to the appender's ErrorHandler instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using log4net.Appender;
using log4net.Core;

namespace RallaRen.DocumentLibraryPlugin.Logging
{
    public class RollingFileAppender : log4net.Appender.RollingFileAppender
    {
        /// <summary>
        /// MinValue makes the first appended event trigger a cleanup.
        /// </summary>
        private DateTime m_LastDeleteTime = DateTime.MinValue;
        private bool m_ShouldCleanFiles;
        private string m_BaseFileName;

        public override void ActivateOptions()
        {
            base.ActivateOptions();

            // Computed after base.ActivateOptions so that it reflects the final configured values.
            m_ShouldCleanFiles = (MaxSizeRollBackups > 0)
                                 && ((RollingStyle == RollingFileAppender.RollingMode.Date) || (RollingStyle == RollingFileAppender.RollingMode.Composite));
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // The event is written before cleanup, so a cleanup failure never loses the event.
            base.Append(loggingEvent);

            DeleteOldFiles();
        }

        private string BaseFileName
        {
            get
            {
                if (m_BaseFileName == null)
                {
                    var type = GetType();
                    // Reads the base class's private m_baseFileName field by reflection and caches
                    // it after the first read. GetType().BaseType is the log4net appender only
                    // when the runtime type is exactly this class.
                    var fieldInfo = type.BaseType.GetField("m_baseFileName", BindingFlags.Instance | BindingFlags.NonPublic);
                    m_BaseFileName = (string) fieldInfo.GetValue(this);
                }

                return m_BaseFileName;
            }
        }

        private void DeleteOldFiles()
        {
            if (!m_ShouldCleanFiles)
            {
                return;
            }

            // Limits the directory scan to once per hour of appends.
            if (DateTime.Now.Subtract(m_LastDeleteTime).TotalHours < 1) // The deleting should be done not often
            {
                return;
            }

            // The timestamp is set before the work, so a failing cleanup is not retried until an
            // hour has passed.
            m_LastDeleteTime = DateTime.Now;

            //
            // Delete the roll back over files that are older than the roll settings allow
            //
            try
            {
                var oModifiedFlattenFiles = Directory.GetFiles(Path.GetDirectoryName(BaseFileName), Path.GetFileName(BaseFileName) + "*");
                var oModifiedFlattenDictionary = new SortedDictionary<DateTime, string>();

                foreach (string sFile in oModifiedFlattenFiles)
                {
                    // Directory.GetFiles returns paths that start with the directory of
                    // BaseFileName, so removing BaseFileName.Length characters leaves just the
                    // date suffix. Names whose suffix does not parse with DatePattern are ignored.
                    var sDate = sFile.Remove(0, BaseFileName.Length);

                    DateTime dtDate;
                    var parsed = DateTime.TryParseExact(sDate, DatePattern, CultureInfo.CurrentCulture.DateTimeFormat, DateTimeStyles.None, out dtDate);
                    if (parsed)
                    {
                        // Two files parsing to the same date keep only the last one seen, so only
                        // that one can be deleted.
                        oModifiedFlattenDictionary[dtDate] = sFile;        // note that ordering is from less recent to most recent dates
                    }
                }

                var oFilesToDelete = new List<string>();
                // For example, 7 dated files with MaxSizeRollBackups 5 gives 2, so the two oldest
                // are deleted. A zero or negative count stops the loop at once.
                var nDeleteTheseCount = oModifiedFlattenDictionary.Keys.Count - MaxSizeRollBackups;     // the count of the less recent files to delete, all the others are kept

                int nFileIdx = 0;
                foreach (DateTime dtDate in oModifiedFlattenDictionary.Keys)
                {
                    if (nFileIdx >= nDeleteTheseCount)
                    {
                        break;                            // the remaining ones are within our roll settings, so break
                    }

                    oFilesToDelete.Add(oModifiedFlattenDictionary[dtDate]);
                    nFileIdx++;
                }

                foreach (string sFileName in oFilesToDelete)
                {
                    try
                    {
                        // Each file is deleted separately, so one failure is reported and the
                        // remaining files are still tried.
                        DeleteFile(sFileName);
                    }
                    catch (Exception exception)
                    {
                        var sErrMsg = string.Format("Can't the rolling time file {0} that is older than a defined number of days.", sFileName);
                        ErrorHandler.Error(sErrMsg, exception);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.Error("Unhandled exception while deleting the rolling time files older than a defined number of days.", ex);
            }
        }
    }
}
