/*
 * Turns in-memory conversion output into a DocumentContainer for preview storage. First it
 * flattens all nested attachments and builds one full-text index over the root and every
 * attachment. Then it maps the root and each attachment into storage Documents with compressed
 * page XML, page and document resources, and metadata. The root gets Lucene document ID 1, and
 * attachments get 2, 3 and so on in depth-first order. Each ID is used as a key into the stemmer
 * dictionary that the index construction receives.
 */
using System;
using System.Collections.Generic;
using System.Web;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.Library.PreviewStorageDAL.Business;
using LongitudeSearch.LuceneCommon;
using RallaRen.Library.DocumentPreviewGenerator.Lucene;
using Document = RallaRen.DocumentConversion.InMemoryOutput.Document;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    internal class DocumentContainerBuilder
    {
        public static DocumentContainer CreateInstance(string documentUri, Document input)
        {
            var attachments = DocumentContainerBuilder.CreateListOfAttachments(input);
            // The dictionary is passed empty to ConstructFullTextIndex and later read by ID 1 and
            // by each attachment ID. An ID that is missing when read makes the indexer throw
            // KeyNotFoundException.
            var documentStemmers = new Dictionary<int, Stemmer>();

            var container = new DocumentContainer
            {
                DocumentFullTextCatalog = LuceneIndexHelper.ConstructFullTextIndex(input, documentUri, attachments, documentStemmers),
                DocumentUri = documentUri,
            };
            
            int luceneDocumentId = 1;
            string rootDocName = String.Empty;

            // The root's file name is set only when attachments exist. It is the name GetPageName
            // takes from the URI, URL-decoded, so %20 becomes a space. new Uri throws
            // UriFormatException for a relative or malformed URI.
            if (input.Attachments.Count > 0)
            {
                rootDocName = new Uri(documentUri).GetPageName();
                rootDocName = HttpUtility.UrlDecode(rootDocName);
            }
        
            container.Documents = new List<RallaRen.Library.PreviewStorageDAL.Business.Document> { CreateDocument(input, luceneDocumentId, true, rootDocName, documentStemmers[luceneDocumentId]) };
            
            // The attachments follow CreateListOfAttachments order. For example, a root with
            // attachment A, which holds A1, followed by attachment B, gives A=2, A1=3, B=4.
            foreach (var doc in attachments)
            {
                luceneDocumentId++;
                container.Documents.Add(CreateDocument(doc, luceneDocumentId, false, doc.FileName, documentStemmers[luceneDocumentId]));
            }

            return container;
        }

        /// <summary>
        /// Maps one converted document. PageCount comes from the page list, and the stemmer is
        /// stored as its byte value. Page numbers are 1-based, so PageIndex 0 becomes page 1.
        /// </summary>
        private static RallaRen.Library.PreviewStorageDAL.Business.Document CreateDocument(Document originalDocument, int luceneDocumentId, bool isRootDocument, string fileName, Stemmer stemmer)
        {
            var document = new RallaRen.Library.PreviewStorageDAL.Business.Document
            {
                FileName = fileName,
                IsRootDocument = isRootDocument,
                LuceneDocumentId = luceneDocumentId,
                PageCount = originalDocument.Pages.Count,
                DocumentStemmer = (byte)stemmer
            };

            document.Pages = new List<DocumentPage>();

            foreach (var page in originalDocument.Pages)
            {
                var targetPage = new DocumentPage
                {
                    PageNumber = page.PageIndex + 1,
                    PageXml = PageXmlSerializer.Serialize(page.PageXml)
                };

                targetPage.Resources = new List<RallaRen.Library.PreviewStorageDAL.Business.Resource>();
                foreach (var resource in page.PageResources)
                {
                    var targetResource = new RallaRen.Library.PreviewStorageDAL.Business.Resource(resource.Id, resource.Bytes);
                    // The resource type is cast between two enums by numeric value, so the two
                    // enums must keep matching underlying numbers. The same holds for
                    // document-level resources below.
                    targetResource.Type = (RallaRen.Library.PreviewStorageDAL.Business.ResourceType)resource.Type;
                    targetPage.Resources.Add(targetResource);
                }

                document.Pages.Add(targetPage);
            }

            document.Resources = new List<RallaRen.Library.PreviewStorageDAL.Business.Resource>();
            // Only the dictionary values are copied; each resource keeps its own Id and the
            // dictionary key is not used.
            foreach (var keyValuePair in originalDocument.Resources)
            {
                var resource = keyValuePair.Value;
                var targetResource = new RallaRen.Library.PreviewStorageDAL.Business.Resource(resource.Id, resource.Bytes);
                targetResource.Type = (RallaRen.Library.PreviewStorageDAL.Business.ResourceType)resource.Type;
                document.Resources.Add(targetResource);
            }

            document.Metadata = new List<DocumentMetadata>();
            foreach (var keyValuePair in originalDocument.Metadata)
            {
                // Each metadata entry keeps its key and stores the inner Value of its value
                // object.
                var metadata = new DocumentMetadata() { Key = keyValuePair.Key, Value = keyValuePair.Value.Value };
                document.Metadata.Add(metadata);
            }

            return document;
        }

        /// <summary>
        /// Depth-first pre-order: each attachment is listed before its own nested attachments. A
        /// document without attachments yields an empty list.
        /// </summary>
        private static List<Document> CreateListOfAttachments(Document inMemoryDocument)
        {
            List<Document> attachmentInstances = new List<Document>();

            foreach (Document attach in inMemoryDocument.Attachments)
            {
                attachmentInstances.Add(attach);

                List<Document> internalAttachment = CreateListOfAttachments(attach);
                attachmentInstances.AddRange(internalAttachment);
            }
            return attachmentInstances;
        }
    }
}
