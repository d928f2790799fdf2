/*
 * Stores document containers as blobs in one blob container, together with two kinds of helper
 * blob. Each container is a blob named by its numeric ID; its content is the full-text catalog and
 * its metadata holds the document URI. An empty index blob named "<CalculateMd5(uri)>/<id>" lets
 * IDs be found from a URI by prefix listing. A shared "count" blob holds an Int32 counter of
 * non-snippet containers. Insert writes the index entry, then the container blob, then the
 * counter. Delete reads the container's metadata first, so it can rebuild the index key before
 * anything is removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RallaRen.Library.PreviewStorageDAL.Business;
using Azure;
using System.IO;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
	internal class DocumentContainersRepository : SingleBlobContainerRepository
	{
		private readonly ILongitudeLog _logger;

		/// <summary>
		/// Name of the counter blob; it contains no "/", so it never matches an index-entry prefix
		/// search.
		/// </summary>
		private const string CountBlobName = "count";

		/// <summary>
		/// Metadata keys stay in escaped form on the blob and are looked up again after
		/// UnescapeMetadata.
		/// </summary>
		private static class MetadataPropertyNames
		{
			public const string DocumentUri = "DocumentUri";
		}

		public DocumentContainersRepository(AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager)
			: base(connectionStringProvider.GetAzureStorageConnectionString(), "pc-documentcontainers", logManager)
		{
			_logger = logManager.GetLogger(GetType());
		}

		/// <summary>
		/// Lists every index blob under "&lt;CalculateMd5(uri)&gt;/" and parses the segment after
		/// the slash as an ID, for example "abc/42" gives 42. Returns an empty list when nothing
		/// matches.
		/// </summary>
		public List<int> FindDocumentContainerIdsByDocumentUri(string documentUri)
		{
			var blobContainer = GetBlobContainer();

			var containerIds = new List<int>();

			string keyPrefix = CalculateMd5(documentUri) + "/";

			// Paging through AsPages covers all matching blobs, not just the first service page.
			var pageable = blobContainer.GetBlobs(prefix: keyPrefix).AsPages();
			foreach (var page in pageable)
			{
				foreach (var blob in page.Values)
				{
					var keyParts = blob.Name.Split('/');
					containerIds.Add(Convert.ToInt32(keyParts[1]));
				}
			}

			return containerIds;
		}

		public async System.Threading.Tasks.Task DeleteDocumentContainerAsync(int documentContainerId)
		{
			_logger.Debug(nameof(DeleteDocumentContainerAsync), $"Method called for document container ID '{documentContainerId}'.");

			var blobContainer = GetBlobContainer();
			string containerBlobKey = documentContainerId.ToString();

			var containerBlobClient = blobContainer.GetBlobClient(containerBlobKey);
			// Declared outside the try so the metadata can be used after the 404 branch has
			// returned early.
			Response<BlobProperties> blobProperties = null;
			try
			{
				blobProperties = await containerBlobClient.GetPropertiesAsync();
				_logger.Debug(nameof(DeleteDocumentContainerAsync), $"GetProperties called for key '{containerBlobKey}'.");
			}
			catch (RequestFailedException ex) when (ex.Status == 404)
			{
				_logger.Info(nameof(DeleteDocumentContainerAsync), $"Blob not found: {ex.Message}");
				return;
			}
			catch (Exception ex)
			{
				_logger.Debug(nameof(DeleteDocumentContainerAsync), $"An error occurred: {ex.Message}");
				throw;
			}

			// The URI has to come from the container's metadata before that blob is deleted,
			// because the index key is derived from it.
			var unescapedMetadata = UnescapeMetadata(blobProperties.Value.Metadata);
			string documentUri = unescapedMetadata[MetadataPropertyNames.DocumentUri];
			_logger.Debug(nameof(DeleteDocumentContainerAsync), $"DocumentUri: '{documentUri}'");
			string indexEntryKey = BuildIndexEntryKey(documentUri, documentContainerId);
			_logger.Debug(nameof(DeleteDocumentContainerAsync), $"Generated index entry key: '{indexEntryKey}'.");

			await blobContainer.DeleteBlobIfExistsAsync(containerBlobKey);
			_logger.Debug(nameof(DeleteDocumentContainerAsync), $"Deleted BLOB with key '{containerBlobKey}'.");

			await blobContainer.DeleteBlobIfExistsAsync(indexEntryKey);
			_logger.Debug(nameof(DeleteDocumentContainerAsync), $"Deleted BLOB with key '{indexEntryKey}'.");
			// Matches the insert rule: only non-snippet URIs were counted, so only those decrement
			// the counter.
			if (!documentUri.StartsWith("snippet://"))
			{
				ChangeCounter(blobContainer, -1);
				_logger.Debug(nameof(DeleteDocumentContainerAsync), $"Decreased the rows counter.");
			}
		}

		/// <summary>
		/// Downloads the container blob once and takes both its metadata and its content from that
		/// single response. Documents is returned empty, not loaded.
		/// </summary>
		public async System.Threading.Tasks.Task<DocumentContainer> GetDocumentContainerAsync(int documentContainerId)
		{
			var blobContainer = GetBlobContainer();
			string entityKey = documentContainerId.ToString();

			var blobClient = blobContainer.GetBlobClient(entityKey);

			var blob = await blobClient.DownloadAsync();
			var unescapedMetadata = UnescapeMetadata(blob.Value.Details.Metadata);

			var documentContainer = new DocumentContainer
			{
				DocumentContainerId = documentContainerId,
				DocumentUri = unescapedMetadata[MetadataPropertyNames.DocumentUri],
				DocumentFullTextCatalog = await ReadBlobContentAsync(blob),
				Documents = new List<Document>()
			};

			return documentContainer;
		}

		/// <summary>
		/// Reserves a new ID and writes the index entry, then the container blob, then updates the
		/// counter. The ID is also written back to the passed object.
		/// </summary>
		public async System.Threading.Tasks.Task<int> InsertDocumentContainerAsync(DocumentContainer documentContainer)
		{
			var stopwatch = Stopwatch.StartNew();
			var blobContainer = GetBlobContainer();
			stopwatch.Stop();
			_logger.Debug(nameof(InsertDocumentContainerAsync), $"Blob container client was retrieved in {stopwatch.ElapsedMilliseconds} ms.");

			stopwatch.Restart();
			int documentContainerId = GenerateNextUniqueId();
			stopwatch.Stop();
			_logger.Debug(nameof(InsertDocumentContainerAsync), $"Unique ID was generated in {stopwatch.ElapsedMilliseconds} ms.");

			stopwatch.Restart();

			// Create an Index entry
			// Index entries are used to provide a logical link between an Uri and a Document Container ID
			string indexEntryKey = BuildIndexEntryKey(documentContainer.DocumentUri, documentContainerId);
			var indexEntityClient = blobContainer.GetBlobClient(indexEntryKey);
			// The index entry carries no content; its name alone links the URI hash to the ID.
			using (var emptyMemoryStream = new MemoryStream())
			{
				await indexEntityClient.UploadAsync(emptyMemoryStream);
			}

			stopwatch.Stop();
			_logger.Debug(nameof(InsertDocumentContainerAsync), $"Index entity was inserted in {stopwatch.ElapsedMilliseconds} ms.");

			stopwatch.Restart();


			// Create a Container entity
			string entityKey = documentContainerId.ToString();

			var containerEntityClient = blobContainer.GetBlobClient(entityKey);
			var blobUploadOptions = new BlobUploadOptions
			{
				Metadata = EscapeMetadata(new Dictionary<string, string>
				{
					[MetadataPropertyNames.DocumentUri] = documentContainer.DocumentUri
				})
			};
			// The stream wraps DocumentFullTextCatalog despite its variable name, so the catalog
			// bytes become the blob content.
			using (var emptyMemoryStream = new MemoryStream(documentContainer.DocumentFullTextCatalog))
			{
				await containerEntityClient.UploadAsync(emptyMemoryStream, blobUploadOptions);
			}

			stopwatch.Stop();
			_logger.Debug(nameof(InsertDocumentContainerAsync), $"Container entity was inserted in {stopwatch.ElapsedMilliseconds} ms.");

			stopwatch.Restart();

			// Increment row count only for non-snippet document URIs
			if (!documentContainer.DocumentUri.StartsWith("snippet://"))
			{
				ChangeCounter(blobContainer, 1);
			}
			stopwatch.Stop();
			_logger.Debug(nameof(InsertDocumentContainerAsync), $"Counter entity was updated in {stopwatch.ElapsedMilliseconds} ms.");

			documentContainer.DocumentContainerId = documentContainerId;
			return documentContainerId;
		}

		/// <summary>
		/// Reads the counter without changing it. A missing count blob means nothing has been
		/// counted yet, so the result is 0. Other storage errors propagate.
		/// </summary>
		public int GetCount()
		{
			var counterEntityClient = GetBlobContainer().GetBlobClient(CountBlobName);

			try
			{
				var counterEntity = counterEntityClient.Download();

				return ReadBlobContentAsInt32(counterEntity);
			}

			catch (RequestFailedException e)
			{
				if (e.Status == 404)
				{
					return 0;
				}

				throw;
			}
		}

		private string BuildIndexEntryKey(string documentUri, int documentContainerId)
		{
			return CalculateMd5(documentUri) + "/" + documentContainerId;
		}

		/// <summary>
		/// Optimistic read-modify-write of the counter. It downloads the value with its ETag and
		/// uploads value+delta only if the ETag still matches. For example, 5 with delta -1 uploads
		/// 4. The loop ends only on success or on a rethrown error.
		/// </summary>
		private void ChangeCounter(BlobContainerClient blobContainer, int delta)
		{
			_logger.Debug(nameof(ChangeCounter), $"Method called with delta '{delta}'.");

			var counterEntityClient = blobContainer.GetBlobClient(CountBlobName);

			bool counterUpdated = false;
			int retryCount = 0;

			while (!counterUpdated)
			{
				if (retryCount > 0)
				{
					_logger.Debug(nameof(ChangeCounter), $"Retrying ChangeCounter operation (retry attempt: {retryCount}).");
				}
				try
				{
					// Retrieve current counter value
					_logger.Debug(nameof(ChangeCounter), $"Retrieving current counter.");
					var counterEntity = counterEntityClient.Download();
					var newCounterValue = ReadBlobContentAsInt32(counterEntity);
					_logger.Debug(nameof(ChangeCounter), $"Current counter value is '{newCounterValue}'.");

					// Apply delta to counter value
					newCounterValue += delta;

					// Upload new counter value with concurrency string "If-Match" condition
					_logger.Debug(nameof(ChangeCounter), $"Uploading new counter value '{newCounterValue}'.");
					var blobUploadOptions = new BlobUploadOptions
					{
						Conditions = new BlobRequestConditions
						{
							IfMatch = counterEntity.Value.Details.ETag
						}
					};
					// The value is stored as the raw bytes from BitConverter, the same form
					// ReadBlobContentAsInt32 decodes.
					using (var dataStream = new MemoryStream(BitConverter.GetBytes(newCounterValue)))
					{
						counterEntityClient.Upload(dataStream, blobUploadOptions);
					}

					_logger.Debug(nameof(ChangeCounter), $"New counter value successfully uploaded.");

					counterUpdated = true;
				}

				catch (RequestFailedException ex)
				{

					_logger.Debug(nameof(ChangeCounter), $"Exception occurred: ", ex);
					// The counter does not exist yet, so it is created holding delta itself.
					if (ex.Status == 404)
					{
						_logger.Debug(nameof(ChangeCounter), $"Counter entry not found in the BLOB container, inserting a new entry with value '{delta}'.");
						// Counter entry not found in the BLOB container, insert a new entry
						try
						{
							using (var dataStream = new MemoryStream(BitConverter.GetBytes(delta)))
							{
								// The overwrite flag is false, so if another writer created the
								// blob first this upload fails. The loop then reads and updates
								// the existing counter.
								counterEntityClient.Upload(dataStream, false);
								counterUpdated = true;
							}
						}
						catch (RequestFailedException ex2)
						{
							_logger.Debug(nameof(ChangeCounter), "Insert counter operation failed with exception: ", ex2);
						}
					}
					else if (ex.Status == 412)
					{
						_logger.Debug(nameof(ChangeCounter), "A conflict detected while updating the counter, need to retry.");
					}
					else
					{
						_logger.Debug(nameof(ChangeCounter), "Unhandled exception detected, rethrowing.");
						throw;
					}
				}

				retryCount++;
			}

			_logger.Debug(nameof(ChangeCounter), $"Method successfully exited.");
		}

		private int ReadBlobContentAsInt32(Response<BlobDownloadInfo> blobEntry)
		{
			// Assumes the blob holds at least 4 bytes; reads repeat until the whole content is in.
			byte[] blobContent = new byte[blobEntry.Value.ContentLength];
			// read starts at 1 only so the first pass runs. A zero-byte read ends the loop early
			// instead of spinning.
			for (int offset = 0, read = 1; offset < blobContent.Length && read > 0; offset += read)
			{
				read = blobEntry.Value.Content.Read(blobContent, offset, blobContent.Length - offset);
			}
			return BitConverter.ToInt32(blobContent, 0);
		}
	}
}
