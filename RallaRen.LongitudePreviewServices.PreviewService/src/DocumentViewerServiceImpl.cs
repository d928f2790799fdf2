/*
 * Serves document previews, page thumbnails, document properties, reviews and research notebook
 * pages to web service callers. Most public methods first pass the caller's search URL through the
 * alternate mapping manager to get an index URL, then call repositories and providers inside
 * RunWithElevatedPrivileges delegates, writing the results into captured locals. DownloadDocument
 * looks for a stored document container first; if there is none and a service URL is given, it
 * fetches the file through a fetcher and streams it over WCF to a preview generator service, then
 * builds the same DocumentPackageData from the returned package. The loader injected in the
 * constructor supplies every collaborator, and the search service type is read once at
 * construction. One static notebook exporter is shared by every instance, and most review and
 * notebook failures call CheckDatabaseStatus before rethrowing.
 */
using RallaRen.DocumentPreview.Common;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.ConfigurationStorageDAL.Business;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.DocumentPreviewProvider;
using RallaRen.Library.Entities;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface.Exceptions;
using RallaRen.LongitudePreviewServices.PreviewService.Exceptions;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.LongitudePreviewServices.PreviewService.ResearchNotebook;
using RallaRen.LongitudePreviewServices.PreviewService.UserActionTracker;
using RallaRen.Longitude.Common.AlternateMapping;
using RallaRen.Longitude.Common.UserProfiles;
using RallaRen.Longitude.CewsWrapper;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.ThreadedProcessor;
using RallaRen.Longitude.WebServer.Common;
using RallaRen.PreviewConsumption.Common;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using InMemoryOutput = RallaRen.DocumentConversion.InMemoryOutput;
using DocumentMetadata = RallaRen.DocumentPreview.WebServices.DTO.DocumentMetadata;
using ProcessedDocument = RallaRen.Library.ConfigurationStorageDAL.Business.ProcessedDocument;

namespace RallaRen.LongitudePreviewServices.PreviewService
{
    /// <summary>
    /// Each instance keeps the loader, preview provider, mapping manager, logger and cached search
    /// service type for its whole life, and no public method changes them, so concurrent calls
    /// share only these references and the static exporter.
    /// </summary>
    public class DocumentViewerServiceImpl
    {
        #region Constants
        private const string AbsolutUrlToken = "http";
        /// <summary>
        /// DownloadDocument looks for a property with this name (case-insensitive) to find the
        /// connector URI for the fetcher, and GetItemsPreviewExist includes it in the property
        /// names it requests.
        /// </summary>
        public const string ConnectorMetadataProperty = "escbasecrawlurl";
        public const string PathMetadataProperty = "OriginalPath";
        public const string ConnectorUri = "spworks://";
        /// <summary>
        /// DownloadPage uses this page number when the caller passes -1, and CreateDocument uses it
        /// as the index of the single in-memory page it builds.
        /// </summary>
        private const int ThumbnailPageIndex = 1;
        private const int ThumbnailSize = 800;
        #endregion


        #region Fields
        /// <summary>
        /// Reads and writes stored previews: document containers, pages and page thumbnails; it is
        /// also handed to OfficeExportWorker for Word and PowerPoint exports.
        /// </summary>
        private readonly DocumentPreviewProvider m_DocumentPreviewProvider;
        private readonly UnityContainerLoader m_UnityContainerLoader;
        /// <summary>
        /// Assigned inside a lambda in the constructor, which C# permits only for a field that is
        /// not readonly; no shown method assigns it after that, so every property metadata provider
        /// is created for the value read at construction.
        /// </summary>
        private SearchServiceType m_ServiceType;
        /// <summary>
        /// Converts a search URL into the index URL under which previews, reviews and processed
        /// documents are stored; each call to GetIndexUrl here runs with elevated privileges.
        /// </summary>
        private readonly AlternateMappingManager m_MappingManager;
        private readonly ILongitudeLog m_Logger;
        /// <summary>
        /// Static, so all instances share one exporter; it is built from the dependencies of
        /// whichever instance is constructed first.
        /// </summary>
        private static ResearchNotebookExporter m_Exporter;
        /// <summary>
        /// Guards the one-time creation of the static exporter when several instances are
        /// constructed at the same time.
        /// </summary>
        private static readonly object m_ExporterSyncRoot = new object();
        /// <summary>
        /// Obtained through the Instance property of a newly created processor; QueuedGeneration
        /// sets its usage level and hands it generation batches.
        /// </summary>
        private ThreadedPreviewProcessor<QueuedGenerationData<CewsItemProperties>> m_ThreadProcessor
            = new ThreadedPreviewProcessor<QueuedGenerationData<CewsItemProperties>>().Instance;
        #endregion

        #region Initialization
        /// <summary>
        /// Throws ArgumentException when the loader is null or when no configuration storage is
        /// returned for the configured database connection string. The logger is assigned last, so
        /// a failure in any earlier step cannot be logged by this instance.
        /// </summary>
        public DocumentViewerServiceImpl(UnityContainerLoader unityContainerLoader)
        {
            if (unityContainerLoader == null)
                throw new ArgumentException("unity container is null!");

            m_UnityContainerLoader = unityContainerLoader;

            // The preview provider gets its configuration, processed-documents repository and
            // previews repository factory from the loader, so it reads the same stores as the rest
            // of this class.
            m_DocumentPreviewProvider = new DocumentPreviewProvider(
                m_UnityContainerLoader.ConfigurationManager,
                m_UnityContainerLoader.ProcessedDocumentsRepository,
                m_UnityContainerLoader.PreviewsRepositoryFactory);

            // DownloadFile repeats this same factory call with the same connection string to reach
            // exported files.
            var configurationStorage = ConfigurationStorageFactory.GetInstance(
                m_UnityContainerLoader.ConfigurationManager.LongitudeDatabaseConnectionString);
            if (configurationStorage == null)
                throw new ArgumentException("configurationStorage is null!");

            m_MappingManager = new AlternateMappingManager(configurationStorage);
            // The search service type is read under elevated privileges and cached; a change in
            // configuration storage is seen only by instances created after the change.
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(() =>
            {
                m_ServiceType = configurationStorage.GetSearchServiceType();
            });
            // Double-checked only inside the lock: the first constructor to get the lock creates
            // the exporter, and every later constructor finds it non-null and reuses it, even if
            // its own loader supplies different dependencies.
            lock (m_ExporterSyncRoot)
            {
                if (m_Exporter == null)
                    m_Exporter = new ResearchNotebookExporter(configurationStorage, new RallaRen.SmartPreviews.DAL.Repositories.SqlServer.ResearchNotebookRepository(GetUserProfilesConnectionStringProvider()),
                                                              m_UnityContainerLoader.SecurityProvider, m_UnityContainerLoader.FrameworkWrapper,
                                                              m_UnityContainerLoader.DatabaseChecker, m_UnityContainerLoader.DownloadProxy, m_UnityContainerLoader);
            }

            m_Logger = m_UnityContainerLoader.LogManager.GetLogger(typeof(DocumentViewerServiceImpl));
        }
        #endregion

        /// <summary>
        /// Builds a one-page in-memory document for rendering: it downloads the page with
        /// DownloadPage, deserializes its page XML, and attaches each returned resource both to the
        /// document's resource collection and to the page. GenerateThumbnail relies on the result
        /// having exactly one page at index 0.
        /// </summary>
        private InMemoryOutput.Document CreateDocument(NotebookPageKeyData pageID)
        {
            // An empty list reports no resource IDs as already held; DownloadPage copies into
            // RequestedResources only those resources that come back with data.
            var doc = DownloadPage(pageID.DocumentUri, pageID.LuceneDocumentId, pageID.PageNumber, new List<string>());
            var page = new InMemoryOutput.Page(ThumbnailPageIndex, PageXmlSerializer.Deserialize(doc.PageXml));
            var result = new InMemoryOutput.Document();
            foreach (var resource in doc.RequestedResources)
            {
                // The resource type travels through DocumentPageData as an int (DownloadPage casts
                // it with (int)resource.Type), so it is cast back to the in-memory enum here.
                var internalResource = new InMemoryOutput.Resource(resource.ResourceId, (InMemoryOutput.ResourceType)resource.Type, resource.Data);
                result.Resources.AddResource(internalResource);
                page.AddResource(internalResource);
            }
            result.Pages.Add(page);
            return result;
        }

