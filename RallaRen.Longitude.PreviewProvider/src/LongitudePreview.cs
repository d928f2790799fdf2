/*
 * Serves preview pages, page text, metadata and properties for one document, or for one of its
 * child documents, fetched from a Longitude preview service client. The Document property
 * downloads the document package on first use and downloads it again once the shared ten-minute
 * expiry has passed. GetMetadata and GetProperty read the package's child document list, where
 * entry 0 is the main document and later entries are attachments. GetPage downloads a single page,
 * inflates its compressed XML and attaches its resources, and GetPageText builds on GetPage by
 * pairing those resources with their ids in a resource map. LongitudeServiceClient must be set
 * before pages are requested, and pages and resource maps are kept per page index only when
 * CacheEnabled is true.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.Longitude.Logging;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using RallaRen.PreviewConsumption.Common;
using LongitudeSearch.LuceneCommon;
using Page = RallaRen.DocumentConversion.InMemoryOutput.Page;

namespace RallaRen.Longitude.PreviewProvider
{
    /// <summary>
    /// Each instance targets one child position (_docIndex) of one document id and keeps its own
    /// package copy and page cache.
    /// </summary>
    public class LongitudePreview : IPreview
    {
        /// <summary>
        /// Age after which the downloaded package is treated as stale: 0 hours, 10 minutes, 0
        /// seconds.
        /// </summary>
        private static readonly TimeSpan DocumentCacheExpirationPolicy = new TimeSpan(0, 10, 0);

        /// <summary>
        /// Static, so every instance shares it: a download by any instance restarts the expiry
        /// clock for all of them. MinValue makes the first check count as expired.
        /// </summary>
        private static DateTime _documentLastRetrievalDate = DateTime.MinValue;

        /// <summary>
        /// Per-page entries keyed by the zero-based page index given to GetPage; GetPageText later
        /// fills in the ResourceMap of the same entry.
        /// </summary>
        private readonly Dictionary<int, DocumentData> _documentCache = new Dictionary<int, DocumentData>();

        /// <summary>
        /// One-based position in the package's child documents, where 1 is the main document:
        /// GetMetadata reads ChildDocuments[_docIndex - 1]. It is also passed to DownloadPage.
        /// </summary>
        private readonly int _docIndex;

        private readonly string _documentId;

        private readonly ILongitudeLog _log;

        private readonly Stopwatch _performanceWatch = new Stopwatch();

        /// <summary>
        /// Version 0 is sent with every document download.
        /// </summary>
        private readonly PreviewVersionData _previewVersion = new PreviewVersionData
        {
            VersionId = 0
        };

        /// <summary>
        /// Gates every use of _documentCache. When it is false, each GetPage call downloads the
        /// page again and each GetPageText call builds a new map.
        /// </summary>
        private readonly bool CacheEnabled;

        /// <summary>
        /// Last downloaded package; it stays null until Document is read while a client is set.
        /// </summary>
        private DocumentPackageData _document;

        /// <summary>
        /// The null check runs after the assignments, so a null log still throws from the
        /// constructor; every method writes through _log.
        /// </summary>
        public LongitudePreview(string documentId, int docIndex, ILongitudeLog log)
        {
            _log = log;
            _documentId = documentId;
            _docIndex = docIndex;

            if (log == null)
            {
                throw new Exception("Logger is missing");
            }
        }

        public DocumentPackageData Document
        {
            // Downloads when no copy is held or the shared expiry has passed. Without a client it
            // returns whatever copy is held, which is null before the first download.
            get
            {
                if (_document == null || DocumentExpired)
                {
                    // If my local copy is expired then download a new one
                    if (LongitudeServiceClient != null)
                    {
                        _performanceWatch.Reset();

                        _performanceWatch.Start();
                        // The result replaces the held copy, even when it is null.
                        _document = LongitudeServiceClient.DownloadDocument(_documentId,
                            new[] {"Author", "Write", "PublicUrl", "DocumentRating", "NumberOfReviews"},
                            _previewVersion);
                        // The date is set only after the download returns, so the expiry counts
                        // from completion. A download that throws leaves both the date and the old
                        // copy unchanged.
                        _documentLastRetrievalDate = DateTime.Now;
                        _performanceWatch.Stop();

                        _log.Debug(
                            $"{nameof(LongitudePreview)} document retrieved from Longitude Service Client. Duration: {_performanceWatch.ElapsedMilliseconds} (ms)");
                    }
                }

                return _document;
            }

            private set
            {
                if (_document != value)
                {
                    _document = value;
                }
            }
        }

        /// <summary>
        /// True once more than ten minutes have passed since the last download by any instance. For
        /// example, it is false 9 minutes after a download and true 11 minutes after.
        /// </summary>
        public bool DocumentExpired => DateTime.Now - _documentLastRetrievalDate > DocumentCacheExpirationPolicy;

        public ILongitudePreviewServiceClient LongitudeServiceClient { get; set; }

        Page IPreview.GetPage(int pageIndex)
        {
            // Reading Document triggers the first download or a refresh before the page is
            // fetched; the value itself is not used.
            var initialized = Document;
            _log.Info($"{nameof(LongitudePreview)} retrieving page index {pageIndex}");

            if (CacheEnabled && _documentCache.ContainsKey(pageIndex))
            {
                _log.Info($"{nameof(LongitudePreview)} page retrieved from cache");
                return _documentCache[pageIndex].Page;
            }

            _log.Info($"{nameof(LongitudePreview)} retrieving page from Longitude Service Client");
            _performanceWatch.Reset();

            _performanceWatch.Start();
            // The service numbers pages from 1, so page index 0 is requested as page 1. No extra
            // resource ids are asked for.
            var documentPageData = LongitudeServiceClient.DownloadPage(_documentId, _docIndex, pageIndex + 1,
                new List<string>());
            _performanceWatch.Stop();

            _log.Info(
                $"{nameof(LongitudePreview)} page retrieved from Longitude Service Client. Duration: {_performanceWatch.ElapsedMilliseconds} (ms)");

            string decompressedPageXmlData;

            // PageXml arrives zlib-compressed. InflaterInputStream with default settings expects
            // the zlib header, and the inflated bytes are read as UTF-8 text.
            using (var inflaterInputStream = new InflaterInputStream(new MemoryStream(documentPageData.PageXml)))
            {
                using (var outputStream = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    // Copies in 4096-byte chunks until the inflater stream ends.
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(inflaterInputStream, outputStream, buffer);
                    decompressedPageXmlData = Encoding.UTF8.GetString(outputStream.ToArray());
                }
            }

            // The page keeps the zero-based index, not the one-based number sent to the service.
            var page = new Page(pageIndex, decompressedPageXmlData);

            _log.Debug($"{nameof(LongitudePreview)} adding resources to the page");
            _performanceWatch.Reset();

            _performanceWatch.Start();

            // GetPageText pairs PageResourcesRef[i] with PageResources[i], which relies on these
            // two calls being made together for each resource.
            foreach (var resource in documentPageData.RequestedResources)
            {
                var newResource = new Resource(resource.ResourceId, (ResourceType) resource.Type, resource.Data);
                page.AddResource(newResource);
                page.AddResourceRef(resource.ResourceId);
            }

            _performanceWatch.Stop();
            _log.Debug(
                $"{nameof(LongitudePreview)} page with resources was built. Duration: {_performanceWatch.ElapsedMilliseconds} (ms)");

            if (CacheEnabled)
            {
                // Add cannot meet an existing key here, because a cached index returns early
                // above. The resource map is left null for GetPageText to fill in.
                _documentCache.Add(pageIndex,
                    new DocumentData {Page = page, DocumentPageData = documentPageData, ResourceMap = null});
            }

            _log.Info($"{nameof(LongitudePreview)} page index {pageIndex} was retrieved");
            return page;
        }

        /// <summary>
        /// Finds the first metadata entry of this instance's child document whose key equals
        /// metadataKey exactly (ordinal-like, case-sensitive, invariant culture) and wraps its
        /// value. It returns null when the package or its child list is missing, when _docIndex
        /// exceeds the child count, or when no key matches. Example: with _docIndex 2 and three
        /// children, it searches ChildDocuments[1].
        /// </summary>
        RallaRen.DocumentConversion.InMemoryOutput.Metadata IPreview.GetMetadata(string metadataKey)
        {
            var document = Document;

            if (document?.ChildDocuments != null && _docIndex <= document.ChildDocuments.Count)
            {
                var metadata = document.ChildDocuments[_docIndex - 1].Metadata?.FirstOrDefault(m => string.Equals(m.Key, metadataKey, StringComparison.InvariantCulture));

                if (metadata != null)
                {
                    return new RallaRen.DocumentConversion.InMemoryOutput.Metadata(metadata.Value);
                }
            }

            return null;
        }

        /// <summary>
        /// Answers property requests by name; names not listed return null. Each case reads
        /// Document, sometimes several times, and any read may trigger a download.
        /// </summary>
        object IPreview.GetProperty(string propertyName)
        {
            _log.Debug($"{nameof(LongitudePreview)} retrieving property {propertyName}");
            object result = null;
            switch (propertyName)
            {
                case "FileName":
                    var fileName = string.Empty;
                    if (Document != null && Document.ChildDocuments != null && Document.ChildDocuments.Count > 0)
                    {
                        // Child 0 is the main document, so its title serves as the file name.
                        fileName = Document.ChildDocuments[0].Title;
                        _log.Debug(
                            $"{nameof(LongitudePreview)} retrieved property {propertyName} is {fileName}");
                    }
                    else
                    {
                        _log.Debug(
                            $"{nameof(LongitudePreview)} property {propertyName} is empty");
                    }

                    result = fileName;
                    break;
                case "StemmerMapping":
                    // A fixed mapping from key 1 to the English stemmer, whatever the document.
                    result = new Dictionary<int, Stemmer>
                    {
                        {1, Stemmer.English}
                    };
                    break;
                case "FullTextIndex":
                    if (Document != null)
                    {
                        result = Document.FullTextIndex;
                    }
                    else
                    {
                        _log.Debug(
                            $"{nameof(LongitudePreview)} property {propertyName} was empty because the document is null");
                        // With no document, the index is reported as an empty string instead of
                        // null.
                        result = string.Empty;
                    }

                    break;
                case "Parent":
                    result = 0;
                    break;
                case "AttachmentCount":
                    if (Document != null && Document.ChildDocuments != null)
                    {
                        // Child 0 is the main document and the rest are attachments, so three
                        // children give an attachment count of 2.
                        result = Document.ChildDocuments.Count -1;
                    }
                    else
                    {
                        _log.Debug(
                            $"{nameof(LongitudePreview)} property {propertyName} is 0 because {(Document == null ? "document is null" : "document has no child documents")}");
                        result = 0;
                    }

                    break;
                case "PageCount":
                    var pageCount = 0;
                    if (Document != null && Document.ChildDocuments != null && Document.ChildDocuments.Count > 0)
                    {
                        // Page count of the main document only; it stays 0 when there is no
                        // package or no child.
                        pageCount = Document.ChildDocuments[0].PageCount;
                    }
                    else
                    {
                        _log.Debug(
                            $"{nameof(LongitudePreview)} property {propertyName} is missing because {(Document == null ? "document is null" : "document has no container")}");
                    }

                    result = pageCount;
                    break;
                case "Attachments":
                    var attachmentDictionary =
                        new Dictionary<int, RallaRen.PreviewConsumption.Common.Attachment>();
                    if (Document != null && Document.ChildDocuments != null)
                    {
                        // Starts at 1 to skip the main document. Child i is stored under key i +
                        // 1, the one-based position GetMetadata expects; for example, child 1 is
                        // stored under key 2.
                        for (int i = 1; i < Document.ChildDocuments.Count; i++)
                        {
                            var documentContent = new RallaRen.DocumentConversion.InMemoryOutput.Document();
                            documentContent.FileName = Document.ChildDocuments[i].Title;
                            // Pages are placeholders with empty XML, one per PageCount, numbered
                            // from 0.
                            documentContent.Pages.AddRange(Enumerable.Range(0, Document.ChildDocuments[i].PageCount).Select(e => new Page(e, String.Empty)).ToList());
                            attachmentDictionary.Add(i+1,
                                new RallaRen.PreviewConsumption.Common.Attachment(documentContent, 0));
                        }
                    }
                    else
                    {
                        _log.Debug(
                            $"{nameof(LongitudePreview)} property {propertyName} is missing because {(Document == null ? "document is null" : "document has no container")}");
                    }

                    result = attachmentDictionary;
                    break;
                // property is not supported
                default:
                    _log.Debug($"{nameof(LongitudePreview)} property {propertyName} is not supported");
                    break;
            }

            _log.Debug($"{nameof(LongitudePreview)}.GetProperty property {propertyName} retrieved");
            return result;
        }

        /// <summary>
        /// Creates a new preview for child position index of the same document, sharing the log and
        /// the service client. It holds no package, so its first Document read downloads the
        /// package again, and its page cache starts empty.
        /// </summary>
        IPreview IPreview.GetAttachment(int index)
        {
            _log.Info(
                $"{nameof(LongitudePreview)} retrieved attachment {index} for document {_documentId}");
            return new LongitudePreview(_documentId, index, _log)
            {
                LongitudeServiceClient = this.LongitudeServiceClient
            };
        }

        string IPreview.GetPageText(int pageIndex)
        {
            _log.Info(
                $"{nameof(LongitudePreview)} retrieving text for page index {pageIndex}");

            // A separate watch times the whole call, because _performanceWatch is reset for each
            // stage.
            var totalWatch = System.Diagnostics.Stopwatch.StartNew();

            // The cast is needed because GetPage is implemented explicitly. The call also
            // downloads the page or takes it from the cache.
            var page = ((IPreview) this).GetPage(pageIndex);

            _log.Debug($"{nameof(LongitudePreview)} retrieving resource map");
            ResourceMap resourceMap;
            // When CacheEnabled is true, GetPage has just ensured an entry for pageIndex exists,
            // so the indexer does not throw.
            if (CacheEnabled && _documentCache[pageIndex].ResourceMap != null)
            {
                _log.Debug($"{nameof(LongitudePreview)} resource map retrieved from cache");
                resourceMap = _documentCache[pageIndex].ResourceMap;
            }
            else
            {
                _log.Debug($"{nameof(LongitudePreview)} building resource map");
                _performanceWatch.Reset();

                _performanceWatch.Start();
                resourceMap = new ResourceMap();
                // Pairs each id with the resource at the same position; for example, refs [a, b]
                // and resources [r1, r2] map a to r1 and b to r2.
                for (var i = 0; i < page.PageResourcesRef.Count; i++)
                {
                    resourceMap.Add(page.PageResourcesRef[i], page.PageResources[i]);
                }

                _performanceWatch.Stop();
                _log.Debug(
                    $"{nameof(LongitudePreview)} resource map was built. Duration: {_performanceWatch.ElapsedMilliseconds} (ms)");

                if (CacheEnabled)
                {
                    _documentCache[pageIndex].ResourceMap = resourceMap;
                }
            }

            _log.Debug(
                $"{nameof(LongitudePreview)} resource map built, retrieving text for page index {pageIndex}");

            _performanceWatch.Reset();

            _performanceWatch.Start();
            var pageText = page.GetPageText(resourceMap);
            _performanceWatch.Stop();
            _log.Debug(
                $"{nameof(LongitudePreview)} page text retrieved from resource map for page index {pageIndex}. " +
                $"Duration: {_performanceWatch.ElapsedMilliseconds} (ms)");

            _log.Info($"{nameof(LongitudePreview)} text retrieved for page index {pageIndex}. " +
                      $"Total Duration: {totalWatch.ElapsedMilliseconds} (ms)");
            return pageText;
        }

        /// <summary>
        /// No thumbnails are produced; callers always get null.
        /// </summary>
        byte[] IPreview.GetPageThumbnail(int pageIndex)
        {
            return null;
        }

        /// <summary>
        /// A thumbnail passed in is discarded.
        /// </summary>
        void IPreview.SetPageThumbnail(int pageIndex, byte[] thumbnail)
        {
        }
    }
}
