/*
 * Stores each named block as a text blob in one container, with optimistic concurrency. GetData
 * records the blob's ETag for that block, and TryOptimisticWrite uploads only if the blob still
 * has that ETag, returning false on a conflict. Init creates the container and is needed before
 * blocks are read or written. The synchronous methods run their async versions on the thread pool
 * and block until they finish. The ETag map belongs to the instance, so each write is checked
 * against this instance's last read or write of that block.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    /// <summary>
    /// Keeps each block as a text blob named after it in one container. A write is made with the
    /// ETag seen by the last read of that block, so it fails when the blob changed in between.
    /// </summary>
    public class BlobOptimisticDataStore : IOptimisticDataStore
    {
        private const string SeedValue = "1";

        private readonly BlobContainerClient _blobContainer;
        /// <summary>
        /// Keyed by block name and replaced after every successful download or upload.
        /// </summary>
        private readonly ConcurrentDictionary<string, ETag> _readETags = new ConcurrentDictionary<string, ETag>();

        public BlobOptimisticDataStore(BlobServiceClient blobServiceClient, string containerName)
        {
            _blobContainer = blobServiceClient.GetBlobContainerClient(containerName);
        }

        public string GetData(string blockName) => Task.Run(() => GetDataAsync(blockName)).GetAwaiter().GetResult();

        public async Task<string> GetDataAsync(string blockName)
        {
            BlobClient blob = _blobContainer.GetBlobClient(blockName);
            try
            {
                Response<BlobDownloadResult> content = await blob.DownloadContentAsync().ConfigureAwait(false);
                _readETags[blockName] = content.Value.Details.ETag;
                return content.Value.Content.ToString();
            }
            catch (RequestFailedException e) when (e.Status == 404)
            {
                // A new block starts at the seed; if another writer created it first, its value is read.
                try
                {
                    // With overwrite false, the upload fails with 409 if the blob already exists,
                    // so concurrent creators never overwrite each other's data.
                    await blob.UploadAsync(BinaryData.FromString(SeedValue), overwrite: false).ConfigureAwait(false);
                }
                catch (RequestFailedException e2) when (e2.Status == 409)
                {
                }

                // The second read finds either the seed or another writer's value and records its
                // ETag.
                return await GetDataAsync(blockName).ConfigureAwait(false);
            }
        }

        public bool TryOptimisticWrite(string blockName, string data) => Task.Run(() => TryOptimisticWriteAsync(blockName, data)).GetAwaiter().GetResult();

        public async Task<bool> TryOptimisticWriteAsync(string blockName, string data)
        {
            var options = new BlobUploadOptions
            {
                Conditions = new BlobRequestConditions { IfMatch = _readETags.TryGetValue(blockName, out ETag eTag) ? eTag : ETag.All }
            };

            try
            {
                Response<BlobContentInfo> info = await _blobContainer.GetBlobClient(blockName).UploadAsync(BinaryData.FromString(data), options).ConfigureAwait(false);
                // Keeping the new ETag lets this instance write again without reading first.
                _readETags[blockName] = info.Value.ETag;
                return true;
            }
            catch (RequestFailedException e) when (e.Status == 412 || e.Status == 409)
            {
                // The stored ETag is not updated, so the caller must call GetData again before a
                // retry can succeed.
                return false;
            }
        }

        public bool Init() => Task.Run(InitAsync).GetAwaiter().GetResult();

        public async Task<bool> InitAsync()
        {
            // Always returns true; any storage error propagates as an exception.
            await _blobContainer.CreateIfNotExistsAsync().ConfigureAwait(false);
            return true;
        }
    }
}
