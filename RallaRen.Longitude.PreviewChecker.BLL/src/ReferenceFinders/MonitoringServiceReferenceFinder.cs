/*
 * Scans SharePoint monitoring service log files line by line for entries that refer to the
 * requested document URI and produces a reference for each matching line. The file name in each
 * line is parsed into a session id and a file id, which are resolved to a real document path
 * through session document lists from the index reader. That path is tried for an exact match
 * before the raw line is matched with alternate URL mappings. Matched lines take their timestamp
 * and a Success or Error status from the log message, and the session table is cached in instance
 * fields across lines, files and searches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using RallaRen.Longitude.PreviewChecker.BLL.DataProviders;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using RallaRen.Longitude.SharepointProvider;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders
{
    /// <summary>
    /// Finder implementation that parses all log files containing sharepoint monitoring service logs.
    /// </summary>
    internal class MonitoringServiceReferenceFinder : BaseReferenceFinder
    {
        /// <summary>
        /// Parses a log line into date, time and message. The separator before the message is an en
        /// dash between whitespace, not a hyphen, and because the preceding .* is greedy, the
        /// message is the text after the last such separator.
        /// </summary>
        private readonly Regex m_LogRegex = new Regex(@"^(?<date>\d{4}-\d{2}-\d{2})\s+(?<time>\d{2}:\d{2}:\d{2}).*\s–\s(?<message>.*)$",
            RegexOptions.Singleline);

        /// <summary>
        /// Captures the file name after the first "to " in the line, ending at the last " in", or,
        /// when the line ends with a period, just before that period; the period alternative wins
        /// there because it allows the longer capture.
        /// </summary>
        private readonly Regex m_FileNameRegex = new Regex(@"to\s(?<name>.*)(\sin|\.$)", RegexOptions.Singleline);

        private readonly ILog m_Logger;
        private readonly ILogProvider m_LogProvider;
        private readonly IIndexReader m_IndexReader;
        /// <summary>
        /// Session id of the cached m_SessionDocuments table; the table is fetched again only when
        /// a parsed session id differs from this value.
        /// </summary>
        private int m_CurrentSessionId;
        private DataTable m_SessionDocuments;
        private readonly IAlternateUrlMappingsContainer m_UrlMappingsContainer;

        public MonitoringServiceReferenceFinder(ILogProvider logProvider, IIndexReader indexReader, IAlternateUrlMappingsContainer urlMappingsContainer)
        {
            m_Logger = LogManager.GetLogger(GetType());
            m_LogProvider = logProvider;
            m_IndexReader = indexReader;
            m_UrlMappingsContainer = urlMappingsContainer;
        }

        /// <summary>
        /// Searches files in the order the log provider returns them. Every match within a file is
        /// kept, but unless FindAllReferences is set, the search stops after the first file that
        /// yields any reference.
        /// </summary>
        public override List<DocumentReference> SearchReference(ReferenceSearchRequest request)
        {
            List<DocumentReference> references = new List<DocumentReference>();

            OnMessage(new ReferenceNotificationEventArgs("Started searching monitoring service logs"));

            if (m_LogProvider != null)
            {
                foreach (string logFilePath in m_LogProvider.GetLogFiles())
                {
                    references.AddRange(SearchReferenceInFile(logFilePath, request));

                    if (references.Count > 0 && !request.FindAllReferences)
                    {
                        break;
                    }
                }
            }
            else
            {
                m_Logger.Warn("LogProvider is not set");
            }

            OnMessage(new ReferenceNotificationEventArgs("Finished searching monitoring service logs"));

            return references;
        }

        private IEnumerable<DocumentReference> SearchReferenceInFile(string fileName, ReferenceSearchRequest request)
        {
            List<DocumentReference> references = new List<DocumentReference>();

            //using streams no to lock monitoring service logs files and adding ability to read it during monitoring service logging
            using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                OnMessage(new ReferenceNotificationEventArgs(String.Format("Searching log file {0}", fileName)));

                StreamReader reader = new StreamReader(stream);
                string str;

                // Each line is examined on its own, and every matching line adds its own
                // reference, so one file can contribute several.
                while ((str = reader.ReadLine()) != null)
                {
                    DocumentReference reference = ExtractReference(str, request);

                    if (reference != null)
                    {
                        references.Add(reference);
                        OnMessage(new ReferenceNotificationEventArgs(reference, String.Format("Found document {0} in file {1}", reference.DocumentUri, fileName)));
                    }
                }

            }

            return references;
        }

        /// <summary>
        /// Returns null for a line that matches nothing. Exceptions are logged and swallowed; if
        /// one occurs after the reference was created, that reference is still returned without its
        /// timestamp or status update.
        /// </summary>
        private DocumentReference ExtractReference(string textToSearch, ReferenceSearchRequest request)
        {
            DocumentReference result = null;

            string correctPath = GetCorrectPath(textToSearch);

            try
            {
                if (!string.IsNullOrEmpty(correctPath))
                {
                    //first try to find precisely
                    UriCompareResult compareResult = UriComparer.GetMatch(request.DocumentUri, correctPath);

                    // Only an exact match against the restored path is accepted here; a weaker
                    // match falls through to matching the whole log line with alternate mappings.
                    if (UriComparer.FoundByExactMatch(compareResult.MatchType))
                    {
                        m_Logger.Debug("Document found by exact match");
                        result = CreateDocumentReference(textToSearch, compareResult);
                    }
                    else
                    {
                        //and then try a full previewing algorithm
                        compareResult = UriComparer.GetMatch(request.DocumentUri, textToSearch, m_UrlMappingsContainer);

                        if (compareResult.MatchType != UriMatchType.None)
                        {
                            result = CreateDocumentReference(textToSearch, compareResult);
                        }
                    }
                }
                else
                {
                    //no path restored, so use the full previewing algorithm on the log text
                    UriCompareResult compareResult = UriComparer.GetMatch(request.DocumentUri, textToSearch, m_UrlMappingsContainer);

                    if (compareResult.MatchType != UriMatchType.None)
                    {
                        result = CreateDocumentReference(textToSearch, compareResult);
                    }
                }

                if (result != null)
                {
                    string status = string.Empty;

                    Match logMatch = m_LogRegex.Match(textToSearch);

                    DateTime parsedDate;
                    // The timestamp is set only when the date and time both parse in the invariant
                    // "yyyy-MM-dd HH:mm:ss" form; otherwise it keeps its default.
                    if (logMatch.Success && logMatch.Groups["date"].Success && logMatch.Groups["time"].Success
                        && DateTime.TryParseExact(logMatch.Groups["date"].Value + " " + logMatch.Groups["time"].Value,
                            "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out parsedDate))
                    {
                        result.Timestamp = parsedDate;
                    }

                    if (logMatch.Groups["message"].Success)
                    {
                        status = logMatch.Groups["message"].Value;
                    }

                    // The status starts as Info from CreateDocumentReference. "copied" is checked
                    // before "error", so a message containing both words counts as Success, and a
                    // message with neither stays Info.
                    if (!String.IsNullOrEmpty(status))
                    {
                        if (status.IndexOf("copied", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            result.Status = ReferenceStatus.Success;
                        }
                        else if (status.IndexOf("error", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            result.Status = ReferenceStatus.Error;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error(null, ex);
            }

            return result;
        }

        /// <summary>
        /// Workaround for long path issue. Trying to restore path by session id and file identifier.
        /// </summary>
        /// <param name="textToSearch">text where path was extracted from.</param>
        /// <returns></returns>
        private string GetCorrectPath(string textToSearch)
        {
            string correctPath = null;

            // Returns null when the line has no "to ..." file name, when parsing fails, or when
            // the session table has no row for the file id; the caller then matches the raw line
            // instead.
            Match fileNameMatch = m_FileNameRegex.Match(textToSearch);

            if (fileNameMatch.Success && fileNameMatch.Groups["name"].Success)
            {
                m_Logger.DebugFormat("Filename: {0}", fileNameMatch.Groups["name"].Value);

                try
                {
                    int sessionId;
                    Guid fileId;
                    string dummy;

                    // If ParseFileName throws, the error is logged and no path is restored.
                    BaseFileDocument.ParseFileName(fileNameMatch.Groups["name"].Value, out sessionId, out fileId, out dummy);

                    if (m_CurrentSessionId != sessionId)
                    {
                        m_CurrentSessionId = sessionId;
                        m_SessionDocuments = m_IndexReader.GetDocumentsBySessionID(m_CurrentSessionId);
                        m_Logger.DebugFormat("Received {0} documents", m_SessionDocuments.Rows.Count);
                    }

                    // The doubled braces in the format string emit literal braces around the
                    // Guid's hyphenated text in the filter expression.
                    DataRow[] rows = m_SessionDocuments.Select(String.Format("LongitudeIdentifier = '{{{0}}}'", fileId));

                    if (rows.Length > 0)
                    {
                        // Takes the second column of the first matching row as the document path.
                        correctPath = rows[0][1].ToString();
                        m_Logger.InfoFormat("Correct path for {0} is {1}", fileNameMatch.Groups["name"].Value, correctPath);
                    }
                }
                catch (Exception ex)
                {
                    m_Logger.Error("Unable to extract file name from: " + fileNameMatch.Groups["name"].Value, ex);
                }
            }

            return correctPath;
        }

        private DocumentReference CreateDocumentReference(string textToSearch, UriCompareResult compareResult)
        {
            // Log-based references start with Info status and no timestamp; ExtractReference
            // refines both from the line.
            return new DocumentReference
                   {
                       DocumentUri = compareResult.MatchedUri,
                       MatchType = compareResult.MatchType,
                       Source = ReferenceSource.SpsMonitoringServiceLog,
                       ReferenceText = textToSearch,
                       Status = ReferenceStatus.Info
                   };
        }
    }
}