        /// <summary>
        /// Renders the first page of the built document to a JPEG of the requested dimensions at
        /// quality 80. Rendering runs on a separate STA thread that the caller waits for, so the
        /// method is synchronous; any exception from the render thread is stored and rethrown on
        /// the calling thread, and the JPEG bytes are returned otherwise.
        /// </summary>
        private byte[] GenerateThumbnail(NotebookPageKeyData pageID, int thumbnailXDim, int thumbnailYDim)
        {
            byte[] image = null;
            // The document is built on the calling thread before the render thread starts, so
            // download and mapping failures surface directly here and not through the captured
            // exception.
            InMemoryOutput.Document doc = CreateDocument(pageID);
            // Captured by the thread delegate; it stays null when rendering succeeds.
            Exception asyncException = null;
            Thread thumbnailThread = new Thread(() =>
            {
                try
                {
                    // Renders doc.Pages[0], the single page CreateDocument added, with no page
                    // rendering options.
                    using (var stream = new RallaRen.Thumbnails.WPFRenderer.ThumbnailGenerator().MakeThumbnailFromPage(doc.Pages[0], thumbnailXDim, thumbnailYDim, (RallaRen.Silverlight.PageRenderingOptions)null, true))
                    {
                        // The rendered stream is decoded into a System.Drawing image so it can be
                        // re-encoded as JPEG with an explicit quality setting.
                        var bitmap = System.Drawing.Image.FromStream(stream);
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // Quality 80 on the JPEG encoder's 0 to 100 scale.
                            SaveBitmapToJpeg(bitmap, ms, 80);
                            image = ms.ToArray();
                        }
                    }
                }
                catch (Exception e)
                {
                    asyncException = e;
                }
            });
            // The WPF-based renderer needs a single-threaded apartment thread, which thread pool
            // and service request threads are not, hence the dedicated thread.
            thumbnailThread.SetApartmentState(ApartmentState.STA);
            thumbnailThread.Start();
            // Join blocks until rendering ends, so image and asyncException are read only after
            // the render thread has finished writing them.
            thumbnailThread.Join();
            if (asyncException != null)
            {
                // Rethrowing here turns a render failure into an exception of GetThumbnail instead
                // of a null image.
                throw asyncException;
            }
            return image;

        }

