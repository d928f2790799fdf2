/*
 * Implements the preview storage interface over five Amazon repositories, all built on one shared
 * container repository. Public methods are synchronous and block on the repositories' async calls.
 * Independent reads are started together and awaited as a group, and elapsed time is logged when a
 * logger exists. Reads assemble a container with its documents and metadata, or a page with its
 * resources. Inserts create the container first, then each document, then that document's pages,
 * resources and metadata stamped with the new ids; deletes, size and object count go to the
 * container repository.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

using RallaRen.Longitude.Logging;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Entities;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Management;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Repositories;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage
{
    public class AmzPreviewStorage : IPreviewStorage
    {
        /// <summary>
        /// The container repository owns the connection; the document, page, resource and metadata
        /// repositories are built on top of it, so they all reach the same storage.
        /// </summary>
        private readonly AmzContainerRepository _containerRepository;
        private readonly AmzDocumentRepository _documentRepository;
        private readonly AmzPageRepository _pageRepository;
        private readonly AmzResourceRepository _resourceRepository;
        private readonly AmzMetadataRepository _metadataRepository;

        private readonly ILongitudeLog _logger;

        public AmzPreviewStorage(AmzStorageConnectionStringProvider connectionStringProvider, ILogManager logManager)
        {
            _containerRepository = new AmzContainerRepository(connectionStringProvider.GetAmazonStorageConnectionString(), logManager);
            _documentRepository = new AmzDocumentRepository(_containerRepository);
            _pageRepository = new AmzPageRepository(_containerRepository);
            _resourceRepository = new AmzResourceRepository(_containerRepository);
            _metadataRepository = new AmzMetadataRepository(_containerRepository);

            // The logger is null when no log manager is given, and the Info calls below are then
            // skipped.
            _logger = logManager?.GetLogger(GetType());
        }

        public AmzPreviewStorage(string connectionString, ILogManager logManager)
        {
            _containerRepository = new AmzContainerRepository(connectionString, logManager);
            _documentRepository = new AmzDocumentRepository(_containerRepository);
            _pageRepository = new AmzPageRepository(_containerRepository);
            _resourceRepository = new AmzResourceRepository(_containerRepository);
            _metadataRepository = new AmzMetadataRepository(_containerRepository);

            _logger = logManager?.GetLogger(GetType());
        }

        /// <summary>
        /// The container and its document list are fetched concurrently, then each document's
        /// metadata is fetched concurrently; a failure in any task surfaces from Task.WaitAll or
        /// WhenAll.
        /// </summary>
        public DocumentContainer GetDocumentContainer(int documentContainerId)
        {
            Stopwatch timer = Stopwatch.StartNew();

            Task<DocumentContainer> containerTask = _containerRepository.GetContainerAsync(documentContainerId);
            Task<List<Document>> documentsTask = _documentRepository.GetDocumentsAsync(documentContainerId);

            Task.WaitAll(containerTask, documentsTask);
            containerTask.Result.Documents = documentsTask.Result;

            List<Task<List<DocumentMetadata>>> tasks = new List<Task<List<DocumentMetadata>>>();
            // One metadata task is created per document in list order, and Task.WhenAll returns
            // the results in that same order.
            containerTask.Result.Documents.ForEach(x => tasks.Add(_metadataRepository.GetDocumentMetadataAsync(documentContainerId, x.DocumentId)));
            List<DocumentMetadata>[] metadata = Task.WhenAll(tasks).GetAwaiter().GetResult();
            for (int i = 0; i < metadata.Length; i++) // it will work if tasks array was not filtered (there are no null results)
            {
                List<DocumentMetadata> documentMetadata = metadata[i];
                // Documents with an empty metadata list keep whatever Metadata the document
                // repository gave them.
                if (documentMetadata.Count == 0)
                {
                    continue;
                }

                // find appropriate document 
                Document document = containerTask.Result.Documents.First(x => x.DocumentId == documentMetadata[0].DocumentId);
                document.Metadata = documentMetadata;
            }
            timer.Stop();
            _logger?.Info("AMZ: GetDocumentContainer", $"Elapsed time: {timer.ElapsedMilliseconds} ms");
            return containerTask.Result;
        }

        /// <summary>
        /// The Lucene document id is first resolved to the stored document. That document's
        /// DocumentId then keys the page read and the resource read, which run concurrently;
        /// cachedResources is passed to the resource repository unchanged.
        /// </summary>
        public DocumentPage GetDocumentPage(int documentContainerId, int luceneDocumentId, int pageNumber, string[] cachedResources)
        {
            Stopwatch timer = Stopwatch.StartNew();
            // The async call runs on a thread-pool thread and the caller blocks on it, so the
            // awaited continuation does not need the blocked calling thread's synchronization
            // context.
            AmzDocument documentReference = Task.Run(() => _documentRepository.GetDocumentAsync(documentContainerId, luceneDocumentId)).GetAwaiter().GetResult();

            Task<DocumentPage> pageTask = _pageRepository.GetDocumentPageAsync(documentContainerId, documentReference.DocumentId, pageNumber);
            Task<IEnumerable<Resource>> resourceTask = _resourceRepository.GetResourceAsync(documentContainerId, documentReference.DocumentId, cachedResources);

            Task.WaitAll(pageTask, resourceTask);
            // The resources are materialized into a list and attached to the returned page.
            pageTask.Result.Resources = resourceTask.Result.ToList();
            timer.Stop();
            _logger?.Info("AMZ: GetDocumentPage", $"Elapsed time: {timer.ElapsedMilliseconds} ms");
            return pageTask.Result;
        }

        /// <summary>
        /// Blocks until the insert finishes and returns the new container id.
        /// </summary>
        public int InsertDocument(DocumentContainer documentContainer)
        {
            return Task.Run(() => InsertDocumentAsync(documentContainer)).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Ids flow downward in order. The container is created first because its id is written
        /// onto each document, and each document is created before its children because its new id
        /// is written onto each resource, page and metadata entry. These ids are set on the
        /// caller's objects themselves.
        /// </summary>
        public int InsertDocumentAsync(DocumentContainer documentContainer)
        {
            Stopwatch timer = Stopwatch.StartNew();

            int containerId = Task.Run(() => _containerRepository.CreateContainerAsync(documentContainer)).GetAwaiter().GetResult();

            // Documents are processed concurrently, one async lambda per document, and each lambda
            // blocks until all of its children are written. The outer wait therefore ends only
            // after every write, and any failure arrives as an AggregateException.
            Task.WaitAll(
                documentContainer.Documents.Select(
                    async doc =>
                    {
                        doc.DocumentContainerId = containerId;
                        int docId = await _documentRepository.CreateDocumentAsync(doc);

                        // there is a parallel insert of page count and resource attributes
                        List<Task> tasks = new List<Task>();
                        tasks.AddRange(doc.Resources.Select(resource =>
                        {
                            resource.DocumentId = docId;
                            return _resourceRepository.CreateResourceAsync(containerId, resource);
                        }));
                        tasks.AddRange(doc.Pages.Select(page =>
                        {
                            page.DocumentId = docId;
                            return _pageRepository.CreateDocumentPageAsync(containerId, page);
                        }));

                        tasks.AddRange(doc.Metadata.Select(metadata =>
                        {
                            metadata.DocumentId = docId;
                            return _metadataRepository.CreateMetadataAsync(containerId, metadata);
                        }));

                        Task.WaitAll(tasks.ToArray());
                    }).ToArray());
            timer.Stop();
            _logger?.Info("AMZ: InsertDocumentAsync", $"Elapsed time: {timer.ElapsedMilliseconds} ms");
            return containerId;
        }

        /// <summary>
        /// Deletion is delegated entirely to the container repository; this method only adds
        /// timing.
        /// </summary>
        public void DeleteDocument(int documentContainerId)
        {
            var timer = Stopwatch.StartNew();
            _containerRepository.DeleteContainer(documentContainerId);
            timer.Stop();
            _logger?.Info("AMZ: DeleteDocument", $"Elapsed time: {timer.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Expects a root element whose child elements each carry a ContainerID attribute; the
        /// containers are deleted one at a time in document order. For example, a child with
        /// ContainerID="7" deletes container 7. A child without the attribute yields a null string,
        /// which Convert.ToInt32 turns into 0.
        /// </summary>
        public void DeletePreviewsFromCache(string xml)
        {
            var timer = Stopwatch.StartNew();
            XDocument xDocument = XDocument.Parse(xml);
            // XDocument.Parse already throws on malformed text; this check covers a document
            // without a root.
            if (xDocument.Root == null)
            {
                throw new InvalidOperationException("Xml is corrupted");
            }
            foreach (var element in xDocument.Root.Elements())
            {
                int documentContainerId = Convert.ToInt32((string)element.Attribute("ContainerID"));
                DeleteDocument(documentContainerId);
            }
            timer.Stop();
            _logger?.Info("AMZ: DeletePreviewsFromCache", $"Elapsed time: {timer.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Converts the bucket size in bytes to megabytes. The "###.##" format shows up to two
        /// decimals with no leading zero: 1572864 bytes gives "1.5 Mb", 524288 gives ".5 Mb", and 0
        /// gives " Mb".
        /// </summary>
        public string GetDatabaseSize()
        {
            var bytesAmount = Task.Run(() => _containerRepository.SizeOfBucket()).GetAwaiter().GetResult();
            var mbAmount = ConvertBytesToMB(bytesAmount);
            return $"{mbAmount:###.##} Mb";
        }

        /// <summary>
        /// The conversions use binary units: KB is 1024 bytes, MB is 1024² and GB is 1024³.
        /// </summary>
        public static double ConvertBytesToKB(long bytes)
        {
            return bytes / 1024d;
        }

        public static double ConvertBytesToMB(long bytes)
        {
            return bytes / 1048576d;
        }

        public static double ConvertBytesToGB(long bytes)
        {
            return bytes / 1073741824d;
        }

        /// <summary>
        /// Returns the object count the container repository reports for the bucket.
        /// </summary>
        public int GetPreviewsNumber()
        {
            return Task.Run(() => _containerRepository.ObjectsInBucket()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unlike GetDocumentPage, the Lucene document id goes straight to the page repository
        /// without first being resolved to a stored document.
        /// </summary>
        public byte[] GetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber)
        {
            Stopwatch timer = Stopwatch.StartNew();
            byte[] thumbnail = Task.Run(() => _pageRepository.GetPageThumbnailAsync(documentContainerId, luceneDocumentId, pageNumber)).GetAwaiter().GetResult();
            timer.Stop();
            _logger?.Info("AMZ: GetPageThumbnail", $"Elapsed time: {timer.ElapsedMilliseconds} ms");
            return thumbnail;
        }

        /// <summary>
        /// Blocks until the thumbnail write completes.
        /// </summary>
        public void SetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber, byte[] thumbnail)
        {
            Stopwatch timer = Stopwatch.StartNew();
            Task.Run(() => _pageRepository.SetPageThumbnailAsync(documentContainerId, luceneDocumentId, pageNumber, thumbnail)).GetAwaiter().GetResult();
            timer.Stop();
            _logger?.Info("AMZ: SetPageThumbnail", $"Elapsed time: {timer.ElapsedMilliseconds} ms");
        }
    }
}
