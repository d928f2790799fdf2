/*
 * Base for repositories backed by one blob container. The container client is created lazily, and
 * the container is created if absent. Helpers read a whole blob's content, delete blobs by name
 * prefix, and percent-encode metadata values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public abstract class SingleBlobContainerRepository : Repository
    {
        private readonly Lazy<BlobContainerClient> _containerClient;

        protected SingleBlobContainerRepository(string connectionString, string blobContainerName, ILogManager logManager)
            : base(connectionString, logManager)
        {
            BlobContainerName = blobContainerName;
            // Lazy with ExecutionAndPublication runs the creation once, even under concurrent
            // first use.
            _containerClient = new Lazy<BlobContainerClient>(() =>
            {
                var client = new BlobServiceClient(connectionString)
                    .GetBlobContainerClient(blobContainerName);
                client.CreateIfNotExists();
                return client;
            },
            LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public string BlobContainerName { get; private set; }

        protected BlobContainerClient GetBlobContainer() => _containerClient.Value;

        /// <summary>
        /// Ids are scoped by the container name.
        /// </summary>
        protected int GenerateNextUniqueId()
        {
            return GenerateNextUniqueId(BlobContainerName);
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full or
        /// the stream ends. For example, a 10-byte blob may arrive as 6 then 4 bytes. If the stream
        /// ends early, the rest of the array stays zero.
        /// </summary>
        protected async Task<byte[]> ReadBlobContentAsync(Response<BlobDownloadInfo> blobEntry)
        {
            var result = new byte[blobEntry.Value.ContentLength];
            int totalBytesRead = 0;
            int leftByteToRead = result.Length;
            int bytesRead;
            do
            {
                bytesRead = await blobEntry.Value.Content.ReadAsync
                (
                    result,
                    totalBytesRead,
                    leftByteToRead
                );
                totalBytesRead += bytesRead;
                leftByteToRead -= bytesRead;
            }
            while (leftByteToRead > 0 && bytesRead > 0);

            return result;
        }

        protected void DeleteBlobsByPrefix(string keyPrefix)
        {
            var container = GetBlobContainer();

            foreach (var page in container.GetBlobs(prefix: keyPrefix).AsPages())
            {
                // Blobs within a page are deleted in parallel, and each page finishes before the
                // next is fetched.
                Parallel.ForEach(page.Values, (x) => container.DeleteBlob(x.Name));
            }
        }

        protected Dictionary<string, string> EscapeMetadata(IDictionary<string, string> metadata)
        {
            var result = new Dictionary<string, string>();

            foreach (var entry in metadata)
            {
                // Values are percent-encoded, so "a b" becomes "a%20b", while keys are copied
                // unchanged. UnescapeMetadata reverses this.
                result.Add(entry.Key, Uri.EscapeDataString(entry.Value));
            }

            return result;
        }

        protected Dictionary<string, string> UnescapeMetadata(IDictionary<string, string> metadata)
        {
            var result = new Dictionary<string, string>();

            foreach (var entry in metadata)
            {
                result.Add(entry.Key, Uri.UnescapeDataString(entry.Value));
            }

            return result;
        }
    }
}
