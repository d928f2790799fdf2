/*
 * Writes resources under a document's resources folder and reads them back as a set, through the
 * shared container repository. Each resource lives at
 * containers/{container}/documents/{document}/resources/{Key}, and reads can skip keys the caller
 * already lists in cachedResources.
 */
using Amazon.Runtime;
using RallaRen.Library.PreviewStorageDAL.Business;
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Repositories
{
    public class AmzResourceRepository
    {
        private readonly AmzContainerRepository _containerRepository;
        public AmzResourceRepository(AmzContainerRepository containerRepository)
        {
            _containerRepository = containerRepository;
        }

        public async Task CreateResourceAsync(int documentContainerId, Resource resource)
        {
            try
            {
                if (_containerRepository.Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                // Example: container 5, document 12 and Key 42 give
                // containers/5/documents/12/resources/42; the whole Resource object is stored at
                // that key.
                string path = $"containers/{documentContainerId}/documents/{resource.DocumentId}/resources/{resource.Key}";
                var response = await _containerRepository.AddItemAsync(path, resource);
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Resource has not been {path} created");
                }
            }
            catch (Exception ex)
            {
                _containerRepository.Logger?.Debug("CreateResourceAsync", ex.Message);
                throw;
            }
        }

        public async Task<IEnumerable<Resource>> GetResourceAsync(int documentContainerId, int documentId, string[] cachedResources)
        {
            string path = $"containers/{documentContainerId}/documents/{documentId}/resources/";
            // The true flag asks for item keys rather than directories. This method does no client
            // check or logging, so failures reach the caller unlogged from here.
            return await _containerRepository.GetObjectsAsync<Resource>(path, true, cachedResources);
        }
    }
}
