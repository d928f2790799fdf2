/*
 * Settings for unique-id generation: the blob client or connection string to use, the container
 * name, and limits on write attempts and batch size.
 */
using Azure.Storage.Blobs;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public class AutoNumberOptions
    {
        public string StorageAccountConnectionString { get; set; }
        public BlobServiceClient BlobServiceClient { get; set; }

        public string StorageContainerName { get; set; } = "unique-urls";

        public int MaxWriteAttempts { get; set; } = 100;

        public int BatchSize { get; set; } = 100;
    }
}
