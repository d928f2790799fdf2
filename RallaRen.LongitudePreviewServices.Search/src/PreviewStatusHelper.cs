/*
 * Decides how each search result's preview is served: static, generated on the fly, queued or
 * excluded. Initialize must run first, since both status methods use the logger and rule processor
 * it sets up. The list overload maps each result URL to its index URL and loads the matching
 * processed-document rows. It then deletes outdated on-demand previews and hands the second
 * overload a query result keyed by original URLs. That overload decides per document from a
 * metadata override, the stored status and the matched rule.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using RallaRen.LongitudePreviewServices.CommonInterfaces;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.Longitude.Common.AlternateMapping;
using RallaRen.Longitude.Logging;
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.ImportRules;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using Rule = RallaRen.Library.Entities.Rule;

namespace RallaRen.LongitudePreviewServices.Search
{
    public class PreviewStatusHelper : IPreviewStatusHelper
    {
        #region Fields

        private ILongitudeLog m_Logger;
        private RuleProcessor m_RuleProcessor;
        private IConfigurationManager _configurationManager;
        private IProcessedDocumentsRepository _processedDocumentsRepository;
        private IDeletePreviewService m_DeletePreviewService;
        private readonly object m_Sync = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the Preview Status Helper.
        /// </summary>
        public PreviewStatusHelper()
        {
        }

        /// <summary>
        /// Requires a UnityContainerLoader, because the interface is cast to it and its members are
        /// read directly. The logger is taken before the try so that the catch can use it. A later
        /// failure is logged and not rethrown, so fields not yet assigned at that point stay null.
        /// </summary>
        public void Initialize(IUnityContainerLoader unityContainer)
        {
            var container = unityContainer as UnityContainerLoader;
            m_Logger = container.LogManager.GetLogger(typeof(PreviewStatusHelper));
            try
            {
                _configurationManager = container.ConfigurationManager;
                _processedDocumentsRepository = container.ProcessedDocumentsRepository;
                m_DeletePreviewService = container.DeletePreviewService;

                var connectionStringProvider = container.ConfigurationConnectionStringProvider;

                IRulesRepository rulesRepository = new ImportRulesRepository(connectionStringProvider);
                var importRuleService = new ImportRuleService(rulesRepository);
                IPreviewDatabaseService previewDatabaseService = new PreviewDatabaseService(
                    new PreviewDatabasesRepository(connectionStringProvider),
                    new ProcessedDocumentsRepository(
                        connectionStringProvider,
                        container.LogManager),
                    rulesRepository,
                    container.ConfigurationSettings);

                var filtersSettingsService = new FilterSettingsService(
                    new FilterSettingsRepository(connectionStringProvider));

                // The rule processor is constructed inside the delegate passed to the security
                // provider's RunWithElevatedPrivileges, not directly here.
                container.SecurityProvider.RunWithElevatedPrivileges(() =>
                {
                    m_RuleProcessor = new RuleProcessor(
                        previewDatabaseService,
                        importRuleService,
                        filtersSettingsService);
                });
                m_Logger.Debug("PreviewStatusHelper", "RuleProcessor was created");
            }
            catch (Exception ex)
            {
                m_Logger.Error("LongitudeCoreResultsWebPart", "Couldn't initiate the rule processor", ex);
            }
        }

        public Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> docInfo)
        {
            m_Logger.Debug("PreviewStatusHelper", "Receiving of document information from database. Doc infos: " + (docInfo == null ? "<null>" : docInfo.Count.ToString()));

            // The code below reads the result of GetIndexUrls by position. It takes it to hold one
            // index URL per original URL, in the same order, because this method and
            // CleanUpOldOnDemandPreviews each look up one list by an index found in the other.
            var alternateMappingManager = new AlternateMappingManager(ConfigurationStorageFactory.GetInstance(_configurationManager.LongitudeDatabaseConnectionString));
            var originalUrls = docInfo.Select(d => d.Url).ToList();
            var longitudeIdentifiers = alternateMappingManager.GetIndexUrls(originalUrls);

            var longitudeIdentifiersXml = GetLongitudeIdentifiersXml(longitudeIdentifiers);
            var documentInformationFromDB = _processedDocumentsRepository.GetProcessedDocumentsById(longitudeIdentifiersXml);

            m_Logger.Debug("PreviewStatusHelper", "Document information was received");
            m_Logger.Debug("PreviewStatusHelper", $"Retrieved {documentInformationFromDB.Count} entries from ProcessedDocuments table.");

            // This runs before the query result is built because it marks deleted previews Invalid
            // on these same row objects. The loop below copies that status, so the second overload
            // treats those documents as lacking a preview and follows their rule.
            CleanUpOldOnDemandPreviews(docInfo, documentInformationFromDB, longitudeIdentifiers);

            var queryResult = new DocumentsInformationQueryResult();
            
            foreach (var document in documentInformationFromDB)
            {
                var docURL = document.DocumentUri;
                // A row stored under an index URL that is not itself an original URL is keyed back
                // to the original at the same position, because the second overload looks
                // documents up by original URL. Example: originals ["a"] and index URLs ["b"]; row
                // "b" is added as "a". With repeated index URLs, IndexOf picks the first.
                if (!originalUrls.Contains(docURL) && longitudeIdentifiers.Contains(docURL))
                {
                    docURL = originalUrls[longitudeIdentifiers.IndexOf(docURL)];
                }

                queryResult.AddKeyConcept(
                    docURL,
                    String.Empty,
                    0,
                    0,
                    document.ProcessedDocumentId,
                    (DocumentStatus)(byte)document.DocumentStatus);

                m_Logger.Debug(
                    "PreviewStatusHelper",
                    $"Added document data from the storage: DocumentUri='{docURL}', ProcessedDocumentId={document.ProcessedDocumentId}, DocumentStatus={document.DocumentStatus}.");
            }

            return GetPreviewsStatuses(docInfo, queryResult);
        }

        /// <summary>
        /// The checks run in a fixed order. A PreviewStatusValue override wins over everything
        /// else. Otherwise, a document missing from documentsInformation or marked Invalid follows
        /// its rule. A present, valid document is served static unless its rule excludes it.
        /// </summary>
        public Dictionary<string, ActionType> GetPreviewsStatuses(
            IEnumerable<DocumentInformation> docInfo,
            DocumentsInformationQueryResult documentsInformation)
        {
            m_Logger.Debug("PreviewStatusHelper", "Receiving of document preview status");

            var docsPreviewsStatus = new Dictionary<string, ActionType>();
            foreach (var info in docInfo)
            {
                m_Logger.Debug("GetPreviewsStatuses", $"processing {info}");
                ActionType docPreviewStatus;
                var metadata = info.GetPropertiesDictionary();
                Rule previewRule = m_RuleProcessor.GetRule(info.Url, metadata);

                // The override applies only when the metadata has the key and the value is not -1.
                // The key with -1 falls through to the stored status.
                bool hasValueSetAtUrl = metadata.ContainsKey("PreviewStatusValue");

                if (hasValueSetAtUrl && (info.PreviewStatusValue != -1))
                {
                    m_Logger.Debug($"Document '{info.Url}' had Preview Status overwritten with '{info.PreviewStatusValue}'");
                    // Override values map as follows: 0 gives static, 1 gives exclude, and any
                    // other value, such as 2 or 7, gives generate on the fly.
                    if(info.PreviewStatusValue == 0) //static
                    {
                        //We want to use cached static content rather than attempt to exclude this document
                        m_Logger.Debug($"PreviewStatusValue {info.PreviewStatusValue} detected, previous value was {previewRule.Action} for document {info.Url}");
                        docPreviewStatus = ActionType.IndexedStaticDocuments;
                    }
                    else if(info.PreviewStatusValue == 1) //Exclude
                    {
                        m_Logger.Debug($"PreviewStatusValue {info.PreviewStatusValue} detected, previous value was {previewRule.Action}. Rule processor returns ignore document for {info.Url}");
                        docPreviewStatus = ActionType.Exclude;
                        
                    }
                    else //on-demand
                    {
                        m_Logger.Debug($"PreviewStatusValue {info.PreviewStatusValue} detected, previous value was {previewRule.Action}. Rule processor returns generate on the fly for {info.Url}");
                        docPreviewStatus = ActionType.GenerateOnTheFly;
                    }
                    
                }
                else if (!documentsInformation.DocumentExists(info.Url) || documentsInformation.GetDocumentStatus(info.Url) == DocumentStatus.Invalid)
                {
                    m_Logger.Debug($"{info.Url} is not valid or not exists");
                    if (m_RuleProcessor != null && previewRule != null && previewRule.Action == ActionType.GenerateOnTheFly)
                    {
                        m_Logger.Debug($"Rule processor returns generate on the fly for {info.Url}");
                        docPreviewStatus = ActionType.GenerateOnTheFly;
                    }
                    else if (m_RuleProcessor != null && previewRule != null && previewRule.Action == ActionType.IndexedStaticDocuments)
                    {
                        m_Logger.Debug($"Queued preview generation for {info.Url}");
                        docPreviewStatus = ActionType.QueuedPreview;
                    }
                    else
                    {
                        m_Logger.Debug($"Rule processor returns ignore for {info.Url}");
                        docPreviewStatus = ActionType.Exclude;
                    }
                }
                else
                {
                    m_Logger.Debug($"{info.Url} exists");
                    // A present row is served static only when its status is OK and its rule does
                    // not exclude it. Any other stored status excludes the document.
                    if(previewRule.Action == ActionType.Exclude)
                    {
                        m_Logger.Debug($"Rule processor returns ignore for {info.Url}");
                        docPreviewStatus = ActionType.Exclude;
                    }
                    else if(documentsInformation.GetDocumentStatus(info.Url) == DocumentStatus.OK)
                    {
                        m_Logger.Debug($"{info.Url} is valid");
                        docPreviewStatus = ActionType.IndexedStaticDocuments;
                    }
                    else
                    {
                        m_Logger.Debug($"{info.Url} is invalid");
                        docPreviewStatus = ActionType.Exclude;
                    }
                }

                // For a URL that appears more than once in docInfo, the decision made for its
                // first occurrence is kept.
                if (!docsPreviewsStatus.ContainsKey(info.Url))
                {
                    docsPreviewsStatus.Add(info.Url, docPreviewStatus);
                }
            }

            m_Logger.Debug("PreviewStatusHelper", "Document preview status was received");
            return docsPreviewsStatus;
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Builds a ROOT element with one ID element per identifier, held in the URL attribute.
        /// PrependChild puts each new element first, so the order is reversed: ["x","y"] gives
        /// &lt;ROOT&gt;&lt;ID URL="y" /&gt;&lt;ID URL="x" /&gt;&lt;/ROOT&gt;. An empty list gives
        /// &lt;ROOT /&gt;.
        /// </summary>
        private static string GetLongitudeIdentifiersXml(IEnumerable<string> ids)
        {
            var xmlDocument = new XmlDocument();
            var xmlElement = xmlDocument.CreateElement("ROOT");
            xmlDocument.AppendChild(xmlElement);

            foreach (var docInfo in ids)
            {
                var element = xmlDocument.CreateElement("ID");
                element.SetAttribute("URL", docInfo);
                xmlDocument.DocumentElement.PrependChild(element);
            }
            
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// A preview is deleted only when its row is OK, the rule says generate on the fly, and the
        /// document changed after the row's LastModifiedTime. The row object is then set to Invalid
        /// in memory so that the caller sees the change.
        /// </summary>
        private void CleanUpOldOnDemandPreviews(
            List<DocumentInformation> documentsInformation,
            List<ProcessedDocument> processedDocuments,
            List<string> indexUrls)
        {
            m_Logger.Debug("PreviewStatusHelper", "Starting CleanUpOldOnDemandPreviews.");
            foreach (var docInfo in documentsInformation)
            {
                var metadata = docInfo.GetPropertiesDictionary();
                var previewRule = m_RuleProcessor.GetRule(docInfo.Url, metadata);
                // The index URL comes from the document's own position. IndexOf returns the first
                // equal item, so a repeated document reuses the first one's index URL.
                var indexUrl = indexUrls[documentsInformation.IndexOf(docInfo)];
                // The first row matching either the original URL or the index URL is used. If none
                // matches, the document is left alone.
                var processedDocument = processedDocuments.FirstOrDefault(p => p.DocumentUri == docInfo.Url || p.DocumentUri == indexUrl);

                m_Logger.Debug(
                    "PreviewStatusHelper",
                    $"Calling CleanUpOldOnDemandPreviews for document URL: '{docInfo.Url}', LastModified: '{docInfo.LastModified.ToUniversalTime()}' and default rule: '{previewRule.Action}'");

                if (processedDocument != null)
                {
                    m_Logger.Debug(
                        "PreviewStatusHelper",
                        $"Found processed document with URL: '{processedDocument.DocumentUri}', LastModifiedTime: '{processedDocument.LastModifiedTime}' and status: '{processedDocument.DocumentStatus}'");
                    // The time comparison is strict. A document modified five minutes after the
                    // row's time has its preview deleted, while one modified at exactly that time
                    // is kept.
                    if(processedDocument.DocumentStatus == (int)DocumentStatus.OK &&
                        previewRule.Action == ActionType.GenerateOnTheFly &&
                        docInfo.LastModified > processedDocument.LastModifiedTime)
                    {
                        m_DeletePreviewService.DeletePreviewByUrl(processedDocument.DocumentUri, true, true);
                        processedDocument.DocumentStatus = (int)DocumentStatus.Invalid;
                        m_Logger.Debug("PreviewStatusHelper", $"OLD preview for document '{processedDocument.DocumentUri}' was deleted");
                    }
                }
            }

            m_Logger.Debug("PreviewStatusHelper", "CleanUpOldOnDemandPreviews ended.");
        }

        #endregion
    }
}
