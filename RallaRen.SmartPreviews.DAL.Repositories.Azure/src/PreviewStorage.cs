/*
 * Implements preview storage as a synchronous facade over async repository work: each public call
 * runs a private async method on the thread pool and blocks for its result. A container owns
 * documents, and each document owns resources, pages and metadata, all addressed by the document
 * ID issued at insert. Inserts first delete every container with the same document URI and then
 * write the container, documents and their children. Deletes remove the children first and the
 * container last, and reads rebuild the container or page from the separate repositories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure;

internal class PreviewStorage : IPreviewStorage
{
    private readonly DocumentContainersRepository _documentContainersRepository;
    private readonly DocumentsRepository _documentsRepository;
    private readonly ResourcesRepository _resourcesRepository;
    private readonly MetadataRepository _metadataRepository;
    private readonly DocumentPagesRepository _documentPagesRepository;
    private readonly ILongitudeLog _logger;

    /// <summary>
    /// Every repository is built from the same connection string provider and log manager, so they
    /// all point at the same storage account.
    /// </summary>
    public PreviewStorage(AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager)
    {
        _documentContainersRepository = new DocumentContainersRepository(connectionStringProvider, logManager);
        _documentsRepository = new DocumentsRepository(connectionStringProvider, logManager);
        _resourcesRepository = new ResourcesRepository(connectionStringProvider, logManager);
        _metadataRepository = new MetadataRepository(connectionStringProvider, logManager);
        _documentPagesRepository = new DocumentPagesRepository(connectionStringProvider, logManager);

        _logger = logManager.GetLogger(GetType());
    }

    public void DeleteDocument(int documentContainerId)
    {
        RunAsyncMethodSynchronously(() => DeleteDocumentAsync(documentContainerId));
    }

    /// <summary>
    /// Each child element of the root is treated as one container to delete, read from its
    /// ContainerID attribute. If that attribute is missing, Convert.ToInt32 of a null string yields
    /// 0, and container 0 is deleted.
    /// </summary>
    public void DeletePreviewsFromCache(string xml)
    {
        var document = XDocument.Parse(xml);

        if (document.Root == null)
        {
            throw new InvalidOperationException("Xml is corrupted");
        }

        foreach (XElement item in document.Root.Elements())
        {
            var documentContainerId = Convert.ToInt32((string?) item.Attribute("ContainerID"));
            DeleteDocument(documentContainerId);
        }
    }

    /// <summary>
    /// A fixed placeholder, since no size is computed for this storage.
    /// </summary>
    public string GetDatabaseSize()
    {
        return "N/A";
    }

    public DocumentContainer GetDocumentContainer(int documentContainerId)
    {
        return RunAsyncMethodSynchronously(() => GetDocumentContainerAsync(documentContainerId));
    }

    public DocumentPage GetDocumentPage(int documentContainerId, int luceneDocumentId, int pageNumber, string[] cachedResources)
    {
        return RunAsyncMethodSynchronously(() => GetDocumentPageAsync(documentContainerId, luceneDocumentId, pageNumber, cachedResources));
    }

    public int GetPreviewsNumber()
    {
        return _documentContainersRepository.GetCount();
    }

    /// <summary>
    /// The timing covers the whole replace-and-insert, including the removal of earlier containers
    /// with the same URI.
    /// </summary>
    public int InsertDocument(DocumentContainer documentContainer)
    {
        Stopwatch sw = Stopwatch.StartNew();
        int documentContainerId = RunAsyncMethodSynchronously(() => InsertDocumentAsync(documentContainer));
        sw.Stop();
        _logger.Debug("InsertDocument", $"Preview data for document '{documentContainer.DocumentUri}' was inserted " + $"in {sw.ElapsedMilliseconds} ms.");

        return documentContainerId;
    }

    public byte[] GetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber)
    {
        return RunAsyncMethodSynchronously(() => GetPageThumbnailAsync(documentContainerId, luceneDocumentId, pageNumber));
    }

    public void SetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber, byte[] thumbnail)
    {
        RunAsyncMethodSynchronously(() => SetPageThumbnailAsync(documentContainerId, luceneDocumentId, pageNumber, thumbnail));
    }

	/// <summary>
	/// The document list is read before anything is removed because its DocumentIds are the only
	/// keys for resources and pages. Children go first and the container goes last. Resources, and
	/// then pages, are deleted in parallel per document, and each Parallel.ForEach blocks until it
	/// finishes.
	/// </summary>
	private async Task DeleteDocumentAsync(int documentContainerId)
	{
		var sw = Stopwatch.StartNew();

		_logger.Debug("DeleteDocumentAsync", $"Method called for document container ID '{documentContainerId}'.");

		// deleting documents
		List<Document> documents = _documentsRepository.GetDocuments(documentContainerId);
		Parallel.ForEach(documents, (x) =>
		{
			_resourcesRepository.DeleteDocumentResources(x.DocumentId);
		});

		Parallel.ForEach(documents, (x) =>
		{
			_documentPagesRepository.DeleteDocumentPages(x.DocumentId);
		});

		_metadataRepository.DeleteMetadata(documentContainerId);
		_documentsRepository.DeleteContainerDocuments(documentContainerId);
		await _documentContainersRepository.DeleteDocumentContainerAsync(documentContainerId);

		sw.Stop();
		_logger.Info("AZ: DeleteDocumentAsync", $"Elapsed time: {sw.ElapsedMilliseconds} ms");
	}

	/// <summary>
	/// Metadata is fetched for the whole container and attached to the document whose DocumentId
	/// matches. The list is created on the first match, and entries with no matching document are
	/// dropped.
	/// </summary>
	private async Task<DocumentContainer> GetDocumentContainerAsync(int documentContainerId)
	{
		var sw = Stopwatch.StartNew();

		DocumentContainer documentContainer = await _documentContainersRepository.GetDocumentContainerAsync(documentContainerId);

		documentContainer.Documents = _documentsRepository.GetDocuments(documentContainer.DocumentContainerId);

		foreach (DocumentMetadata metadata in await _metadataRepository.GetMetadataAsync(documentContainer.DocumentContainerId))
		{
			Document? doc = documentContainer.Documents.FirstOrDefault(d => d.DocumentId == metadata.DocumentId);
			if (doc != null)
			{
				(doc.Metadata ??= new List<DocumentMetadata>()).Add(metadata);
			}
		}

		sw.Stop();
		_logger.Info("AZ: GetDocumentContainerAsync", $"Elapsed time: {sw.ElapsedMilliseconds} ms");

		return documentContainer;
	}

	/// <summary>
	/// Only resources the client lacks are downloaded and written back into their slot on the page.
	/// For example, page keys [5,7,9] with cachedResources ["7"] fetch 5 and 9 into slots 0 and 2,
	/// and slot 1 keeps the entry the page load returned. A non-numeric cached key makes
	/// Convert.ToInt32 throw before any fetch.
	/// </summary>
	private async Task<DocumentPage> GetDocumentPageAsync(int documentContainerId, int luceneDocumentId, int pageNumber, string[] cachedResources)
	{
		var sw = Stopwatch.StartNew();

		DocumentContainer documentContainer = await _documentContainersRepository.GetDocumentContainerAsync(documentContainerId);
		Document document = _documentsRepository.GetDocument(documentContainer.DocumentContainerId, luceneDocumentId);

		DocumentPage documentPage = await _documentPagesRepository.GetDocumentPageAsync(document.DocumentId, pageNumber);

		// those are resources that we have in the cache on the client.
		var resourcesAlreadyCached = new HashSet<int>(cachedResources.Select(x => Convert.ToInt32(x)));

		var tasksToWaitFor = new List<Task>();

		for (var i = 0; i < documentPage.Resources.Count; i++)
		{
			if (!resourcesAlreadyCached.Contains(documentPage.Resources[i].Key))
			{
				// The loop variable is shared across iterations, so without this copy every
				// continuation would see the final value of i and write to the wrong slot.
				var resourceIndex = i;
				// If a fetch fails, x.Result throws inside the continuation, which faults it and
				// makes the WhenAll below fail.
				tasksToWaitFor.Add(_resourcesRepository.GetResourceAsync(document.DocumentId, documentPage.Resources[resourceIndex].Key).ContinueWith((x) => documentPage.Resources[resourceIndex] = x.Result));
			}
		}

		await Task.WhenAll(tasksToWaitFor);

		sw.Stop();
		_logger.Info("AZ: GetDocumentPageAsync", $"Elapsed time: {sw.ElapsedMilliseconds} ms");

		return documentPage;
	}

	/// <summary>
	/// Deleting earlier containers with the same URI first makes a repeated insert replace the
	/// previous preview instead of adding a second one.
	/// </summary>
	private async Task<int> InsertDocumentAsync(DocumentContainer documentContainer)
	{
		var sw = Stopwatch.StartNew();
		var stopwatch = Stopwatch.StartNew();

		List<int> documentContainerIds = _documentContainersRepository.FindDocumentContainerIdsByDocumentUri(documentContainer.DocumentUri);

		// ToList starts all deletions at once; without it, the Count in the log would enumerate
		// the query again and run the deletions twice.
		var deleteTasks = documentContainerIds.Select(x => DeleteDocumentAsync(x)).ToList();
		await Task.WhenAll(deleteTasks);

		stopwatch.Stop();
		_logger.Debug("InsertDocumentAsync", $"Existing containers ({deleteTasks.Count} items) were removed " + $"in {stopwatch.ElapsedMilliseconds} ms.");

		stopwatch.Restart();
		// The container must exist first because its returned ID is stamped on every document
		// before that document is inserted.
		int documentContainerId = await _documentContainersRepository.InsertDocumentContainerAsync(documentContainer);
		stopwatch.Stop();
		_logger.Debug("InsertDocumentAsync", "Document container item was inserted " + $"in {stopwatch.ElapsedMilliseconds} ms.");

		stopwatch.Restart();
		var insertTasks = documentContainer.Documents.Select(async document =>
		{
			document.DocumentContainerId = documentContainerId;
			// The document is inserted synchronously so its new ID is known before the resource,
			// page and metadata inserts that need it. Those inserts then run concurrently.
			int documentId = _documentsRepository.InsertDocument(document);
			document.DocumentId = documentId;

			var subTasks = new List<Task>();
			subTasks.AddRange(document.Resources.Select(resource =>
				{
					resource.DocumentId = documentId;
					return _resourcesRepository.InsertResourceAsync(resource);
				}));

			subTasks.AddRange(document.Pages.Select(documentPage =>
				{
					documentPage.DocumentId = documentId;
					return _documentPagesRepository.InsertDocumentPageAsync(documentPage);
				})
			);

			subTasks.AddRange(document.Metadata.Select(metadata =>
				{
					metadata.DocumentId = documentId;
					// Metadata rows are keyed by the container ID as well as the document ID,
					// which matches GetMetadataAsync reading them back per container.
					return _metadataRepository.InsertMetadataAsync(documentContainerId, metadata);
				}));
			await Task.WhenAll(subTasks);
		}).ToList();

		await Task.WhenAll(insertTasks);
		_logger.Debug("InsertDocumentAsync", $"Documents ({insertTasks.Count} items) were inserted " + $"in {stopwatch.ElapsedMilliseconds} ms.");

		sw.Stop();
		_logger.Info("AZ: InsertDocumentAsync", $"Elapsed time: {sw.ElapsedMilliseconds} ms");

		return documentContainerId;
	}

	/// <summary>
	/// The container is loaded first and its ID is used with the Lucene document ID to find the
	/// stored document, whose DocumentId keys the page thumbnail.
	/// </summary>
	private async Task<byte[]> GetPageThumbnailAsync(int documentContainerId, int luceneDocumentId, int pageNumber)
	{
		var sw = Stopwatch.StartNew();
		DocumentContainer documentContainer = await _documentContainersRepository.GetDocumentContainerAsync(documentContainerId);
		Document document = _documentsRepository.GetDocument(documentContainer.DocumentContainerId, luceneDocumentId);

		byte[] thumbnailforthequery = await _documentPagesRepository.GetPageThumbnailAsync(document.DocumentId, pageNumber);

		sw.Stop();
		_logger.Info("AMZ: GetPageThumbnailAsync", $"Elapsed time: {sw.ElapsedMilliseconds} ms");

		return thumbnailforthequery;
	}

	private async Task SetPageThumbnailAsync(int documentContainerId, int luceneDocumentId, int pageNumber, byte[] thumbnail)
	{
		var sw = Stopwatch.StartNew();
		DocumentContainer documentContainer = await _documentContainersRepository.GetDocumentContainerAsync(documentContainerId);
		Document document = _documentsRepository.GetDocument(documentContainer.DocumentContainerId, luceneDocumentId);

		await _documentPagesRepository.SetPageThumbnailAsync(document.DocumentId, pageNumber, thumbnail);

		sw.Stop();
		_logger.Info("AZ: SetPageThumbnailAsync", $"Elapsed time: {sw.ElapsedMilliseconds} ms");
	}

	/// <summary>
	/// Task.Run moves the async work off the caller's synchronization context, so blocking here
	/// does not wait on a context the work needs. GetAwaiter().GetResult() rethrows the original
	/// exception rather than an AggregateException.
	/// </summary>
	private T RunAsyncMethodSynchronously<T>(Func<Task<T>> action)
		=> Task.Run(action).GetAwaiter().GetResult();

	private void RunAsyncMethodSynchronously(Func<Task> action)
		=> Task.Run(action).GetAwaiter().GetResult();
}
