/*
 * Stores document containers in Amazon S3, each under a key prefix built from a numeric id.
 * Creation gets a new id from the DynamoDB-backed generator, writes the container record at
 * "containers/{id}/" and then adds a "documents" folder beneath it. Reading fetches that same
 * prefix and maps the record back to the business type, while deletion removes its prefix
 * recursively. All three methods need the inherited Client to be set, and they log any exception
 * at debug level before rethrowing it.
 */
using System;
using System.Threading.Tasks;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Repositories
{
    public class AmzContainerRepository : AmzS3Storage
    {
        public AmzContainerRepository(string amzConnectionString, ILogManager logManager) : base(amzConnectionString, logManager)
        {
        }

        /// <summary>
        /// Returns the generated id, which callers need later to read or delete the container.
        /// </summary>
        public async Task<int> CreateContainerAsync(DocumentContainer container)
        {
            try
            {
                if (Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                var amzContainer = new AmzDocumentContainer()
                {
                    DocumentUri = container.DocumentUri,
                    DocumentFullTextCatalog = container.DocumentFullTextCatalog,
                    DocumentContainerId = await AmzDynamoStorage.GenerateIdAsync(nameof(DocumentContainer))
                };

                // For id 42 the record goes to "containers/42/".
                var path = $"containers/{amzContainer.DocumentContainerId}/";

                var response = await AddItemAsync<AmzDocumentContainer>(path, amzContainer);

                // Any status other than 200 counts as failure, so the documents folder is created
                // only after a successful write.
                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception($"Document container has not been {amzContainer.DocumentUri} created");
                }

                CreateFolder(path, "documents");

                return amzContainer.DocumentContainerId;
            }
            catch (Exception ex)
            {
                Logger?.Debug("CreateContainerAsync", ex.Message);
                // The bare throw keeps the original exception and stack trace after logging.
                throw;
            }
        }

        public async Task<DocumentContainer> GetContainerAsync(int documentContainerId)
        {
            try
            {
                if (Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                var path = $"containers/{documentContainerId}/";

                // Reads from the same prefix that CreateContainerAsync writes to, so the id alone
                // locates the record.
                var amzContainer = await GetObjectAsync<AmzDocumentContainer>(path);

                var docContainer = new DocumentContainer()
                {
                    DocumentContainerId = amzContainer.DocumentContainerId,
                    DocumentUri = amzContainer.DocumentUri,
                    DocumentFullTextCatalog = amzContainer.DocumentFullTextCatalog,
                };

                return docContainer;
            }
            catch (Exception ex)
            {
                Logger?.Debug("GetContainerAsync", ex.Message);
                throw;
            }
        }

        public void DeleteContainer(int documentContainerId)
        {
            try
            {
                if (Client == null)
                {
                    throw new AmazonClientException("Amazon client is null");
                }

                var path = $@"containers\{documentContainerId}\";

                var dir = new global::Amazon.S3.IO.S3DirectoryInfo(Client, BucketName, path); //delete container objects; 

                // Passing true makes the delete recursive, so nested objects are removed along
                // with the directory itself.
                dir.Delete(true);
            }
            catch (Exception ex)
            {
                Logger?.Debug("DeleteContainer", ex.Message);
                throw;
            }
        }
    }
}
