/*
 * Writes and reads a document's metadata through the shared container repository, checking its
 * client first. CreateMetadataAsync takes a new "Meta" counter id and stores the metadata at a key
 * built from that id. GetDocumentMetadataAsync reads back every object under that document's meta
 * prefix. Both log failures and rethrow them.
 */
using Amazon.Runtime;
using RallaRen.Library.PreviewStorageDAL.Business;
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Dynamic;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Repositories
{
    /// <summary>
    /// Metadata objects live under a document's meta folder, each under its own id from the counter
    /// table.
    /// </summary>
    public class AmzMetadataRepository
    {
        private readonly AmzContainerRepository _containerRepository;
        public AmzMetadataRepository(AmzContainerRepository containerRepository)
        {
            _containerRepository = containerRepository;
        }
        public async Task CreateMetadataAsync(int documentContainerId, DocumentMetadata meta)
        {
            try
            {
                if (_containerRepository.Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                // A fresh counter value per call means saving the same metadata twice creates two
                // objects.
                var id = await _containerRepository.AmzDynamoStorage.GenerateIdAsync("Meta");

                // The document part of the key comes from meta.DocumentId, not from a parameter;
                // container 3, document 12 and id 40 give "containers/3/documents/12/meta/40".
                string path = $"containers/{documentContainerId}/documents/{meta.DocumentId}/meta/{id}";
                var response = await _containerRepository.AddItemAsync(path, meta);
                // Only OK counts as success, so any other status, even another 2xx, throws.
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Metadata has not been {path} created");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, at debug level; the bare throw keeps the original
                // exception and stack trace for the caller.
                _containerRepository.Logger?.Debug("CreateMetadataAsync", ex.Message);
                throw;
            }
        }

        public async Task<List<DocumentMetadata>> GetDocumentMetadataAsync(int documentContainerId, int documentId)
        {
            try
            {
                if (_containerRepository.Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                // The same prefix CreateMetadataAsync writes under, so each item is one metadata id.
                var path = $"containers/{documentContainerId}/documents/{documentId}/meta/";
                // A document with no metadata objects gives an empty list.
                var get = await _containerRepository.GetObjectsAsync<DocumentMetadata>(path, true);
                return get.ToList();
            }
            catch (Exception ex)
            {
                _containerRepository.Logger?.Debug("GetDocumentMetadata", ex.Message);
                throw;
            }
        }
    }
}
