using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.Longitude.Logging;
using System.Linq;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    /// <summary>
    /// A repository for accessing document pages in an Azure blob storage container.
    /// </summary>
    internal class DocumentPagesRepository : SingleBlobContainerRepository
    {
        /// <summary>
        /// The keys that we use for metadata property names on the storage objects for this container.
        /// </summary>
        private static class MetadataPropertyNames
        {
            /// <summary>
            /// The key to the ResourceList metadata property.
            /// </summary>
            public const string ResourceList = "ResourceList";
        }

        /// <summary>
        /// Initialises a new DocumentPagesRepository ready to read or write from Azure document pages
        /// storage container using the given connection string.
        /// </summary>
        /// <param name="connectionStringProvider">The connection string provider for the blob storage account.</param>
        /// <param name="logManager">The log manager.</param>
        public DocumentPagesRepository(
            AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager) 
            : base(connectionStringProvider.GetAzureStorageConnectionString(), "pc-documentpages", logManager)
        {
        }

        /// <summary>
        /// Deletes all DocumentPages from storage
        /// </summary>
        public void DeleteDocumentPages(int documentId)
        {
            // The trailing slash keeps document 12 from matching document 123: "12/" matches
            // "12/3" and "12/3-thumbnail" but not "123/1". Because the two keys share this prefix,
            // thumbnails are deleted along with the pages.
            string blobStorageKeyPrefix = documentId + "/";
            DeleteBlobsByPrefix(blobStorageKeyPrefix);
        }

        /// <summary>
        /// Gets the requested document page and any resources that it references from the document pages blob storage container.
        /// </summary>
        /// <param name="documentId">The document id of the page.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <returns>A task that retrieves the page.</returns>
        public async Task<DocumentPage> GetDocumentPageAsync(int documentId, int pageNumber)
        {
            BlobContainerClient containerToRead = GetBlobContainer();
            string blobStorageKey = BuildPageKey(documentId, pageNumber);
            BlobClient blobClient = containerToRead.GetBlobClient(blobStorageKey);
            // The page must already exist; downloading a missing blob makes the call throw
            // RequestFailedException.
            Response<global::Azure.Storage.Blobs.Models.BlobDownloadInfo> blobEntry = await blobClient.DownloadAsync();
            DocumentPage documentPage = new DocumentPage
            {
                DocumentId = documentId,
                PageNumber = pageNumber,
                PageXml = await ReadBlobContentAsync(blobEntry)
            };
            // Only the resource keys are filled in here; the resource data is not loaded with the
            // page.
            documentPage.Resources = new List<Resource>();
            // The ResourceList entry must be present on every page blob. RemoveEmptyEntries turns
            // an empty list into zero resources, and "4,7" becomes the keys 4 and 7.
            string[] resourceKeyList = UnescapeMetadata(blobEntry.Value.Details.Metadata)[MetadataPropertyNames.ResourceList].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // This is evaluated lazily in the loop, where Convert.ToInt32 throws FormatException
            // on any entry that is not a number.
            var resourceKeys = resourceKeyList.Select<string, int>(x => Convert.ToInt32(x));
            foreach (int resourceKey in resourceKeys)
            {
                documentPage.Resources.Add(new Resource
                {
                    Key = resourceKey
                });
            }
            return documentPage;
        }

        /// <summary>
        /// Adds a document page to storage
        /// </summary>
        /// <param name="documentPage">The document page.</param>
        public async Task InsertDocumentPageAsync(DocumentPage documentPage)
        {
            BlobContainerClient containerToWrite = GetBlobContainer();
            string blobStorageKey = BuildPageKey(documentPage.DocumentId, documentPage.PageNumber);
            BlobClient blobClient = containerToWrite.GetBlobClient(blobStorageKey);
            // The separator must stay a comma to match the split in GetDocumentPageAsync. An empty
            // Resources list stores "", which reads back as no resources.
            string resourceKeyList = string.Join(",", documentPage.Resources.Select(x => x.Key).ToArray());
            var options = new global::Azure.Storage.Blobs.Models.BlobUploadOptions()
            {
                Metadata = EscapeMetadata(new Dictionary<string, string>
                {
                    { MetadataPropertyNames.ResourceList, resourceKeyList }
                }) // Azure storage/API don't support all printable ASCII characters in the HTTP headers.
            };
            // PageXml must not be null, because the MemoryStream constructor rejects a null
            // buffer.
            using (var blobStream = new MemoryStream(documentPage.PageXml))
            {
                await blobClient.UploadAsync(blobStream, options);
            }
        }

        /// <summary>
        /// Retrieves the thumbnail for a page.
        /// </summary>
        public async Task<byte[]> GetPageThumbnailAsync(int documentId, int pageNumber)
        {
            var blobContainer = GetBlobContainer();
            var blobKey = BuildPageThumbnailKey(documentId, pageNumber);
            var blobClient = blobContainer.GetBlobClient(blobKey);
            var thumbnail = await blobClient.DownloadAsync();

            return await ReadBlobContentAsync(thumbnail);
        }

        /// <summary>
        /// Stores the thumbnail for a page, replacing any earlier one.
        /// </summary>
        public async Task SetPageThumbnailAsync(int documentId, int pageNumber, byte[] thumbnail)
        {
            var blobContainer = GetBlobContainer();
            var blobKey = BuildPageThumbnailKey(documentId, pageNumber);
            var blobClient = blobContainer.GetBlobClient(blobKey);

            using (var blobStream = new MemoryStream(thumbnail))
            {
                // overwrite: true lets a thumbnail be set again; without it, an existing blob
                // makes the upload fail.
                await blobClient.UploadAsync(blobStream, overwrite: true);
            }
        }

        /// <summary>
        /// Builds the storage key for a page.
        /// </summary>
        private string BuildPageKey(int documentId, int pageNumber)
        {
            // Document 12, page 3 gives "12/3"; every key for a document starts with its id and a
            // slash, which DeleteDocumentPages relies on.
            return documentId + "/" + pageNumber;
        }

        /// <summary>
        /// Builds the storage key for a thumbnail of a page.
        /// </summary>
        private string BuildPageThumbnailKey(int documentId, int pageNumber)
        {
            // The suffix keeps the thumbnail apart from the page blob under the same prefix:
            // document 12, page 3 gives "12/3-thumbnail".
            return documentId + "/" + pageNumber + "-thumbnail";
        }
    }
}
