using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using RallaRen.Longitude.PreviewChecker.BLL.DataProviders;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders
{
    /// <summary>
    /// Searches conversion log files line by line for the document, using an exact match or the
    /// alternate URL mappings.
    /// </summary>
    internal class ConversionLogReferenceFinder : BaseReferenceFinder
    {
        // [14:46:28] The URL <file>.msg was converted here: <document url>
        private readonly Regex m_LogMessageRegex =
            new Regex("^\\[(?<timestamp>[\\d]{1,2}:[\\d]{1,2}:[\\d]{1,2})\\]\\s*(?<message>[^$]+)$",
                      RegexOptions.Singleline);

        //Longitude-20120821.txt
        private readonly Regex m_LogFileRegex =
            new Regex("(?<year>[\\d]{2})(?<month>[\\d]{2})(?<day>[\\d]{2})",
                      RegexOptions.Singleline);
        /// <summary>
        /// Logger instance.
        /// </summary>
        private readonly ILog m_Logger;

        /// <summary>
        /// Instance of class that helps to get conversion log files.
        /// </summary>
        private readonly ILogProvider m_LogProvider;

        /// <summary>
        /// Url mappings container.
        /// </summary>
        private readonly IAlternateUrlMappingsContainer m_UrlMappingsContainer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConversionLogReferenceFinder"/> class.
        /// </summary>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="urlMappingsContainer">The url mappings container.</param>
        public ConversionLogReferenceFinder(ILogProvider logProvider, IAlternateUrlMappingsContainer urlMappingsContainer)
        {
            m_Logger = LogManager.GetLogger(GetType());
            m_LogProvider = logProvider;
            m_UrlMappingsContainer = urlMappingsContainer;
        }

        /// <summary>
        /// Searches the references of the given document.
        /// </summary>
        /// <param name="request">Document search request</param>
        /// <returns>
        /// Returns the list of references to this document. Each reference is found in log files by the means of this IReferenceFinder.
        /// </returns>
        public override List<DocumentReference> SearchReference(ReferenceSearchRequest request)
        {
            var conversionLogsReferences = new List<DocumentReference>();

            // searching conversion logs
            OnMessage(new ReferenceNotificationEventArgs("Started searching conversion logs"));
            // If there is no provider, this returns an empty list instead of throwing.
            if (m_LogProvider != null)
            {
                var conversionLogs = m_LogProvider.GetLogFiles();
                foreach (string logFile in conversionLogs)
                {
                    // saerch the file
                    conversionLogsReferences.AddRange(SearchReferenceInFile(logFile, request));

                    // if we are not finding all references, we can stop now.
                    if (conversionLogsReferences.Count > 0 && !request.FindAllReferences)
                    {
                        // Stops after the first file that has any hit. The provider's file order
                        // therefore decides which file's references are returned.
                        break;
                    }
                }
            }
            else
            {
                m_Logger.Warn("LogProvider is not set");
            }
            OnMessage(new ReferenceNotificationEventArgs("Finished searching conversion logs"));

            return conversionLogsReferences;
        }

        /// <summary>
        /// Searches the references in a single log file.
        /// </summary>
        /// <param name="fileName">Path to log file that should be searched</param>
        /// <param name="request">Document search request</param>
        /// <returns>
        /// Returns the list of references in the given log file to this document. 
        /// Each reference in found by the means of this IReferenceFinder.
        /// </returns>
        private List<DocumentReference> SearchReferenceInFile(string fileName, ReferenceSearchRequest request)
        {
            var references = new List<DocumentReference>();
            // Falls back to today when the file name carries no date.
            DateTime logDate = DateTime.Today;
            Match logDateMatch = m_LogFileRegex.Match(Path.GetFileNameWithoutExtension(fileName));
            if (logDateMatch.Success &&
                logDateMatch.Groups["year"].Success && logDateMatch.Groups["month"].Success && logDateMatch.Groups["day"].Success)
            {
                // The regex matches the first six digits in the name. For "Longitude-20120821"
                // that gives "20","12","08", which is read as year 2020, month 12, day 8. A month
                // or day out of range throws, and nothing in this method catches that.
                logDate = new DateTime(Int32.Parse(logDateMatch.Groups["year"].Value) + 2000, Int32.Parse(logDateMatch.Groups["month"].Value), Int32.Parse(logDateMatch.Groups["day"].Value));
            }

            // FileShare.ReadWrite lets the file be read while the service is still writing to it.
            using (FileStream traceFileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                OnMessage(new ReferenceNotificationEventArgs(string.Format("Searching log file {0}", fileName)));

                var sr = new StreamReader(traceFileStream, true);
                string inputLine;
                while ((inputLine = sr.ReadLine()) != null)
                {
                    // extract reference 
                    DocumentReference item = ExtractReference(inputLine, request);

                    if (item != null)
                    {
                        // Combines the date taken from the file name with the time taken from the
                        // line. A line without a parsed time gets midnight of that date.
                        item.Timestamp = logDate.Date + item.Timestamp.TimeOfDay;
                        references.Add(item);
                        OnMessage(new ReferenceNotificationEventArgs(item,
                                                                     string.Format("Found document {0} in file {1}",
                                                                                   item.DocumentUri, fileName)));
                    }
                }
            }

            return references;
        }

        /// <summary>
        /// Extracts the reference from the log entry.
        /// </summary>
        /// <param name="textToSearch">Log entry to analyze</param>
        /// <param name="request">Document search request</param>
        /// <returns>
        /// Reference to document extracted from the log entry.
        /// </returns>
        private DocumentReference ExtractReference(string textToSearch, ReferenceSearchRequest request)
        {
            // Any exception during matching or parsing is swallowed, and the line yields no
            // reference.
            DocumentReference item = null;
            try
            {
                // first, we'll do the exact match detection. 
                var compareResult = UriComparer.GetMatch(request.DocumentUri, textToSearch);
                if (UriComparer.FoundByExactMatch(compareResult.MatchType))
                {
                    m_Logger.Debug("Document found by exact match");
                    item = CreateDocumentReference(textToSearch, compareResult);
                }
                else
                {
                    // Next, we'll do the url mappings match
                    compareResult = UriComparer.GetMatch(request.DocumentUri, textToSearch, m_UrlMappingsContainer);
                    if (compareResult.MatchType != UriMatchType.None)
                    {
                        item = CreateDocumentReference(textToSearch, compareResult);
                    }
                }

                if (item != null)
                {
                    string message = string.Empty;
                    Match match = m_LogMessageRegex.Match(textToSearch);

                    if(match.Success)
                    {
                        DateTime timestamp;
                        if(match.Groups["timestamp"].Success && DateTime.TryParseExact(match.Groups["timestamp"].Value, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out timestamp))
                        {
                            item.Timestamp = timestamp;
                        }
                        if(match.Groups["message"].Success)
                        {
                            message = match.Groups["message"].Value;
                        }
                    }
                    // A line whose message ends with "imported" is a success. The check is
                    // case-insensitive.
                    if (message.EndsWith("imported", true, CultureInfo.InvariantCulture))
                    {
                        item.Status = ReferenceStatus.Success;
                    }
                    // If the error message contains our document, and it contains the word failed after our document, it failed
                    else if (message.IndexOf("failed", message.IndexOf(item.DocumentUri, StringComparison.InvariantCultureIgnoreCase) + item.DocumentUri.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        item.Status = ReferenceStatus.Error;
                    }
                }
            }
            catch
            {
            }

            return item;
        }

        /// <summary>
        /// Creates the document reference.
        /// </summary>
        /// <param name="textToSearch">The text to search.</param>
        /// <param name="compareResult">The compare result.</param>
        /// <returns></returns>
        private DocumentReference CreateDocumentReference(string textToSearch, UriCompareResult compareResult)
        {
            // A new reference starts as Info and only becomes Success or Error when the message
            // wording says so.
            return new DocumentReference
                       {
                           DocumentUri = compareResult.MatchedUri, 
                           MatchType = compareResult.MatchType, 
                           Source = ReferenceSource.ConversionLog,
                           ReferenceText = textToSearch,
                           Status = ReferenceStatus.Info
                       };
        }
    }
}
