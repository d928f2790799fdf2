/*
 * Deletes document previews from preview storage and keeps processed-document records, reviews and
 * statistics in step with that deletion. Preview storage is reached in two steps: the preview
 * database is found by the document's ContentSourceId, then the storage factory gives an instance
 * bound to that database's connection string. Single documents go through DeletePreviewByUrl or
 * DeletePreviewFromPreviewCache. The batch path DeletePreviewsFromPreviewCache groups completed
 * documents by content source and makes one cache deletion per group. After cache deletions,
 * CleanUpAfterDeleting sends the affected URLs to the repository as a ROOT/ID XML list, and the
 * methods report what they did as readable text.
 */
using System.Text;
using System.Xml.Linq;
using RallaRen.Library.ConfigurationStorageDAL.Business;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using log4net;
using log4net.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.SmartPreviews.DAL.Repositories;
using ProcessedDocument = RallaRen.Library.ConfigurationStorageDAL.Business.ProcessedDocument;

namespace RallaRen.Library.Domain.Services
{
    public class DeletePreviewService : IDeletePreviewService
    {
        private readonly IProcessedDocumentsRepository _processedDocumentsRepository;
        private readonly IReviewService m_ReviewDatabaseService;
        private readonly IPreviewDatabaseService m_PreviewDatabaseService;
        private readonly IPreviewStorageFactory m_PreviewStorageFactory;
        private readonly IDocumentStatisticsService m_DocumentStatisticsService;
        private readonly IDocumentService m_DocumentService;

        /// <summary>
        /// One logger shared by all instances. It records the warning when cleanup after a
        /// single-document deletion fails.
        /// </summary>
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(DeletePreviewService));

        public DeletePreviewService(IProcessedDocumentsRepository processedDocumentsRepository,
            IReviewService reviewDatabaseService, IPreviewDatabaseService previewDatabaseService,
            IPreviewStorageFactory previewStorageFactory, IDocumentStatisticsService documentStatisticsService, IDocumentService documentService)
        {
            _processedDocumentsRepository = processedDocumentsRepository;
            m_ReviewDatabaseService = reviewDatabaseService;
            m_PreviewDatabaseService = previewDatabaseService;
            m_PreviewStorageFactory = previewStorageFactory;
            m_DocumentStatisticsService = documentStatisticsService;
            m_DocumentService = documentService;
        }

        /// <summary>
        /// If a processed record exists for the URL, the work goes to the private overload and its
        /// notification text is returned. Otherwise only the statistics record for the URL is
        /// deleted and the result is an empty string.
        /// </summary>
        public string DeletePreviewByUrl(string documentUrl, bool deleteProcessedDocument, bool deleteReviews)
        {
            var document = _processedDocumentsRepository.GetProcessedDocument(documentUrl);
            if (document != null)
                return DeletePreviewByUrl(new ProcessedDocument(document), deleteProcessedDocument, deleteReviews);

            // required to remove not processed statistics
            m_DocumentStatisticsService.Delete(documentUrl);
            return String.Empty;
        }

        /// <summary>
        /// Loads the record by URI, wraps it in the business ProcessedDocument and returns whatever
        /// text the overload below reports.
        /// </summary>
        public string DeletePreviewFromPreviewCache(string documentUri)
        {
            string answer = string.Empty;

            var doc = _processedDocumentsRepository.GetProcessedDocument(documentUri);

            answer += DeletePreviewFromPreviewCache(new ProcessedDocument(doc));
            return answer;
        }

        /// <summary>
        /// A preview is deleted only when the document is non-null and has both a ContentSourceId
        /// and a PreviewId; in every other case nothing changes and an empty string is returned.
        /// Example: ContentSourceId 3 and PreviewId 42 mean container 42 is deleted from preview
        /// database 3, a line is added to the answer, and cleanup runs for that one URI.
        /// </summary>
        public string DeletePreviewFromPreviewCache(ProcessedDocument document)
        {
            string answer = string.Empty;

            if (document != null)
            {
                if (document.ContentSourceId.HasValue)
                {
                    if (document.PreviewId.HasValue)
                    {
                        PreviewDatabase previewDatabase = m_PreviewDatabaseService.FindById(document.ContentSourceId.Value);
                        var previewInstance = m_PreviewStorageFactory.GetInstance(previewDatabase.ConnectionString);
                        previewInstance.DeleteDocument(document.PreviewId.Value);

                        answer += string.Format("\nPreview for document '{0}' was deleted", document.DocumentUri);

                        // A cleanup failure is logged and not rethrown, so the preview deletion
                        // that already happened is still reported to the caller.
                        try
                        {
                            CleanUpAfterDeleting(new List<string> { document.DocumentUri });
                        }
                        catch (Exception ex)
                        {   //Different Smart Previews instances could be installed on the same configuration database.
                            //When trix is processing a page document its preview will got deleted by the other instance.
                            m_Log.Warn($"Information for {document.DocumentUri} wasn't cleaned up", ex);
                        }
                    }
                }
            }

            return answer;
        }

