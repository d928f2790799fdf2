/*
 * Looks for the requested URI in the XML files the indexer plugin leaves in a temp folder, reading
 * the first DocumentUrl element of each file the log provider lists. Each file yields at most one
 * reference, stamped with the file's creation time. An exact URI match is preferred; otherwise the
 * match found with alternate URL mappings is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using RallaRen.Longitude.PreviewChecker.BLL.DataProviders;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders
{
    /// <summary>
    /// Finder implementation that searches document with requested URI in the temp folder where Longitude search indexer plugin doing indexing
    /// </summary>
    internal class TempFolderReferenceFinder : BaseReferenceFinder
    {
        private const string DocumentUrlLogFileElement = "DocumentUrl";

        private readonly ILog m_Logger;
        private readonly ILogProvider m_LogProvider;
        private readonly IAlternateUrlMappingsContainer m_UrlMappingsContainer;

        public TempFolderReferenceFinder(ILogProvider logProvider, IAlternateUrlMappingsContainer urlMappingsContainer)
        {
            m_Logger = LogManager.GetLogger(GetType());
            m_LogProvider = logProvider;
            m_UrlMappingsContainer = urlMappingsContainer;
        }

        public override List<DocumentReference> SearchReference(ReferenceSearchRequest request)
        {
            OnMessage(new ReferenceNotificationEventArgs("Searching in Temp folder"));
            List<DocumentReference> references = new List<DocumentReference>();

            if (m_LogProvider != null)
            {
                string[] fiList = m_LogProvider.GetLogFiles();

                m_Logger.InfoFormat("Found {0} xml files", fiList.Length);

                foreach (string fileName in fiList)
                {
                    OnMessage(new ReferenceNotificationEventArgs(string.Format("Searching in Temp folder file {0}", fileName)));

                    DocumentReference reference = SearchReferenceInXmlFile(fileName, request);

                    if (reference != null)
                    {
                        m_Logger.InfoFormat("Found reference with url: {0}", reference.DocumentUri);
                        references.Add(reference);
                    }

                    // The stop check runs after every file, so with FindAllReferences false the
                    // loop ends at the first file that produced a reference.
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

            OnMessage(new ReferenceNotificationEventArgs("Finished searching temp folder logs"));

            return references;
        }

        /// <summary>
        /// Returns null when the URL doesn't match or when the file can't be read or parsed; such
        /// failures are logged per file and don't stop the search of the other files.
        /// </summary>
        private DocumentReference SearchReferenceInXmlFile(string fileName, ReferenceSearchRequest request)
        {
            FileInfo fileInfo = new FileInfo(fileName);

            try
            {
                // The file is opened so that other processes may still write or delete it
                // meanwhile; external resources are not resolved and DTDs are skipped.
                using (XmlReader xmlReader = new XmlTextReader(fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) { XmlResolver = null, DtdProcessing = DtdProcessing.Ignore })
                {
                    // Only the first DocumentUrl element is read. If none exists, ReadToFollowing
                    // leaves the reader at the end of the file and the next read throws, which the
                    // catch logs before returning null.
                    xmlReader.ReadToFollowing(DocumentUrlLogFileElement);
                    string documentUrl = xmlReader.ReadElementContentAsString();

                    //first try to find precisely
                    UriCompareResult compareResult = UriComparer.GetMatch(request.DocumentUri, documentUrl);

                    // The exact match without mappings is tried first, so a direct hit is reported
                    // with its own match type before alternate mappings are considered.
                    if (UriComparer.FoundByExactMatch(compareResult.MatchType))
                    {
                        return CreateDocumentReference(documentUrl, fileInfo, compareResult);
                    }

                    //and then try a full previewing algorithm
                    compareResult = UriComparer.GetMatch(request.DocumentUri, documentUrl, m_UrlMappingsContainer);

                    if (compareResult.MatchType != UriMatchType.None)
                    {
                        return CreateDocumentReference(documentUrl, fileInfo, compareResult);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error(String.Format("XML file {0} parsing failed", fileInfo.Name), ex);
            }

            return null;
        }

        private DocumentReference CreateDocumentReference(string textToSearch, FileInfo fileInfo, UriCompareResult result)
        {
            // Temp-folder hits are always reported as Success, with the file's creation time as
            // the timestamp.
            return new DocumentReference
                   {
                       DocumentUri = result.MatchedUri,
                       MatchType = result.MatchType,
                       ReferenceText = textToSearch,
                       Source = ReferenceSource.TempFolder,
                       Status = ReferenceStatus.Success,
                       Timestamp = fileInfo.CreationTime
                   };
        }
    }
}
