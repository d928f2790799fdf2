/*
 * Stores page XML and page thumbnails below a document's key, through the shared container
 * repository. Page objects are addressed by the storage document id, e.g.
 * containers/5/documents/12/pages/3. Thumbnail calls instead take a Lucene id and first read the
 * lucene-{id} pointer object to find that storage id. Thumbnails are passed as raw byte arrays and
 * read back as bytes, while pages are read as objects. Failures are logged at debug level and
 * rethrown, except in GetDocumentPageAsync.
 */
using Amazon.Runtime;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities;
using System;
using System.Net;
using System.Threading.Tasks;
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Repositories
{
    public class AmzPageRepository
    {
        private readonly AmzContainerRepository _containerRepository;
        public AmzPageRepository(AmzContainerRepository containerRepository)
        {
            _containerRepository = containerRepository;
        }

        /// <summary>
        /// Returns the page's document id, not the page number; writing the same page number again
        /// targets the same key.
        /// </summary>
        public async Task<int> CreateDocumentPageAsync(int documentContainerId, DocumentPage page)
        {
            try
            {
                if (_containerRepository.Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                // The container id is taken from the argument, not from the page.
                var amzPage = new AmzDocumentPage
                {
                    DocumentContainerId = documentContainerId,
                    DocumentId = page.DocumentId,
                    PageNumber = page.PageNumber,
                    PageXml = page.PageXml,
                };

                var path = $"containers/{amzPage.DocumentContainerId}/documents/{amzPage.DocumentId}/pages/{page.PageNumber}";
                var response = await _containerRepository.AddItemAsync(path, amzPage);

                // Only 200 OK counts as success; any other status throws and is logged below.
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Page has not been {path} created");
                }

                return amzPage.DocumentId;
            }
            catch (Exception ex)
            {
                _containerRepository.Logger?.Debug("CreateDocumentPageAsync", ex.Message);
                throw;
            }
        }

        public async Task<DocumentPage> GetDocumentPageAsync(int documentContainerId, int documentId, int pageNumber)
        {
            // There is no client check or try block here, so read failures reach the caller
            // without a log entry from this method.
            var path = $"containers/{documentContainerId}/documents/{documentId}/pages/{pageNumber}";
            var get = await _containerRepository.GetObjectAsync<AmzDocumentPage>(path);
            // The container id that is read back is not copied into the result.
            return new DocumentPage
            {
                DocumentId = get.DocumentId,
                PageNumber = get.PageNumber,
                PageXml = get.PageXml
            };
        }

        public async Task<byte[]> GetPageThumbnailAsync(int documentContainerId, int luceneDocumentId, int pageNumber)
        {
            try
            {
                var pathLucene = $"containers/{documentContainerId}/documents/lucene-{luceneDocumentId}";
                // Resolves the Lucene id to the storage id; e.g. lucene-7 holding 12 gives
                // containers/5/documents/12/thumbnails/thumbnail-3 for page 3.
                var getLucene = await _containerRepository.GetObjectAsync<AmzLuceneIndex>(pathLucene);

                var path = $"containers/{documentContainerId}/documents/{getLucene.DocumentId}/thumbnails/thumbnail-{pageNumber}";
                // The thumbnail is read as a byte array to match SetPageThumbnailAsync, which
                // stores the bytes themselves rather than an object.
                return await _containerRepository.GetArrayAsync(path);
            }
            catch (Exception ex)
            {
                _containerRepository.Logger?.Debug("GetPageThumbnailAsync", ex.Message);
                throw;
            }
        }

        public async Task SetPageThumbnailAsync(int documentContainerId, int luceneDocumentId, int pageNumber, byte[] thumbnail)
        {
            try
            {
                var pathLucene = $"containers/{documentContainerId}/documents/lucene-{luceneDocumentId}";
                var getLucene = await _containerRepository.GetObjectAsync<AmzLuceneIndex>(pathLucene);

                var path = $"containers/{documentContainerId}/documents/{getLucene.DocumentId}/thumbnails/thumbnail-{pageNumber}";
                // Writes to the same key that GetPageThumbnailAsync reads for this page number,
                // passing the byte array itself as the item.
                var response = await _containerRepository.AddItemAsync(path, thumbnail);

                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Lucene {pathLucene} has not been created");
                }
            }
            catch (Exception ex)
            {
                _containerRepository.Logger?.Debug("SetPageThumbnailAsync", ex.Message);
                throw;
            }
        }
    }
}
