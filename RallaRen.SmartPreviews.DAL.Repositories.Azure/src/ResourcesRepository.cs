using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    /// <summary>
    /// Stores each embedded resource as one blob in "pc-resources", keyed by document id and
    /// resource key, with its type kept in blob metadata.
    /// </summary>
    internal class ResourcesRepository : SingleBlobContainerRepository
    {
        /// <summary>
        /// The keys that we use for metadata property names on the storage objects for this container.
        /// </summary>
        private static class MetadataPropertyNames
        {
            /// <summary>
            /// The key to the ResourceType metadata property.
            /// </summary>
            public const string ResourceType = "ResourceType";
        }

        /// <summary>
        /// Initialises a new ResourcesRepository ready to read or write from documents storage container
        /// using the given connection string.
        /// </summary>
        /// <param name="connectionStringProvider">The connection string provider for the blob storage account.</param>
        public ResourcesRepository(AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager) 
            : base(connectionStringProvider.GetAzureStorageConnectionString(), "pc-resources", logManager)
        {
        }

        /// <summary>
        /// Deletes all resources from storage
        /// </summary>
        public void DeleteDocumentResources(int documentId)
        {
            // The trailing slash keeps document 12 from matching document 123: "12/" matches
            // "12/4" but not "123/4".
            string blobStorageKeyPrefix = documentId + "/";
            DeleteBlobsByPrefix(blobStorageKeyPrefix);
        }

        /// <summary>
        /// Gets the requested resource from the resources blob storage container.
        /// </summary>
        /// <param name="documentId">The document id of the resource.</param>
        /// <param name="resourceKey">The resource key.</param>
        /// <returns>A task that retrieves the resource.</returns>
        public async Task<Resource> GetResourceAsync(int documentId, int resourceKey)
        {
            var containerToRead = GetBlobContainer();
            string blobStorageKey = BuildKey(documentId, resourceKey);
            var blobClient = containerToRead.GetBlobClient(blobStorageKey);
            // The resource must exist; downloading a missing blob makes the call throw
            // RequestFailedException.
            Response<global::Azure.Storage.Blobs.Models.BlobDownloadInfo> blobEntry = await blobClient.DownloadAsync();
            var metadata = UnescapeMetadata(blobEntry.Value.Details.Metadata);
            Resource resource = new Resource
            {
                DocumentId = documentId,
                Key = resourceKey,
                Type = (ResourceType)System.Enum.Parse(typeof(ResourceType), metadata[MetadataPropertyNames.ResourceType]),
                Data = await ReadBlobContentAsync(blobEntry)
            };

            return resource;
        }

        /// <summary>
        /// Adds a resource as a blob inside the resources container.  Metadata in the form of
        /// property values associated with the blob tell us the document it belongs to and the
        /// resource type.
        /// </summary>
        /// <param name="resource">The resource.</param>
        public async Task InsertResourceAsync(Resource resource)
        {
            var containerToSaveTo = GetBlobContainer();
            string blobStorageKey = BuildKey(resource.DocumentId, resource.Key);
            var blobClient = containerToSaveTo.GetBlobClient(blobStorageKey);
            var options = new global::Azure.Storage.Blobs.Models.BlobUploadOptions()
            {
                Metadata = EscapeMetadata(new Dictionary<string, string>
                {
                    { MetadataPropertyNames.ResourceType, resource.Type.ToString() }
                }) // Azure storage/API don't support all printable ASCII characters in the HTTP headers.
            };
            // resource.Data must not be null, because the MemoryStream constructor rejects a null
            // buffer.
            using (var blobStream = new MemoryStream(resource.Data))
            {
                await blobClient.UploadAsync(blobStream, options);
            }
        }

        /// <summary>
        /// Builds the blob key for a resource from the document id and resource key.
        /// </summary>
        /// <param name="documentId">The id of the document to which the resource belongs.</param>
        /// <param name="resourceKey">The resource key.</param>
        /// <returns>The key to the resource in the resources container of blob storage.</returns>
        private string BuildKey(int documentId, int resourceKey)
        {
            // Document 12, resource 4 gives "12/4". Keys are unique only within a document, which
            // is why the document id comes first.
            return documentId + "/" + resourceKey;
        }
    }
}
