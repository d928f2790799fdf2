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
    /// Searches FastProxy Service log files line by line for the document, using an exact match or
    /// the alternate URL mappings.
    /// </summary>
    internal class FastProxyServiceReferenceFinder : BaseReferenceFinder
    {
        //2013-08-21 16:07:03,564 [42] ERROR Longitude:FastProxy.AppProxy - Longitude IMS message processing threw exception, message discarded. Exception: Unable to convert object '<document url>'
        private readonly Regex m_LogRegex =
            new Regex("^(?<date>\\d{4}-\\d{2}-\\d{2})\\s+(?<time>\\d{2}:\\d{2}:\\d{2}).*\\s–\\s(?<message>.*)$",
                      RegexOptions.Singleline);
        /// <summary>
        /// Logger instance.
        /// </summary>
        private readonly ILog m_Logger;

        /// <summary>
        /// Instance of class that helps to get FastProxy Service log files.
        /// </summary>
        private readonly ILogProvider m_LogProvider;

        /// <summary>
        /// Url mappings container.
        /// </summary>
        private readonly IAlternateUrlMappingsContainer m_UrlMappingsContainer;

        /// <summary>
        /// Initializes a new instance of the <see cref="FastProxyServiceReferenceFinder"/> class.
        /// </summary>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="urlMappingsContainer">The url mappings container.</param>
        public FastProxyServiceReferenceFinder(ILogProvider logProvider, IAlternateUrlMappingsContainer urlMappingsContainer)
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
            var references = new List<DocumentReference>();

            // searching traces
            OnMessage(new ReferenceNotificationEventArgs("Started searching fast proxy service logs"));
            if (m_LogProvider != null)
            {
                var files = m_LogProvider.GetLogFiles();
                foreach (string file in files)
                {
                    // saerch the file
                    references.AddRange(SearchReferenceInFile(file, request));

                    // if we are not finding all references, we can stop now.
                    if (references.Count > 0 && !request.FindAllReferences)
                    {
                        // Stops after the first file that has any hit, unless all references were
                        // requested.
                        break;
                    }
                }
            }
            else
            {
                m_Logger.Warn("LogProvider is not set");
            }
            OnMessage(new ReferenceNotificationEventArgs("Finished searching fast proxy service logs"));

            return references;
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
        private IEnumerable<DocumentReference> SearchReferenceInFile(string fileName, ReferenceSearchRequest request)
        {
            var references = new List<DocumentReference>();
            // FileShare.ReadWrite allows reading logs that the service still has open.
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
        /// Extracts the reference from the trace entry.
        /// </summary>
        /// <param name="textToSearch">Trace entry to analyze</param>
        /// <param name="request">Document search request</param>
        /// <returns>
        /// Reference to document extracted from trace entry.
        /// </returns>
        private DocumentReference ExtractReference(string textToSearch, ReferenceSearchRequest request)
        {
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
                    Match match = m_LogRegex.Match(textToSearch);

                    DateTime timestamp;
                    // The date and time come from the line itself. If they do not parse, the
                    // timestamp is left as the default.
                    if(match.Success && match.Groups["date"].Success && match.Groups["time"].Success && DateTime.TryParseExact(match.Groups["date"].Value + " " + match.Groups["time"].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out timestamp))
                    {
                        item.Timestamp = timestamp;
                    }
                    // When the regex fails, the group is not Success, so the message stays empty
                    // and the status stays Info.
                    if (match.Groups["message"].Success)
                    {
                        message = match.Groups["message"].Value;
                    }
                    if (!string.IsNullOrEmpty(message))
                    {
                        // "successfully" is checked first, so a line that contains both it and
                        // "exception" counts as success.
                        if (message.IndexOf("successfully", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            item.Status =  ReferenceStatus.Success;
                        }
                        else if (message.IndexOf("discarded", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                 message.IndexOf("exception", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            item.Status =  ReferenceStatus.Error;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the line yields no reference, so one bad line does not
                // stop the file scan.
                m_Logger.Error(null, ex);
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
            return new DocumentReference
                       {
                           DocumentUri = compareResult.MatchedUri, 
                           MatchType = compareResult.MatchType, 
                           Source = ReferenceSource.FastProxyServiceLog,
                           ReferenceText = textToSearch,
                           Status = ReferenceStatus.Info
                       };
        }
    }
}