        /// <summary>
        /// Returns properties and preview content for one document. It maps the URL, reads
        /// properties (a failure only logs), reads rating statistics (a failure rethrows), then
        /// looks for a stored container; without one it either generates a preview on demand
        /// through serviceUrl and returns that, or throws when serviceUrl is empty. Content is
        /// filled only when the container ID differs from excludePreviewVersion.VersionId.
        /// </summary>
        public virtual DocumentPackageData DownloadDocument(string documentUri, string[] requestedProperties,
            PreviewVersionData excludePreviewVersion, string serviceUrl, string applicationProxyName)
        {
            // Always assigned at the start of the first try block, so the later Restart calls find
            // a started watch even when the property call fails.
            System.Diagnostics.Stopwatch stw = null;

            // Keeps the caller's search URL: documentUri is overwritten with the index URL, and
            // both are needed later, for the property provider and as the fetcher's SearchUri.
            var searchDocumentUri = documentUri;
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                documentUri = m_MappingManager.GetIndexUrl(documentUri);
            });

            DocumentPackageData documentPackageData = new DocumentPackageData();

            // A property metadata provider is created per call for the service type cached in the
            // constructor.
            var propertyMetadataProvider =
                m_UnityContainerLoader.PropertyMetadataProviderFactory.CreatePropertyMetadataProvider(
                    m_ServiceType);

            List<PropertyData> propertiesData = null;
            try
            {
                stw = System.Diagnostics.Stopwatch.StartNew();
                m_Logger.Debug("DownloadDocument -> PropertyMetadataProvider.GetDocumentPropertyData", $"Start watch for document '{documentUri}' ");
                propertiesData = propertyMetadataProvider.GetDocumentPropertyData(documentUri, searchDocumentUri,
                        requestedProperties, applicationProxyName);
                stw.Stop();
                m_Logger.Debug("DownloadDocument -> PropertyMetadataProvider.GetDocumentPropertyData", $"Time for retrieving document '{documentUri}' was '{stw.ElapsedMilliseconds}' millis.");
            }
            catch (Exception ex)
            {
                m_Logger.Error("DownloadDocument", String.Format(
                "Could not get property data for '{0}' document", documentUri), ex);
            }


            DocumentRatingStatistics stat = null;
            DocumentReviewRepository documentReviewRepository = new DocumentReviewRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                  {
                      stw = System.Diagnostics.Stopwatch.StartNew();
                      m_Logger.Debug("DownloadDocument -> DocumentReviewRepository.GetDocumentStatistics", $"Start watch for document '{documentUri}' ");
                      stat = documentReviewRepository.GetDocumentStatistics(documentUri);
                      stw.Stop();
                      m_Logger.Debug("DownloadDocument -> DocumentReviewRepository.GetDocumentStatistics", $"Time for retrieving document was '{stw.ElapsedMilliseconds}' millis.");
                  });

            }
            catch
            {
                m_Logger.Debug("DownloadDocument -> CheckDatabaseStatus.", $"Failed retrieving DocumentStatistics for '{documentUri}'.");
                CheckDatabaseStatus();
                throw;
            }

            // Rating values are appended only when property data exists; a document with no
            // statistics still gets both entries, set to 0 and 0.
            if (propertiesData != null)
            {
                if (stat != null)
                {
                    SetDocumentRatingStatisticsProperties(propertiesData, stat.AverageRating, stat.ReviewsCount);
                }
                else
                {
                    SetDocumentRatingStatisticsProperties(propertiesData, 0, 0);
                }
                documentPackageData.Properties = propertiesData;
            }

            DocumentContainer documentContainer = null;

            // Any failure to read the stored container is logged at debug level and treated like a
            // missing preview, which sends the call into the on-demand branch below.
            try
            {
                stw.Restart();
                m_Logger.Debug("DVSI.DownloadDocument -> Get Document Container", $"Start watch for document '{documentUri}' ");
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    documentContainer = m_DocumentPreviewProvider.GetDocumentContainer(documentUri, requestedProperties);
                });
                stw.Stop();
                m_Logger.Debug("DVSI.DownloadDocument -> Get Document Container", $"Preview for document '{documentUri}' retrieved in '{stw.ElapsedMilliseconds}' millis.");
            }
            catch (Exception e)
            {
                m_Logger.Debug($"Preview for document {documentUri} was not found in PreviewCache db. Original exception: {e}");
            }

            stw.Restart();
            m_Logger.Debug("DVSI.DownloadDocument -> Get Preview On demand", $"Start watch for document '{documentUri}' ");
            // No stored container: with a service URL the preview is generated on the fly and
            // returned from inside this branch; without one the method checks the database and
            // throws.
            if (documentContainer == null)
            {
                if (!String.IsNullOrEmpty(serviceUrl))
                {


                    FetcherRequestItemData searchResultItem = new FetcherRequestItemData();
                    searchResultItem.DocumentUri = documentUri;

                    // Only the property named by ConnectorMetadataProperty with non-null raw bytes
                    // is used; if it is absent, ConnectorUri is never set and GetPreviewInternal
                    // falls back to DocumentUri to choose the fetcher.
                    foreach (var property in propertiesData ?? new List<PropertyData>())
                    {
                        if (property.Name.Equals(ConnectorMetadataProperty, StringComparison.InvariantCultureIgnoreCase) && property.RawValue != null)
                        {
                            using (var stream = new MemoryStream(property.RawValue))
                            {
                                // The stored value must deserialize to a string; an empty or null
                                // value leaves ConnectorUri equal to the index URL set on the next
                                // line, and a non-empty value replaces it.
                                var value = (string)PropertyValue.Deserialize(stream).Value;
                                searchResultItem.ConnectorUri = documentUri;
                                if (!string.IsNullOrEmpty(value))
                                {
                                    searchResultItem.ConnectorUri = value;
                                }
                            }
                        }
                    }

                    // The fetcher request carries three URLs: the index URL as DocumentUri, the
                    // caller's original URL as SearchUri, and the connector URL.
                    searchResultItem.SearchUri = searchDocumentUri;

                    try
                    {
                        m_Logger.Debug("Performing online preview generation:");
                        m_Logger.Debug($"Document URI: {searchResultItem.DocumentUri}");
                        m_Logger.Debug($"Search URI: {searchResultItem.SearchUri}");
                        m_Logger.Debug($"Connectors URI: {searchResultItem.ConnectorUri}");

                        var previewPackage = GetPreviewInternal(searchResultItem, serviceUrl);
                        // This early return skips the stopwatch lines and the container mapping
                        // further down; the generated package is mapped by
                        // GetDocumentContainerFromPreviewPackage with the same version rule.
                        return GetDocumentContainerFromPreviewPackage(previewPackage, documentPackageData, excludePreviewVersion);
                    }
                    catch (Exception ex)
                    {
                        m_Logger.Error("Error during generation on the fly", ex);
                        CheckDatabaseStatus();
                        throw;
                    }
                }

                // Reached only when serviceUrl is null or empty.
                CheckDatabaseStatus();
                throw new Exception(String.Format(
                    "Couldn't find preview for document {0} in PreviewCache database and On-demand Preview Generation Service URL is empty in Preview Service Application",
                    documentUri));
            }
            else
            {
                // In the found-container path this measures only the time from the Restart above
                // to here.
                stw.Stop();
                m_Logger.Debug("DVSI.DownloadDocument -> Get Preview On demand", $"Preview on demand for document '{documentUri}' retrieved in '{stw.ElapsedMilliseconds}' millis.");
            }

            
            // The version is always reported, so a caller can compare it with what it already
            // holds.
            documentPackageData.PreviewVersion = new PreviewVersionData
            {
                VersionId = documentContainer.DocumentContainerId
            };

            // When the stored version equals the excluded one, FullTextIndex and ChildDocuments
            // stay unset and only the version and properties are returned; for example, a caller
            // passing VersionId 7 for container 7 gets no document content back.
            if (documentContainer.DocumentContainerId != excludePreviewVersion.VersionId)
            {
                documentPackageData.FullTextIndex = documentContainer.DocumentFullTextCatalog;
                documentPackageData.ChildDocuments = new List<DocumentData>();
                // Each stored document becomes one child entry, with FileName as its title;
                // Metadata is always a list, empty when the document has none.
                foreach (Document document in documentContainer.Documents)
                {
                    DocumentData documentData = new DocumentData
                    {
                        LuceneDocumentId = document.LuceneDocumentId,
                        PageCount = document.PageCount,
                        Title = document.FileName,
                        Stemmer = document.DocumentStemmer,
                        Metadata = new List<DocumentMetadata>()
                    };
                    if (document.Metadata != null)
                    {
                        documentData.Metadata.AddRange(document.Metadata.Select(m => new DocumentMetadata
                        {
                            Id = m.Id,
                            Key = m.Key,
                            Value = m.Value
                        }));
                    }
                    documentPackageData.ChildDocuments.Add(documentData);
                }
            }

            return documentPackageData;
        }

        /// <summary>
        /// Accepts a JSON batch of documents to generate previews for. Malformed JSON is logged and
        /// dropped without an exception to the caller; otherwise the processor's usage level is set
        /// from the batch's ThreadMultiplier and the batch is handed to the processor with
        /// ProcessResultItem as the per-batch callback.
        /// </summary>
        public void QueuedGeneration(string queuedData)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            QueuedGenerationData<CewsItemProperties> dataToGenerate = null;

            try
            {
                dataToGenerate = serializer.Deserialize<QueuedGenerationData<CewsItemProperties>>(queuedData);
            }
            catch
            {
                m_Logger.Error("QueuedGeneration", "Failed to deserialize the queued preview generation data. ");
                return;
            }

            // The integer multiplier is cast straight to UsageLevel, and the level is set on the
            // processor before this batch is passed to it.
            m_ThreadProcessor.ProcessorUsageLevel = (UsageLevel)dataToGenerate.ThreadMultiplier;
            m_ThreadProcessor.Process(dataToGenerate, ProcessResultItem);
        }

        /// <summary>
        /// Sends every file of a batch to the CEWS wrapper with the ServiceUrl from the batch: each
        /// key is a search URL that is mapped to an index URL, its bytes are read through a
        /// fetcher, and the item's properties go with them. One try block covers the whole loop, so
        /// the first failure stops the remaining items and is logged, not rethrown.
        /// </summary>
        private void ProcessResultItem(QueuedGenerationData<CewsItemProperties> generationData)
        {
            //Create CewsServiceWrapper
            m_Logger.Debug("ProcessResultItem: ", "Start processing result items.");
            try
            {
                // One wrapper instance is reused for every item in the batch.
                var cews = new CewsServiceWrapper();

                foreach (KeyValuePair<string, CewsItemProperties> resultItem in generationData.ResultItems)
                {
                    // The raw key is only the starting value; it is replaced by the mapped index
                    // URL on the next step.
                    var documentUri = resultItem.Key;

                    m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(() =>
                    {
                        documentUri = m_MappingManager.GetIndexUrl(resultItem.Key);
                    });

                    // Call CEWS wrapper to process item!
                    cews.ProcessItem(generationData.ServiceUrl, GetFileByteArray(documentUri), resultItem.Value);
                    m_Logger.Debug("ProcessResultItem:", "File data for: " + resultItem.Value.Filename + " was sent to CEWS for processing.");
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error("ProcessResultItem: ", "Error while creating cews client or while processing item. ", ex);
            }
        }

        /// <summary>
        /// Asks the fetcher manager for the fetcher that handles the URL and logs its concrete
        /// type. If the manager returns null, the GetType call throws, and that error is logged and
        /// rethrown like any other failure.
        /// </summary>
        private Fetcher GetFetcherForUrl(string url)
        {
            try
            {
                var fetcher = m_UnityContainerLoader.FetcherManager.GetFetcherForUri(url);
                m_Logger.Info("GetFetcherForUrl",
                    string.Format("Returning fetcher of type \"{0}\" for document with URL \"{1}\".", fetcher.GetType().FullName, url));
                return fetcher;
            }
            catch (Exception ex)
            {
                m_Logger.Error("GetFetcherForUrl: ", "Error while getting fetcher for url:" + url);
                throw ex;
            }
        }

        /// <summary>
        /// Reads a whole file into memory through the fetcher chosen for the URL, using the same
        /// URL as both search and document URI. Failures are logged and rethrown.
        /// </summary>
        private byte[] GetFileByteArray(string url)
        {
            try
            {
                byte[] buffer = null;

                Fetcher fetcher = GetFetcherForUrl(url);

                FetcherRequestItemData searchResultItem = new FetcherRequestItemData();
                searchResultItem.SearchUri = url;
                searchResultItem.DocumentUri = url;

                FetcherItemResponseMessage response = fetcher.GetSearchItemData(searchResultItem);

                // Disposing the reader also closes the response stream.
                using (BinaryReader reader = new BinaryReader(response.FileByteStream))
                {
                    // The stream must support Length, and its length is cast to int, so the read
                    // is sized for files below 2 GB; ReadBytes returns fewer bytes if the stream
                    // ends early.
                    buffer = reader.ReadBytes((int)response.FileByteStream.Length);
                    m_Logger.Debug("GetFileByteArray:", "Retrieved binary data for file: " + url);
                }

                return buffer;
            }
            catch (Exception ex)
            {
                m_Logger.Error("GetFileByteArray: ", "Error while getting fetcher for " + url + " during queued preview generation.");
                throw ex;
            }
        }

        /// <summary>
        /// Fills the package from a generator result the same way DownloadDocument fills it from a
        /// stored container: version always set, content only when the version differs from the
        /// excluded one. Properties already on documentPackageData are kept.
        /// </summary>
        private DocumentPackageData GetDocumentContainerFromPreviewPackage(PreviewPackageData previewPackageData, DocumentPackageData documentPackageData, PreviewVersionData excludePreviewVersion)
        {
            documentPackageData.PreviewVersion = new PreviewVersionData
            {
                VersionId = previewPackageData.DocumentContainerId
            };

            // Same exclusion rule as for stored containers: an equal container ID leaves
            // FullTextIndex and ChildDocuments unset.
            if (previewPackageData.DocumentContainerId != excludePreviewVersion.VersionId)
            {
                documentPackageData.FullTextIndex = previewPackageData.DocumentFullTextCatalog;
                documentPackageData.ChildDocuments = new List<DocumentData>();
                foreach (
                    DocumentMetaData document in
                        previewPackageData.Documents)
                {
                    DocumentData documentData = new DocumentData();
                    documentData.LuceneDocumentId = document.LuceneDocumentId;
                    documentData.PageCount = document.PageCount;
                    documentData.Title = document.FileName;
                    documentData.Stemmer = document.DocumentStemmer;
                    documentData.Metadata = new List<DocumentMetadata>();
                    if (document.Metadata != null)
                    {
                        documentData.Metadata.AddRange(document.Metadata.Select(m =>
                            new DocumentMetadata
                            {
                                Id = m.Id,
                                Key = m.Key,
                                Value = m.Value
                            }));
                    }
                    documentPackageData.ChildDocuments.Add(documentData);
                }
            }
            return documentPackageData;
        }

        /// <summary>
        /// Fetches the document's file and sends it to the generator service. The fetcher is chosen
        /// by ConnectorUri when it is set, otherwise by DocumentUri; the finally block closes the
        /// response stream whether generation succeeds or throws.
        /// </summary>
        private PreviewPackageData GetPreviewInternal(FetcherRequestItemData searchResultItem, string serviceUrl)
        {
            FetcherItemResponseMessage response = null;
            Fetcher fetcher = GetFetcherForUrl(string.IsNullOrEmpty(searchResultItem.ConnectorUri)
                ? searchResultItem.DocumentUri
                : searchResultItem.ConnectorUri);
            // Times only the fetch; the generator overload times its own call.
            var stopWatch = Stopwatch.StartNew();
            try
            {
                response = fetcher.GetSearchItemData(searchResultItem);
                stopWatch.Stop();
                m_Logger.Info($"Time taken for Fetching data from fetcher in DocumentPreviewServiceImpl: {stopWatch.Elapsed.TotalMilliseconds}ms");
                // The file name from the fetch response metadata is sent along with the stream,
                // and the index URL is sent as the document URI.
                return GetPreviewInternal(response.MetaData.FileName, response.FileByteStream, searchResultItem.DocumentUri, serviceUrl);
            }
            finally
            {
                if ((response != null) && (response.FileByteStream != null))
                    response.FileByteStream.Close();
            }
        }

        /// <summary>
        /// Calls the preview generator service at serviceUrl with a new client built per call and
        /// returns the generated package. A missing endpoint becomes
        /// PreviewGenerationServiceNotAvailableException with setup guidance, a typed generation
        /// fault becomes PreviewGenerationFailedException, and other exceptions pass through. The
        /// stream passed in is closed in the finally block, so callers must not reuse it.
        /// </summary>
        private PreviewPackageData GetPreviewInternal(string fileName, Stream fileByteStream, string documentUri, string serviceUrl)
        {
            var stopWatch = Stopwatch.StartNew();
            EndpointAddress address = new EndpointAddress(serviceUrl);

            BasicHttpBinding myBinding = new BasicHttpBinding();
            // MTOM encoding with streamed transfer sends the file body as a stream instead of
            // buffering the whole message.
            myBinding.MessageEncoding = WSMessageEncoding.Mtom;
            myBinding.TransferMode = TransferMode.Streamed;
            // Raising these sizes and reader quotas to int.MaxValue lifts the small WCF defaults
            // that would otherwise reject large documents or deep XML.
            myBinding.MaxBufferSize = int.MaxValue;
            myBinding.MaxReceivedMessageSize = int.MaxValue;
            myBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            myBinding.ReaderQuotas.MaxDepth = int.MaxValue;
            myBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            myBinding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            // Plain HTTP with no security and no client credentials.
            myBinding.Security.Mode = BasicHttpSecurityMode.None;
            myBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            myBinding.CloseTimeout = TimeSpan.FromMinutes(2);
            myBinding.OpenTimeout = TimeSpan.FromMinutes(2);
            // Send and receive may each take up to 180 minutes, to allow for long generation of
            // large files; opening and closing are limited to 2 minutes.
            myBinding.ReceiveTimeout = TimeSpan.FromMinutes(180);
            myBinding.SendTimeout = TimeSpan.FromMinutes(180);
            FileTransferRequest fileStreamRequest = null;
            PreviewGeneratorHelperServiceClient client = new PreviewGeneratorHelperServiceClient(myBinding, address);
            try
            {
                fileStreamRequest = new FileTransferRequest();
                fileStreamRequest.Data = fileByteStream;
                fileStreamRequest.FileName = fileName;
                fileStreamRequest.DocumentUri = documentUri;
                // The request carries the stream, the file name and the document URI in one
                // message.
                var result = client.DataForPreview(fileStreamRequest);
                stopWatch.Stop();
                m_Logger.Info($"Time taken for preview generation from previewGeneratorHelperService in DocumentPreviewServiceImpl: {stopWatch.Elapsed.TotalMilliseconds}ms");
                return result;
            }
            catch (EndpointNotFoundException ex)
            {
                StringBuilder messageBuilder = new StringBuilder();
                messageBuilder.AppendLine("Online preview generation service is not available.");
                messageBuilder.AppendLine(String.Format("Please make sure the service URL - {0} - from the Smart Previews Service Application is correct and that the service is running on that host machine - {1}",
                                                        serviceUrl, new Uri(serviceUrl).Host));
                messageBuilder.AppendLine("If you want to deactivate Online preview feature please make the following changes to the Import Server settings inside the Web Admin Console:");
                messageBuilder.AppendLine("1. Uncheck the Online mode from section \"Manage CPU Usage\" of the \"Control the Import Service\" page");
                messageBuilder.AppendLine("2. Remove the rules with the behavior \"Generate at viewing time\" from section \"Preview generation rules\" of the \"Control the Import Service\" page");
                throw new PreviewGenerationServiceNotAvailableException(messageBuilder.ToString(), ex);
            }
            catch (FaultException<PreviewGenerationFaultInformation> ex)
            {
                throw new PreviewGenerationFailedException("Preview generation failed", ex);
            }
            finally
            {
                // Closes the caller's stream and clears the reference, so the request no longer
                // holds it after the call.
                if ((fileStreamRequest != null) && (fileStreamRequest.Data != null))
                {
                    fileStreamRequest.Data.Close();
                    fileStreamRequest.Data = null;
                }


            }
        }

        /// <summary>
        /// Returns one page's XML and resources. The URL is mapped first; page number -1 is
        /// replaced by ThumbnailPageIndex, so -1 becomes 1. Resources are passed through in the
        /// order the provider returns them, and resource keys are sent as invariant-culture
        /// strings.
        /// </summary>
        public virtual DocumentPageData DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds)
        {
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                documentUri = m_MappingManager.GetIndexUrl(documentUri);
            });
            DocumentPage page = null;
            if (pageNumber == -1)
            {
                pageNumber = ThumbnailPageIndex;
            }
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                // The caller's existing resource IDs are passed on to the provider as an array.
                page = m_DocumentPreviewProvider.GetDocumentPage(documentUri, luceneDocumentId, pageNumber, existingResourceIds.ToArray());
            });

            var pageData = new DocumentPageData
            {
                PageNumber = page.PageNumber,
                PageXml = page.PageXml
            };
            foreach (Resource resource in page.Resources)
            {
                // Only resources that come back with data are sent as payloads.
                if (resource.Data != null)
                {
                    pageData.RequestedResources.Add(new ResourceData
                    {
                        Data = resource.Data,
                        ResourceId = resource.Key.ToString(CultureInfo.InvariantCulture),
                        Type = (int)resource.Type
                    });
                }

                // Every resource key is listed as required, with or without data, so a page with
                // keys 3 and 4 where only 4 has data returns RequiredResourceIds "3","4" and one
                // requested resource, "4".
                pageData.RequiredResourceIds.Add(resource.Key.ToString(CultureInfo.InvariantCulture));
            }
            return pageData;
        }

        /// <summary>
        /// Records a preview or download action for the current user. The caller's action object is
        /// changed in place to carry the index URL before the tracker is built, so the tracker sees
        /// the mapped URL.
        /// </summary>
        public void TrackAction(ActionData action)
        {
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                action.DocumentUrl = m_MappingManager.GetIndexUrl(action.DocumentUrl);
            });
            UserActionTracker.UserActionTracker actionTracker = new UserActionTracker.UserActionTracker(action, m_UnityContainerLoader);
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                // Compares the exact runtime type: only an object whose type is PreviewActionData
                // is logged as a preview; every other type, including a subclass of it, is logged
                // as a download.
                actionTracker.LogUserAction(action.GetType() == typeof(PreviewActionData) ? UserAction.Preview : UserAction.Download);
            });
        }

        /// <summary>
        /// Same property lookup as the first step of DownloadDocument, but failures propagate to
        /// the caller instead of being logged and ignored.
        /// </summary>
        public List<PropertyData> GetDocumentProperties(string documentUri, string[] requestedProperties, string applicationProxyName)
        {

            var searchDocumentUri = documentUri;
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                documentUri = m_MappingManager.GetIndexUrl(documentUri);
            });

            var propertyMetadataProvider = m_UnityContainerLoader.PropertyMetadataProviderFactory.CreatePropertyMetadataProvider(m_ServiceType);
            return propertyMetadataProvider.GetDocumentPropertyData(documentUri, searchDocumentUri, requestedProperties, applicationProxyName);
        }

        /// <summary>
        /// Returns whatever the configuration settings report as the license.
        /// </summary>
        public string GetLicense()
        {
            var conf = m_UnityContainerLoader.ConfigurationSettings;
            return conf.GetLicense();
        }
        
        /// <summary>
        /// Returns a JSON array with one entry per input URL, in input order and keeping
        /// duplicates: k is the re-escaped URL and v is the preview status as an int, or SendFile
        /// when no status exists. Properties for all distinct index URLs are fetched in one call,
        /// and statuses are keyed by index URL.
        /// </summary>
        public string GetItemsPreviewExist(string[] documentUris, string applicationProxyName)
        {
            var sw = new Stopwatch();
            sw.Start();
            
            // Lazy query: it is decoded again each time it is enumerated, once for the dictionary
            // and once for the results.
            IEnumerable<string> documentUrisDecoded = documentUris.Select(u => Uri.UnescapeDataString(u));
            
            Dictionary<string, string> docUris = null;

            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                // Distinct is needed because ToDictionary throws on a duplicate key; for example
                // "a%20b" and "a b" both decode to "a b", giving one dictionary entry but two
                // result entries.
                docUris = documentUrisDecoded.Distinct().
                            ToDictionary(du => du, du => m_MappingManager.GetIndexUrl(du));
                m_Logger.Debug("Requested documents:\n" +
                                string.Join("\n", docUris.Select(u => string.Format("\t SearchUrl: '{0}' IndexUrl: '{1}'", u.Key, u.Value)).ToArray()));
            });
            m_UnityContainerLoader.ExtendedLoggingProvider.LogString(string.Format($"---!!! TestMultiDataGet start"));
            // The fixed property list includes the connector property alongside the status, URL,
            // permission, size and type properties.
            var documentInformation = m_UnityContainerLoader.PropertyMetadataProviderFactory.CreatePropertyMetadataProvider(m_ServiceType)
                .GetDocumentsPropertyData(docUris.Values, new string[]
                    {"PreviewStatusValue", "Url", "Write", "Size", "ContentType", "escbaseextension", ConnectorMetadataProperty}, applicationProxyName);

            
            var swStat = Stopwatch.StartNew();
            m_Logger.Debug("DVSI.GetItemsPreviewExist -> GetPreviewsStatuses ");
            var resDict = GetPreviewsStatuses(documentInformation);

            swStat.Stop();
            m_Logger.Debug("DVSI.GetItemsPreviewExist -> GetPreviewsStatuses ", $"Time for GetPreviewsStatuses was '{swStat.ElapsedMilliseconds}' millis.");
            
            // Every decoded URL is a dictionary key, so docUris[r] cannot fail here; k is escaped
            // again from the decoded form, so an input of "a b" comes back as "a%20b".
            var results =
            documentUrisDecoded.Select(r => new
            {
                k = Uri.EscapeDataString(r),
                v = resDict.ContainsKey(docUris[r])
                     ? (int)resDict[docUris[r]]
                     : (int)RallaRen.Library.Entities.ActionType.SendFile
            }).ToArray();

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            String encodedResult = serializer.Serialize(results);
            
            sw.Stop();
            m_Logger.Debug("GetItemsPreviewExist",
                string.Format("Items Preview Statuses were received in {0} ms", sw.ElapsedMilliseconds));
            
            return encodedResult;

        }

        /// <summary>
        /// Renders a thumbnail on demand from the live page rather than reading a stored one; URL
        /// mapping happens later inside DownloadPage.
        /// </summary>
        public byte[] GetThumbnail(string documentId, int luceneDocumentId, int pageId, int thumbnailXDimension, int thumbnailYDimension)
        {
            NotebookPageKeyData pageKey = new NotebookPageKeyData
            {
                DocumentUri = documentId,
                LuceneDocumentId = luceneDocumentId,
                PageNumber = pageId
            };
            return GenerateThumbnail(pageKey, thumbnailXDimension, thumbnailYDimension);
        }

        /// <summary>
        /// Reports the index URL for the given document together with the cached search service
        /// type.
        /// </summary>
        public IndexMetadata GetIndexMetadata(string documentUri)
        {
            IndexMetadata indexMetaData = new IndexMetadata();

            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                indexMetaData.IndexUrl = m_MappingManager.GetIndexUrl(documentUri);
            }
                );

            indexMetaData.ServiceType = m_ServiceType;

            return indexMetaData;
        }


        /// <summary>
        /// Passes straight to the preview status helper; GetItemsPreviewExist reads its result by
        /// index URL.
        /// </summary>
        public Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> documentInformation)
        {
            return m_UnityContainerLoader.PreviewStatusHelper.GetPreviewsStatuses(documentInformation);
        }

        public SearchServiceType GetSearchServiceType()
        {
            return m_ServiceType;
        }

        /// <summary>
        /// Reads a stored page thumbnail for the URL as given. Any failure is logged at debug level
        /// and turned into a null return, so null means either not stored or not readable.
        /// </summary>
        public byte[] GetPageThumbnail(string documentUri, int luceneDocumentId, int pageNumber)
        {
            byte[] thumbnail = null;

            try
            {
                m_Logger.Debug($"Get thumbnail for {documentUri} page {pageNumber}");

                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(
                        delegate
                        {
                            thumbnail = m_DocumentPreviewProvider.GetPageThumbnail(documentUri, luceneDocumentId, pageNumber);
                        });
            }
            catch (Exception e)
            {
                m_Logger.Debug($"Thumbnail for document {documentUri} was not found in PreviewCache db. Original exception: {e}");
            }

            return thumbnail;
        }

        /// <summary>
        /// Stores a page thumbnail; failures are logged at debug level and not reported to the
        /// caller.
        /// </summary>
        public void SetPageThumbnail(string documentUri, int luceneDocumentId, int pageNumber, byte[] thumbnail)
        {
            try
            {
                m_Logger.Debug($"Set thumbnail for {documentUri} page {pageNumber}");

                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(
                        delegate
                        {
                            m_DocumentPreviewProvider.SetPageThumbnail(documentUri, luceneDocumentId, pageNumber, thumbnail);
                        });
            }
            catch (Exception e)
            {
                m_Logger.Debug($"Thumbnail for document {documentUri} couldn't be saved in PreviewCache db. Original exception: {e}");
            }
        }

        /// <summary>
        /// Lists all reviews for the mapped document URL, marking the ones written by the current
        /// user. A read failure triggers the database status check and is rethrown.
        /// </summary>
        public List<RallaRen.DocumentPreview.WebServices.DTO.ReviewData> GetReviews(string documentUri)
        {
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                documentUri = m_MappingManager.GetIndexUrl(documentUri);
            });

            List<DocumentReview> reviews = null;
            DocumentReviewRepository documentReviewRepository = new DocumentReviewRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    reviews = documentReviewRepository.GetReviewsByDocumentUri(documentUri);
                });

            }
            catch
            {
                CheckDatabaseStatus();
                throw;
            }

            return reviews.ConvertAll(new Converter<DocumentReview, RallaRen.DocumentPreview.WebServices.DTO.ReviewData>(DocumentReviewToReviewData));
        }

        /// <summary>
        /// Publishes the current user's review for the mapped document and returns it marked as the
        /// current user's. The document must already have a processed-document record, since that
        /// record's ID becomes the review's DocumentID.
        /// </summary>
        public RallaRen.DocumentPreview.WebServices.DTO.ReviewData PublishReview(string documentUri, PublishReviewData data)
        {
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    documentUri = m_MappingManager.GetIndexUrl(documentUri);
                });

            DocumentReview review = new DocumentReview();

            IProcessedDocumentsRepository processedDocumentsRepository = m_UnityContainerLoader.ProcessedDocumentsRepository;
            DocumentReviewRepository documentReviewRepository = new DocumentReviewRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    IUserProfileProvider userProfileProvider = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider();
                    review.DocumentID = processedDocumentsRepository.GetProcessedDocument(documentUri).ProcessedDocumentId;
                    review.DocumentUri = documentUri;
                    review.UserID = userProfileProvider.GetUserId();
                    review.Rating = data.Rating;
                    review.ReviewText = data.ReviewText;
                    review.ReviewTitle = data.ReviewTitle;
                    // The display name is stored as the review's author, so a later GetReviews
                    // shows it as written here.
                    review.Author = userProfileProvider.GetUserDisplayName();
                    documentReviewRepository.PublishReview(review);
                });
            }
            catch
            {
                CheckDatabaseStatus();
                throw;
            }

            // Converted from the same object that was published, so Created and LastModified are
            // whatever PublishReview left on it.
            return this.DocumentReviewToReviewData(review);
        }

        /// <summary>
        /// Returns the current user's notebook pages as filtered by searchTag in the repository; a
        /// failure triggers the database status check and is rethrown.
        /// </summary>
        public List<NotebookPageData> GetResearchNotebook(string searchTag)
        {
            List<NotebookPage> pages = null;
            ResearchNotebookRepository repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    pages = repository.GetUserNotebook(m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId(), searchTag);
                });
            }
            catch (Exception)
            {
                CheckDatabaseStatus();
                throw;
            }

            return pages.ConvertAll(new Converter<NotebookPage, NotebookPageData>(NotebookPageToNotebookPageData));
        }

        /// <summary>
        /// Adds a whole page to the current user's notebook. The document must already be
        /// processed; SnippetDocumentId is set to -1 on the caller's key to mark a page, not a
        /// snippet, and DeletePageFromResearchNotebook tests for values of 0 or more.
        /// </summary>
        public NotebookPageData AddPageToResearchNotebook(NotebookPageKeyData pageID)
        {
            var dbDoc = GetProcessedDocument(pageID.DocumentUri);

            pageID.SnippetDocumentId = -1;
            return AddItemToResearchNotebookImpl(pageID, dbDoc.ProcessedDocumentId);
        }

        public NotebookPageData AddSnippetToResearchNotebook(NotebookPageKeyData pageID, string snippetHtml, string previewGenServiceUrl)
        {
            var dbDoc = GetProcessedDocument(pageID.DocumentUri);
            var snippetDocumentUri = String.Format("snippet://{0}/{1}/{2}/{3}/snippet.html", dbDoc.ProcessedDocumentId,
                                                   pageID.LuceneDocumentId, pageID.PageNumber, Guid.NewGuid());
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(snippetHtml)))
            {
                // The generated package is not used; generation must have created a
                // processed-document record for snippetDocumentUri, which the next line reads.
                GetPreviewInternal("Snippet.html", stream, snippetDocumentUri, previewGenServiceUrl);
            }

            pageID.SnippetDocumentId = GetProcessedDocument(snippetDocumentUri).ProcessedDocumentId;
            return AddItemToResearchNotebookImpl(pageID, dbDoc.ProcessedDocumentId, snippetDocumentUri);
        }

        /// <summary>
        /// Saves a notebook page for the current user with the given processed-document ID and
        /// optional snippet URI. A primary-key violation is treated as a page that already exists
        /// and answered with a placeholder instead of an exception; every other failure is rethrown
        /// after the database status check.
        /// </summary>
        private NotebookPageData AddItemToResearchNotebookImpl(NotebookPageKeyData pageID, int processedDocumentId, string snippetDocumentUri = null)
        {
            ResearchNotebookRepository repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());
            NotebookPage page = CreateNotebookPage(pageID);
            // Given an empty preview so that NotebookPageToNotebookPageData can read
            // page.Preview.Data later.
            page.Preview = new NotebookPagePreview(null);

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    page.UserID = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                    page.ProcessedDocumentId = processedDocumentId;
                    page.SnippetDocumentUri = snippetDocumentUri;
                    repository.AddNotebookPage(page);
                });
            }
            catch (Exception ex)
            {
                CheckDatabaseStatus();
                // Only an exception whose message begins with this text counts as a duplicate
                // page.
                if (ex.Message.StartsWith("Violation of PRIMARY KEY constraint"))
                {
                    return PageExistsNotebookPageData();
                }
                throw;
            }

            var result = NotebookPageToNotebookPageData(page);
            // The returned key carries the URI the caller sent, whatever DocumentUri the saved
            // page holds.
            result.ID.DocumentUri = pageID.DocumentUri;

            return result;
        }

        /// <summary>
        /// Maps the URL and reads its processed-document record, wrapping it in the business
        /// ProcessedDocument type aliased at the top of the file.
        /// </summary>
        private ProcessedDocument GetProcessedDocument(string documentUri)
        {
            ProcessedDocument result = null;
            IProcessedDocumentsRepository processedDocumentsRepository = m_UnityContainerLoader.ProcessedDocumentsRepository;
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                result = new ProcessedDocument(processedDocumentsRepository.GetProcessedDocument(m_MappingManager.GetIndexUrl(documentUri)));
            });

            return result;
        }

        /// <summary>
        /// Adds tags to the current user's notebook page for the mapped document; tagsList goes to
        /// the repository unchanged.
        /// </summary>
        public void AddTagsToResearchNotebook(NotebookPageKeyData pageID, string tagsList)
        {
            IProcessedDocumentsRepository processedDocumentsRepository = m_UnityContainerLoader.ProcessedDocumentsRepository;
            ResearchNotebookRepository repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());
            NotebookPage page = CreateNotebookPage(pageID);

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    page.UserID = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                    page.ProcessedDocumentId = processedDocumentsRepository.GetProcessedDocument(m_MappingManager.GetIndexUrl(pageID.DocumentUri)).ProcessedDocumentId;
                    repository.AddTags(page, tagsList);
                });
            }
            catch (Exception)
            {
                CheckDatabaseStatus();
                throw;
            }
        }

        /// <summary>
        /// Reads the tags of the current user's notebook page for the mapped document; the initial
        /// empty string is replaced by whatever the repository returns.
        /// </summary>
        public string GetTagsOfResearchNotebook(NotebookPageKeyData pageID)
        {
            IProcessedDocumentsRepository processedDocumentsRepository = m_UnityContainerLoader.ProcessedDocumentsRepository;
            string tags = "";
            ResearchNotebookRepository repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());
            NotebookPage page = CreateNotebookPage(pageID);

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    page.UserID = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                    page.ProcessedDocumentId = processedDocumentsRepository.GetProcessedDocument(m_MappingManager.GetIndexUrl(pageID.DocumentUri)).ProcessedDocumentId;
                    tags = repository.GetTags(page);
                });
            }
            catch (Exception)
            {
                CheckDatabaseStatus();
                throw;
            }

            return tags;
        }


        /// <summary>
        /// Lists the tags available to the current user; failures are logged as errors, then the
        /// database status check runs and the exception is rethrown.
        /// </summary>
        public List<ResearchNotebookTagInfo> GetAvailableTags()
        {
            List<ResearchNotebookTagInfo> tags;
            var repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                tags = null;

                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    var userId = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                    tags = repository.GetAvailableTags(userId);
                });

                return tags;
            }
            catch (Exception e)
            {
                m_Logger.Error("GetAvailableTags", "Unhandled exception.", e);
                CheckDatabaseStatus();
                throw;
            }

        }

        /// <summary>
        /// Removes a page from the current user's notebook, deleting the stored snippet preview
        /// first when the key names a snippet. Any failure triggers the database status check and
        /// is rethrown.
        /// </summary>
        public void DeletePageFromResearchNotebook(NotebookPageKeyData pageID)
        {
            m_Logger.Debug($"[DeletePageFromResearchNotebook] Method called for DocumentUri='{pageID.DocumentUri}', SnippetDocumentId={pageID.SnippetDocumentId}, LuceneDocumentId='{pageID.LuceneDocumentId}', PageNumber='{pageID.PageNumber}'");

            IProcessedDocumentsRepository processedDocumentsRepository = m_UnityContainerLoader.ProcessedDocumentsRepository;
            ResearchNotebookRepository repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    // Delete snippet preview first, because we loose Uri with the removal of notebook page
                    if (pageID.SnippetDocumentId >= 0)
                    {
                        var userId = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                        // First throws if the user has no page with this snippet ID, which aborts
                        // the call before the notebook page itself is deleted.
                        var notebookPage = repository.GetUserNotebook(userId, "").First(x => x.SnippetDocumentId == pageID.SnippetDocumentId);
                        m_UnityContainerLoader.DeletePreviewService.DeletePreviewByUrl(notebookPage.SnippetDocumentUri, true, true);
                    }

                    NotebookPage page = CreateNotebookPage(pageID);
                    page.UserID = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                    page.ProcessedDocumentId = processedDocumentsRepository.GetProcessedDocument(m_MappingManager.GetIndexUrl(pageID.DocumentUri)).ProcessedDocumentId;
                    repository.DeleteNotebookPage(page);
                });
            }
            catch (Exception)
            {
                CheckDatabaseStatus();
                throw;
            }
        }

        /// <summary>
        /// Rewrites the order of the current user's notebook pages from the given keys. Each key's
        /// processed-document ID is looked up separately, and the resulting list keeps the order of
        /// pageKeys; Order is not set on the pages built here.
        /// </summary>
        public void ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pageKeys)
        {
            IProcessedDocumentsRepository processedDocumentsRepository = m_UnityContainerLoader.ProcessedDocumentsRepository;
            ResearchNotebookRepository repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    Guid userId = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                    List<NotebookPage> workingCopy = pageKeys.Select(key => new
                        {
                            key,
                            processedDocumentId =
                                processedDocumentsRepository.GetProcessedDocument(m_MappingManager.GetIndexUrl(key.DocumentUri)).ProcessedDocumentId
                        })
                        .Select(i => new NotebookPage
                        {
                            UserID = userId,
                            ProcessedDocumentId = i.processedDocumentId,
                            LuceneDocumentid = i.key.LuceneDocumentId,
                            PageNumber = i.key.PageNumber,
                            SnippetDocumentId = i.key.SnippetDocumentId
                        }).ToList();
                    repository.ChangeOrder(workingCopy);
                });
            }
            catch (Exception)
            {
                CheckDatabaseStatus();
                throw;
            }
        }

        /// <summary>
        /// Clears the current user's whole notebook; failures trigger the database status check and
        /// are rethrown.
        /// </summary>
        public void CleanResearchNotebook()
        {
            ResearchNotebookRepository repository = new ResearchNotebookRepository(GetUserProfilesConnectionStringProvider());

            try
            {
                m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
                {
                    repository.CleanNotebook(m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId());
                });
            }
            catch
            {
                CheckDatabaseStatus();
                throw;
            }
        }

        /// <summary>
        /// The zip, Word and PowerPoint exports differ only in the worker passed to
        /// ExportResearchNotebookImpl, and all of them include previews.
        /// </summary>
        public string ExportResearchNotebookToZip(string selectedWorkspaceItems)
        {
            return ExportResearchNotebookImpl(new ZipExportWorker(m_UnityContainerLoader, selectedWorkspaceItems));
        }

        public string ExportResearchNotebookToWord(string selectedWorkspaceItems)
        {
            return ExportResearchNotebookImpl(new OfficeExportWorker(m_DocumentPreviewProvider, m_MappingManager, m_UnityContainerLoader.LogManager,
                OfficeExportWorker.OfficeExportType.Word, selectedWorkspaceItems));
        }

        public string ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems)
        {
            return ExportResearchNotebookImpl(new OfficeExportWorker(m_DocumentPreviewProvider, m_MappingManager, m_UnityContainerLoader.LogManager,
                OfficeExportWorker.OfficeExportType.PowerPoint, selectedWorkspaceItems));
        }

        /// <summary>
        /// The Excel export resolves the template path first and runs without previews.
        /// </summary>
        public string ExportResearchNotebookToExcel(string templateUri, string applicationProxyName, ExcelExportableWorkspaceObject[] selectedWorkspaceItems)
        {
            return ExportResearchNotebookImpl(new ExcelExportWorker(ConvertUrl(templateUri), m_UnityContainerLoader, applicationProxyName, selectedWorkspaceItems), false);
        }

        /// <summary>
        /// Returns an exported file by its token. Done deletes the stored file and returns its
        /// bytes, so a token can be downloaded only once; Error deletes it and throws with the
        /// stored message; Working, or any other status, returns null, so callers poll until data
        /// arrives.
        /// </summary>
        public byte[] DownloadFile(string token)
        {
            byte[] result = null;

            var config = ConfigurationStorageFactory.GetInstance(m_UnityContainerLoader.ConfigurationManager.LongitudeDatabaseConnectionString);

            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate ()
            {
                // new Guid throws FormatException for a token that is not a GUID.
                ExportResult exportResult = config.GetFile(new Guid(token));
                if (exportResult == null)
                    throw new ExportException("File with provided token doesn't exist");

                switch (exportResult.Status)
                {
                    case ExportStatus.Done:
                        config.DeleteFile(new Guid(token));
                        result = exportResult.Data;
                        break;
                    case ExportStatus.Error:
                        config.DeleteFile(new Guid(token));
                        throw new ExportException(String.Format("Unhandled exception during export: {0}", exportResult.ErrorMessage));
                    case ExportStatus.Working:
                        break;
                }
            });
            return result;
        }

        /// <summary>
        /// Lets callers run their own code under the same elevation this class uses.
        /// </summary>
        public void RunWithElevatedPrivileges(Action method)
        {
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(method);
        }

        #region Helper Methods
        /// <summary>
        /// Appends the document's average rating, as a decimal, and its review count, as serialized
        /// property values. For 4.5 from 2 reviews two entries are added with values 4.5 and 2; an
        /// average that is NaN or infinite makes Convert.ToDecimal throw OverflowException.
        /// </summary>
        private static void SetDocumentRatingStatisticsProperties(List<PropertyData> propertyDataList, double averageRating, int reviewsCount)
        {
            propertyDataList.Add(new PropertyData
            {
                Name = PropertyNames.DocumentRating,
                RawValue = PropertyMetadataUtility.GetBytes((PropertyValue.CreatePropertyValue(Convert.ToDecimal(averageRating)).Serialize()))
            });

            propertyDataList.Add(new PropertyData
            {
                Name = PropertyNames.NumberOfReviews,
                RawValue = PropertyMetadataUtility.GetBytes((PropertyValue.CreatePropertyValue(reviewsCount).Serialize()))
            });
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Builds a new user-profiles connection string provider under elevation on every call, so
        /// each repository created in this class gets its own provider.
        /// </summary>
        private ISqlConnectionStringProvider GetUserProfilesConnectionStringProvider()
        {
            ISqlConnectionStringProvider userProfilesConnectionStringProvider = null;
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(
                delegate ()
                {
                    userProfilesConnectionStringProvider = new UserProfilesConnectionStringProvider(m_UnityContainerLoader.ConfigurationConnectionStringProvider);
                });

            return userProfilesConnectionStringProvider;
        }

        /// <summary>
        /// Converts a stored review to its DTO; IsCurrent is true only when the review's user ID
        /// equals the current user's ID.
        /// </summary>
        private ReviewData DocumentReviewToReviewData(DocumentReview review)
        {
            bool isCurrent = false;
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate
            {
                isCurrent = review.UserID == m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
            });

            return new ReviewData
            {
                Author = review.Author,
                Rating = review.Rating,
                ReviewTitle = review.ReviewTitle,
                ReviewText = review.ReviewText,
                CreatedDate = review.Created,
                LastModifiedDate = review.LastModified,
                IsCurrent = isCurrent
            };
        }

        /// <summary>
        /// Copies a stored notebook page into its DTO; page.Preview must not be null, which is why
        /// AddItemToResearchNotebookImpl sets an empty preview.
        /// </summary>
        private static NotebookPageData NotebookPageToNotebookPageData(NotebookPage page)
        {
            return new NotebookPageData
            {
                Created = page.Created,
                ID = new NotebookPageKeyData
                {
                    LuceneDocumentId = page.LuceneDocumentid,
                    PageNumber = page.PageNumber,
                    DocumentUri = page.DocumentUri,
                    DocumentTitle = page.DocumentTitle,
                    SnippetDocumentId = page.SnippetDocumentId
                },
                PreviewData = new NotebookPagePreviewData
                {
                    Data = page.Preview.Data
                },
                SnippetDocumentUri = page.SnippetDocumentUri,
                Order = page.Order
            };
        }

        /// <summary>
        /// Copies the key fields into a new page; UserID and ProcessedDocumentId are left for the
        /// caller to fill under elevation.
        /// </summary>
        private static NotebookPage CreateNotebookPage(NotebookPageKeyData pageKeyData)
        {
            return new NotebookPage
            {
                DocumentUri = pageKeyData.DocumentUri,
                LuceneDocumentid = pageKeyData.LuceneDocumentId,
                PageNumber = pageKeyData.PageNumber,
                SnippetDocumentId = pageKeyData.SnippetDocumentId,
                DocumentTitle = pageKeyData.DocumentTitle
            };
        }
        /// <summary>
        /// Placeholder returned when a notebook page already exists: empty URI and title, empty
        /// preview data, and the pseudo-page number as the marker callers can test.
        /// </summary>
        private static NotebookPageData PageExistsNotebookPageData()
        {
            return new NotebookPageData
            {
                Created = DateTime.Now,
                ID = new NotebookPageKeyData
                {
                    LuceneDocumentId = 0,
                    PageNumber = -1034, // Exception pseudo-page number
                    DocumentUri = string.Empty,
                    DocumentTitle = string.Empty
                },
                PreviewData = new NotebookPagePreviewData
                {
                    Data = new byte[0]
                },
            };
        }

        /// <summary>
        /// Encodes the image as JPEG with a single quality parameter.
        /// </summary>
        private static void SaveBitmapToJpeg(System.Drawing.Image bitmap, Stream stream, long quality)
        {
            System.Drawing.Imaging.EncoderParameters parameters = new System.Drawing.Imaging.EncoderParameters(1);
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bitmap.Save(stream, GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg), parameters);
        }

        /// <summary>
        /// Returns the first codec whose format ID matches, or null when none matches.
        /// </summary>
        private static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            System.Drawing.Imaging.ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
            return codecs.FirstOrDefault(codec => codec.FormatID == format.Guid);
        }

        /// <summary>
        /// Resolves the Excel template location: a value starting with "http" is returned
        /// unchanged; any other value is mapped to a server path when an HTTP context exists and
        /// must then exist on disk, otherwise FileNotFoundException is thrown. For example
        /// "~/Templates/report.xlsx" becomes the site's physical path; without a context the value
        /// is checked as given.
        /// </summary>
        private static string ConvertUrl(string templateUrl)
        {
            if (!templateUrl.StartsWith(AbsolutUrlToken) && HttpContext.Current != null)
                templateUrl = HttpContext.Current.Server.MapPath(templateUrl);

            if (!templateUrl.StartsWith(AbsolutUrlToken) && !File.Exists(templateUrl))
                throw new FileNotFoundException("File doesn't exists with specified path");
            return templateUrl;
        }

        /// <summary>
        /// Resolves the current user under elevation, then runs the shared static exporter with the
        /// given worker and returns the string form of its result.
        /// </summary>
        private string ExportResearchNotebookImpl(IExportWorker worker, bool withPreviews = true)
        {
            Guid userId = Guid.Empty;
            m_UnityContainerLoader.SecurityProvider.RunWithElevatedPrivileges(delegate ()
                {
                    userId = m_UnityContainerLoader.UserProfileProviderFactory.GetCurrentUserProfileProvider().GetUserId();
                });
            return m_Exporter.Export(userId, worker, withPreviews).ToString();
        }
        #endregion

        /// <summary>
        /// Called from catch blocks before the original exception is rethrown; if this check
        /// throws, its exception replaces the original one.
        /// </summary>
        internal void CheckDatabaseStatus()
        {
            m_UnityContainerLoader.DatabaseChecker.CheckDatabaseStatus();
        }
    }
}