        /// <summary>
        /// Succeeds only when the repository returns a positive count for the URL and hash. On
        /// success the message names the URL; on failure the method returns false and message stays
        /// null.
        /// </summary>
        public bool MarkPreviewsAsDeleted(string documentUrl, byte[] hash, out string message)
        {
            message = null;

            if (_processedDocumentsRepository.MarkPreviewAsDeleted(documentUrl, hash) > 0)
            {
                message = string.Format("{0} was marked as deleted", documentUrl);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds unformatted XML such as &lt;ROOT&gt;&lt;ID URL="a"/&gt;&lt;ID
        /// URL="b"/&gt;&lt;/ROOT&gt;, one ID element per URL in list order. An empty list sends a
        /// bare ROOT element.
        /// </summary>
        public void CleanUpAfterDeleting(List<string> urls)
        {
            XDocument xml = new XDocument(new XElement("ROOT"));

            foreach (var url in urls)
            {
                xml.Root.Add(new XElement("ID", new XAttribute("URL", url)));
            }

            _processedDocumentsRepository.CleanUpAfterDeleting(xml.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Deletes many previews with one storage call per content source. Returns one "was
        /// deleted" line for each document that had a PreviewId.
        /// </summary>
        public string DeletePreviewsFromPreviewCache(List<string> urls)
        {
            var info = new StringBuilder();

            // This XML lists the requested URLs. It is used only to fetch their processed records;
            // a second XML is built per group later.
            var xml = new XDocument(new XElement("ROOT"));

            foreach (var url in urls)
            {
                xml.Root.Add(new XElement("ID", new XAttribute("URL", url)));
            }

            // get ProcessedDocuments for these urls
            var documents = from d in m_DocumentService.GetProcessedDocumentsById(xml.ToString(SaveOptions.DisableFormatting))
                            where d.DocumentStatus == (int) DocumentStatus.Completed
                            group d by d.ContentSourceId into g
                            select new {ContentSource = g.Key, Documents = g};

            var updatedDocuments = new List<string>();

            try
            {
                foreach (var group in documents)
                {
                    // Groups whose ContentSourceId is null are skipped entirely. Their URLs never
                    // enter updatedDocuments, so they are not cleaned up.
                    if (group.ContentSource.HasValue)
                    {
                        // Each group gets fresh XML that holds ContainerID attributes, the
                        // PreviewIds, instead of URLs.
                        xml = new XDocument(new XElement("ROOT"));

                        foreach (var document in group.Documents)
                        {
                            if (document.PreviewId.HasValue)
                            {
                                info.AppendFormat("Preview for document {0} was deleted{1}", document.DocumentUri, Environment.NewLine);
                                xml.Root.Add(new XElement("ID", new XAttribute("ContainerID", document.PreviewId)));
                            }
                        }

                        // delete these docuemnts from preview cache
                        PreviewDatabase previewDatabase = m_PreviewDatabaseService.FindById(group.ContentSource.Value);
                        var previewInstance = m_PreviewStorageFactory.GetInstance(previewDatabase.ConnectionString);
                        previewInstance.DeletePreviewsFromCache(xml.ToString(SaveOptions.DisableFormatting));

                        // Every URI in the group is added, including documents without a
                        // PreviewId, so cleanup covers all completed documents of the group.
                        updatedDocuments.AddRange(group.Documents.Select(a => a.DocumentUri));
                    }
                }
            }
            finally
            {
                // cleaning up database
                try
                {
                    // Because this sits in finally, cleanup runs for the groups already processed
                    // even when a later group's deletion throws. A cleanup failure is rethrown as
                    // a new exception listing those URLs, with the cleanup error as its inner
                    // exception.
                    CleanUpAfterDeleting(updatedDocuments);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error while cleaning up. Some of these documents may have wrong preview refernces: {string.Join(", ", updatedDocuments.ToArray())}", ex);
                }
            }

            return info.ToString();
        }

        /// <summary>
        /// Works in a fixed order. First reviews are deleted if asked. Next the stored preview is
        /// deleted when the preview database is found and a PreviewId is set. Last the record is
        /// either deleted or rewritten without its preview. Each step that runs adds one line to
        /// the returned text.
        /// </summary>
        private string DeletePreviewByUrl(ProcessedDocument processedDocument, bool deleteProcessedDocument,
            bool deleteReviews)
        {
            StringBuilder notificationMessage = new StringBuilder();

            if (deleteReviews)
            {
                m_ReviewDatabaseService.DeleteReviews(processedDocument.DocumentUri);
                notificationMessage.AppendLine(string.Format("Reviews for document '{0}' were deleted", processedDocument.DocumentUri));
            }

            // A null ContentSourceId is looked up as 0, so storage deletion happens only if a
            // preview database with ID 0 exists.
            var previewDb = m_PreviewDatabaseService.FindById(processedDocument.ContentSourceId ?? 0);
            if (previewDb != null)
            {
                var previewInstance = m_PreviewStorageFactory.GetInstance(previewDb.ConnectionString);
                if (processedDocument.PreviewId != null)
                {
                    previewInstance.DeleteDocument(processedDocument.PreviewId.Value);
                    notificationMessage.AppendLine(string.Format("Preview for document '{0}' was deleted", processedDocument.DocumentUri));
                }
            }

            if (deleteProcessedDocument)
            {
                _processedDocumentsRepository.DeleteProcessedDocument(processedDocument.ProcessedDocumentId);
                notificationMessage.AppendLine(string.Format("document '{0}' was deleted", processedDocument.DocumentUri));
            }
            else
            {
                // When the record is kept, it is written back with PreviewId cleared and status
                // set to Completed through InsertProcessedDocument.
                processedDocument.PreviewId = null;
                processedDocument.DocumentStatus = DocumentStatus.Completed;
                _processedDocumentsRepository.InsertProcessedDocument(processedDocument.ToEntity());
            }
            return notificationMessage.ToString();
        }
    }
}
