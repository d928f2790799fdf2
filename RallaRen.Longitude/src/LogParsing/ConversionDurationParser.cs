/*
 * Estimates how long imports ran by summing time spans between timestamped log-line matches, each
 * carrying Hour, Minute and Second groups and flagged by ImportStarted, ImportCompleted, Imported
 * or Failed groups. ParseConversionDuration resets the shared marker fields and passes every match
 * through ProcessMatch, which updates those markers and adds spans for runs that close. It then
 * adds spans for runs still open at the end. Only times of day are compared, and an instance can
 * be reused, but calls must not overlap because all state lives in fields.
 */
namespace RallaRen.Longitude.LogParsing
{
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// functions for parsing a Log regex matches and converted them into a duration using the first and last log statement
    /// </summary>
    internal class ConversionDurationParser
    {
        #region Constants and Fields
        private const  string                 ImportStartedKey  = "ImportStarted";
        private const  string                 ImportCompletedKey  = "ImportCompleted";
        private const  string                 ImportedKey         = "Imported";
        private const  string                 FailedKey           = "Failed";

        /// <summary>
        /// Running total of every span added; this is the value ParseConversionDuration returns.
        /// </summary>
        private TimeSpan                      m_Result;

        private Match                         m_ImportStartedEntry;
        private Match                         m_LastImportedEntry;
        private Match                         m_LastLogEntry;

        private Match                         m_FirstLogEntry;
        private Match                         m_ImportEndedWithoutImportStarted;
        
        private bool                          m_ExistsImportedOrFailed;

        #endregion

        /// <summary>
        /// Example: a start at 10:00:00 and a completion at 10:30:00 add 30 minutes; a later start
        /// at 11:00:00 with no completion then adds the span up to the last match of any kind.
        /// </summary>
        public TimeSpan ParseConversionDuration(MatchCollection matches)
        {
            Clear();

            foreach(Match match in matches)
            {
                ProcessMatch(match);
            }

            if(m_ImportStartedEntry != null && m_LastLogEntry != null)
            {
                UpdateResultStartedWithoutEnded();
            }

            // Only the first completion seen before any start is kept, and it is measured from the
            // first match in the log.
            if(m_ImportEndedWithoutImportStarted != null &&  m_FirstLogEntry != null)
            {
                UpdateResultEndedWithoutStarted();
            }

            // Fallback when no span was added but Imported or Failed lines exist: the whole log,
            // from first to last match, is counted. A total of exactly zero, such as a start and
            // completion within the same second, also lets this fallback run.
            if((m_Result == TimeSpan.Zero) && m_ExistsImportedOrFailed && m_FirstLogEntry != null && m_LastLogEntry != null)
            {
                UpdateResultSomeImportedNoStartedEnded();
            }

            return m_Result;
        }
       
        private void ProcessMatch(Match match)
        {
            if (match.Groups[ImportStartedKey].Success)
            {
                ProcessImportStarted(match);
            }

            if (match.Groups[ImportCompletedKey].Success)
            {
                ProcessImportEnded(match);
            }

            if (match.Groups[ImportedKey].Success || match.Groups[FailedKey].Success)
            {
                ProcessImportedOrFailed(match);
            }

            // ProcessGeneral runs last, so every match, including start and completion lines,
            // updates the first and last entries.
            ProcessGeneral(match);
        }

        private void ProcessImportStarted(Match match)
        {
            // A new start while a run is open closes the earlier run at its last Imported line; if
            // no Imported line followed that start, it is replaced without adding any time.
            if ((m_ImportStartedEntry != null) && (m_LastImportedEntry != null))
            {
                UpdateResultSecondImportStartedInARow(match);
                m_LastImportedEntry = null;
            }
            
            m_ImportStartedEntry = match;
        }

        private void ProcessImportEnded(Match match)
        {
            // Only the first completion that has no open run is remembered;
            // ParseConversionDuration measures it after all matches are processed.
            if ((m_ImportStartedEntry == null) && (m_ImportEndedWithoutImportStarted == null))
            {
                m_ImportEndedWithoutImportStarted = match;
            }
            
            if (m_ImportStartedEntry != null)
            {
                UpdateResultImportEnded(match);
            }

            // Clearing both markers closes the run, so later Imported lines are ignored until the
            // next start.
            m_ImportStartedEntry = null;
            m_LastImportedEntry = null;
        }
        
        private void ProcessImportedOrFailed(Match match)
        {
            // Only Imported lines inside an open run can close it when a repeated start arrives;
            // Failed lines only set the flag used by the fallback.
            if (match.Groups[ImportedKey].Success && (m_ImportStartedEntry != null))
            {
                m_LastImportedEntry = match;
            }

            if (!m_ExistsImportedOrFailed)
            {
                m_ExistsImportedOrFailed = true;
            }
        }

        private void ProcessGeneral(Match match)
        {
            if (m_FirstLogEntry == null)
            {
                m_FirstLogEntry = match;
            }
            
            m_LastLogEntry = match;
        }

        private void UpdateResultImportEnded(Match match)
        {
            var startDate = GetDateTimeFromMatch(m_ImportStartedEntry);
            var endDate = GetDateTimeFromMatch(match);
            m_Result += CalculateSpan(startDate, endDate);
        }

        private void UpdateResultSecondImportStartedInARow(Match match)
        {
            var startDate = GetDateTimeFromMatch(m_ImportStartedEntry);
            var endDate = GetDateTimeFromMatch(m_LastImportedEntry);
            m_Result += CalculateSpan(startDate, endDate);
        }
       
        private void UpdateResultEndedWithoutStarted()
        {
            var startDate = GetDateTimeFromMatch(m_FirstLogEntry);
            var endDate =  GetDateTimeFromMatch(m_ImportEndedWithoutImportStarted);
            m_Result += CalculateSpan(startDate, endDate);
        }

        private void UpdateResultStartedWithoutEnded()
        {
            var startDate = GetDateTimeFromMatch(m_ImportStartedEntry);
            var endDate = GetDateTimeFromMatch(m_LastLogEntry);
            m_Result += CalculateSpan(startDate, endDate);
        }

        private void UpdateResultSomeImportedNoStartedEnded()
        {
            var startDate = GetDateTimeFromMatch(m_FirstLogEntry);
            var endDate = GetDateTimeFromMatch(m_LastLogEntry);
            m_Result += CalculateSpan(startDate, endDate);
        }

        private DateTime GetDateTimeFromMatch(Match m)
        {
            // The date is dropped: the time of day is placed on one fixed day, so spans depend
            // only on hour, minute and second.
            return new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, DateTime.MinValue.Day,
                Convert.ToInt32(m.Groups["Hour"].Value), Convert.ToInt32(m.Groups["Minute"].Value),
                Convert.ToInt32(m.Groups["Second"].Value));
        }

        private TimeSpan CalculateSpan(DateTime start, DateTime end)
        {
            // An end earlier than its start is taken to fall on the next day; e.g. 23:50:00 to
            // 00:10:00 gives 20 minutes rather than a negative span.
            if (end < start)
            {
                end = end.AddDays(1);
            }
            return (end - start);
        }
        
        /// <summary>
        /// Resets every field so a reused instance starts from zero.
        /// </summary>
        private void Clear()
        {
            m_Result = TimeSpan.Zero;

            m_ImportStartedEntry = null;
            m_LastImportedEntry = null;
            m_LastLogEntry = null;

            m_FirstLogEntry = null;
            m_ImportEndedWithoutImportStarted = null;

            m_ExistsImportedOrFailed = false;
        }
    }
}
