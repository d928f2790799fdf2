/*
 * Creates, reads and lists document metadata objects through a shared container repository, under
 * keys of the form containers/{container}/documents/{id}/. Creation takes a new numeric id from
 * the Dynamo storage and writes the document object. It then writes a small
 * lucene-{LuceneDocumentId} object that holds only that id, so later lookups by Lucene id can
 * resolve the storage id. GetDocumentAsync follows that pointer in two reads, while
 * GetDocumentsAsync lists the document objects of a whole container. Each method checks the client
 * first, logs any failure at debug level and rethrows it.
 */
using Amazon.Runtime;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Repositories
{
    public class AmzDocumentRepository
    {
        private readonly AmzContainerRepository _containerRepository;
        public AmzDocumentRepository(AmzContainerRepository containerRepository)
        {
            _containerRepository = containerRepository;
        }

        public async Task<int> CreateDocumentAsync(Document document)
        {
            try
            {
                // A null client is turned into an AmazonClientException, which the catch below
                // logs and rethrows like any other failure.
                if (_containerRepository.Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                // The id comes from the Dynamo storage under the name "Document"; the caller's
                // DocumentId is never read, so the returned id replaces it.
                var amzLucene = new AmzLuceneIndex
                {
                    DocumentId = await _containerRepository.AmzDynamoStorage.GenerateIdAsync("Document")
                };

                var amzDoc = new AmzDocument
                {
                    DocumentId = amzLucene.DocumentId,
                    DocumentContainerId = document.DocumentContainerId,
                    FileName = document.FileName,
                    DocumentStemmer = document.DocumentStemmer,
                    IsRootDocument = document.IsRootDocument,
                    LuceneDocumentId = document.LuceneDocumentId,
                    PageCount = document.PageCount
                };

                // Example: container 5, Lucene id 7 and new id 12 give the pointer key
                // containers/5/documents/lucene-7, holding 12, and the document key
                // containers/5/documents/12/.
                var pathLucene = $"containers/{amzDoc.DocumentContainerId}/documents/lucene-{amzDoc.LuceneDocumentId}";
                // The trailing slash matters, because the folder names below are appended to this
                // path directly.
                var pathDoc = $"containers/{amzDoc.DocumentContainerId}/documents/{amzDoc.DocumentId}/";
                var responseDoc = await _containerRepository.AddItemAsync(pathDoc, amzDoc);

                // Only an exact 200 OK counts as success; any other status throws before the
                // pointer is written.
                if (responseDoc.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Document {pathDoc} has not been created");
                }

                // The pointer is written only after the document write succeeded, so a failed
                // document write leaves no pointer behind.
                var responseLucene = await _containerRepository.AddItemAsync(pathLucene, amzLucene);

                if (responseLucene.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Lucene {pathLucene} has not been created");
                }

                // Creates the pages, resources and meta folders under the document, e.g.
                // containers/5/documents/12/pages.
                _containerRepository.CreateFolder(pathDoc ?? "", "pages");
                _containerRepository.CreateFolder(pathDoc ?? "", "resources");
                _containerRepository.CreateFolder(pathDoc ?? "", "meta");

                // Callers need this generated id, not the Lucene id, to address the document's
                // pages and resources.
                return amzDoc.DocumentId;
            }
            catch (Exception ex)
            {

                // The bare throw rethrows the original exception with its stack trace after the
                // debug entry.
                _containerRepository.Logger?.Debug("CreateDocumentAsync", ex.Message);
                throw;
            }
        }

        public async Task<AmzDocument> GetDocumentAsync(int documentContainerId, int luceneDocumentId)
        {
            try
            {
                if (_containerRepository.Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                var pathLucene = $"containers/{documentContainerId}/documents/lucene-{luceneDocumentId}";
                // The first read resolves the Lucene id to the storage id; if the pointer is
                // missing, this read fails and the error is logged and rethrown.
                var getLucene = await _containerRepository.GetObjectAsync<AmzLuceneIndex>(pathLucene);

                var path = $"containers/{documentContainerId}/documents/{getLucene.DocumentId}/";
                return await _containerRepository.GetObjectAsync<AmzDocument>(path);
            }
            catch (Exception ex)
            {
                _containerRepository.Logger?.Debug("GetDocumentAsync", ex.Message);
                throw;
            }
        }

        public async Task<List<Document>> GetDocumentsAsync(int documentContainerId)
        {
            try
            {
                if (_containerRepository.Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                var path = $"containers/{documentContainerId}/documents/";
                // Lists the document objects under the container's documents prefix; the false
                // flag asks for directory-style keys rather than item keys.
                var get = await _containerRepository.GetObjectsAsync<AmzDocument>(path, false);
                var docs = new List<Document>();

                foreach (var item in get)
                {
                    // Each stored object is copied field by field back into the business type; an
                    // empty listing returns an empty list.
                    docs.Add(new Document
                    {
                        DocumentId = item.DocumentId,
                        LuceneDocumentId = item.LuceneDocumentId,
                        DocumentContainerId = item.DocumentContainerId,
                        DocumentStemmer = item.DocumentStemmer,
                        FileName = item.FileName,
                        IsRootDocument = item.IsRootDocument,
                        PageCount = item.PageCount
                    });
                }

                return docs;
            }
            catch (Exception ex)
            {
                _containerRepository.Logger?.Debug("GetDocumentsAsync", ex.Message);
                throw;
            }
        }
    }
}
