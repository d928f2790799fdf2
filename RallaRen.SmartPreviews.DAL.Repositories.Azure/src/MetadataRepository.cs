/*
 * Stores document metadata values as blobs in the "pc-metadata" container, keyed
 * "containerId/documentId/metadataKey", with each value written as UTF-8 bytes in the blob body.
 * An insert writes one blob and records the metadata id as a blob metadata property. A read lists
 * every blob under the container's prefix, rebuilds the document id and key from each blob name,
 * and decodes the body. A delete removes the whole container prefix. The key builder and the two
 * parsers must agree on this three-segment layout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    internal class MetadataRepository : SingleBlobContainerRepository
    {
        private readonly ILongitudeLog _logger;
        private static class MetadataPropertyNames
        {

            public const string MetadataId = "MetadataId";
        }

        /// <summary>
        /// Example: container 7, document 12 and key "Title" give "7/12/Title".
        /// </summary>
        static string BuildKey(int documentContainerId, int documentId, string metadataKey)
        {
            return documentContainerId + "/" + documentId + "/" + metadataKey;
        }

        /// <summary>
        /// Reads the second segment, so "7/12/Title" yields 12. int.Parse throws if that segment is
        /// not a number.
        /// </summary>
        static int GetDocumentIdFromKey(string key)
        {
            return int.Parse(key.Split('/')[1]);
        }

        static string GetMetadataKeyFromKey(string key)
        {
            // Returns only the third segment, so for "7/12/a/b" the result is "a".
            return key.Split('/')[2];
        }

        public MetadataRepository(AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager) 
            : base(connectionStringProvider.GetAzureStorageConnectionString(), "pc-metadata", logManager)
        {
            this._logger = logManager.GetLogger(GetType());
        }

        public void DeleteMetadata(int documentContainerId)
        {
            // The trailing slash stops container 1 from also matching the blobs of container 10.
            string blobStorageKeyPrefix = documentContainerId + "/";
            DeleteBlobsByPrefix(blobStorageKeyPrefix);
        }

        public async Task<List<DocumentMetadata>> GetMetadataAsync(int documentContainerId)
        {
            List<DocumentMetadata> result = new List<DocumentMetadata>();

            var blobContainer = GetBlobContainer();
            var prefix = documentContainerId + "/";
            // The listing is enumerated synchronously, page by page, while each blob download
            // inside the loop is awaited.
            var blobs = blobContainer.GetBlobs(prefix: prefix).AsPages();

            foreach (var page in blobs)
            {
                foreach (var item in page.Values)
                {
                    // The Id is produced fresh by GenerateNextUniqueId on every read. It is not
                    // taken from the MetadataId property stored at insert time.
                    var metadataItem = new DocumentMetadata
                    {
                        Id = GenerateNextUniqueId(),
                        DocumentId = GetDocumentIdFromKey(item.Name),
                        Key = GetMetadataKeyFromKey(item.Name)
                    };

                    //because we store unicode strings, we stored them as byte arrays to avoid the same issue as document pages (can't have unicode in http headers)
                    var blobEntry = await blobContainer.GetBlobClient(item.Name).DownloadAsync();
                
                    // Blobs are downloaded one at a time, so a read takes longer as the number of
                    // stored values grows.
                    var encodedPageXml = await ReadBlobContentAsync(blobEntry);
                    // The decoding matches the UTF-8 encoding used in InsertMetadataAsync.
                    metadataItem.Value = Encoding.UTF8.GetString(encodedPageXml);

                    result.Add(metadataItem);
                }
            }

            return result;
        }

        public async Task InsertMetadataAsync(int documentContainerId, DocumentMetadata metadata)
        {
            var blobContainer = GetBlobContainer();
            string blobStorageKey = BuildKey(documentContainerId, metadata.DocumentId, metadata.Key);
            var blobClient = blobContainer.GetBlobClient(blobStorageKey);

            var options = new global::Azure.Storage.Blobs.Models.BlobUploadOptions()
            {
                // The id is kept as a blob metadata property, but GetMetadataAsync does not read
                // it back.
                Metadata = new Dictionary<string, string>
                {
                    {
                        MetadataPropertyNames.MetadataId, metadata.Id.ToString()
                    }
                }
            };

            //because we store unicode strings, we stored them as byte arrays to avoid the same issue as document pages (can't have unicode in http headers)
            using (var blobStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(metadata.Value)))
            {
                await blobClient.UploadAsync(blobStream, options);
            }
        }
    }
}
