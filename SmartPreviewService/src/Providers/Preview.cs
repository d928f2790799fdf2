/*
 * Wraps one document, identified by an id and a child-document index, and serves its pages, text,
 * metadata and properties from data fetched through a PreviewProviderClient. The Document property
 * downloads the document package on first use and again once the cache timeout has passed. The
 * other members read its ChildDocuments, where entry 0 is the main document and later entries are
 * attachments. GetPage downloads, inflates and decodes a page once and stores it with its
 * resources in a per-instance cache keyed by page index; GetPageText then reuses that entry and
 * builds its resource map on first use. Page indexes are zero-based here and become one-based when
 * sent to the client.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.PreviewConsumption.Common;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using LongitudeSearch.LuceneCommon;
using Attachment = RallaRen.PreviewConsumption.Common.Attachment;

namespace SmartPreviewService.Providers
{
    /// <summary>
    /// Cache entry for one page: the downloaded page data, the Page built from it, and a resource
    /// map that GetPageText fills on first use.
    /// </summary>
    public class DocumentData
    {
        public DocumentPageData DocumentPageData { get; set; }
        public Page Page { get; set; }
        public ResourceMap ResourceMap { get; set; }
    }

    public partial class Preview : IPreview
    {
        #region Members
        
        private const string PathMetadataProperty = "OriginalPath";
        /// <summary>
        /// Default lifetime of 60 minutes for cached document and preview data; the field is
        /// static, so a CacheTimeoutMinutes value read by any constructor applies to every
        /// instance.
        /// </summary>
        private static TimeSpan DocumentCacheExpirationPolicy = new TimeSpan(0, 60, 0);

        private readonly int _docIndex;
        /// <summary>
        /// Pages already downloaded, keyed by zero-based page index; every read and write of this
        /// dictionary happens inside a lock on _lock.
        /// </summary>
        private readonly Dictionary<int, DocumentData> _documentCache = new Dictionary<int, DocumentData>();
        private readonly string _documentId;
        private readonly object _lock = new object();
        private readonly string _originalPath = string.Empty;
        private readonly PreviewProviderClient _previewProviderClient;

        /// <summary>
        /// Static, so the most recent download by any instance sets the time that DocumentExpired
        /// measures from.
        /// </summary>
        private static DateTime _documentLastRetrievalDate = DateTime.MinValue;
        /// <summary>
        /// Also static; each constructor call resets it, and PreviewExpired measures from that
        /// time.
        /// </summary>
        private static DateTime _previewCreatedTime = DateTime.MinValue;
        
        #endregion

        #region Constructors

        internal Preview(string documentId, int docIndex, PreviewProviderClient previewProviderClient)
        {
            _previewVersion = new PreviewVersionData() { VersionId = 0 };
            _documentId = documentId;
            _docIndex = docIndex;
            _previewCreatedTime = DateTime.Now;
            _previewProviderClient = previewProviderClient;

            // A missing or non-numeric setting fails TryParse and leaves the current timeout
            // unchanged; a value of "30" sets it to 30 minutes.
            var policyAppSettings = ConfigurationManager.AppSettings["CacheTimeoutMinutes"];
            int minutes;
            if (int.TryParse(policyAppSettings, out minutes))
            {
                DocumentCacheExpirationPolicy = TimeSpan.FromMinutes(minutes);
            }
        }

        #endregion

        #region Public

        public DocumentPackageData Document
        {
            get
            {
                // The download repeats whenever the timeout has elapsed since the last retrieval,
                // even when a document is already held.
                if (_document == null || DocumentExpired)
                {
                    // Without a client nothing is downloaded, and the current value, possibly
                    // null, is returned.
                    if (_previewProviderClient != null)
                    {
                        _document = _previewProviderClient.DownloadDocument(_documentId, new[] { "Author", "Write", "PublicUrl", "DocumentRating", "NumberOfReviews" });
                        // The property lookup runs only after the null check on the document.
                        if (_document != null)
                        {
                            var originalPathProperty = _document.Properties.FirstOrDefault(item => item.Name.Equals(PathMetadataProperty, StringComparison.InvariantCultureIgnoreCase));
                            if (originalPathProperty != null)
                            {
                                using (var memStream = new MemoryStream(originalPathProperty.RawValue))
                                {
                                }
                            }
                        }

                        // The timestamp is updated even when the download returned null; a null
                        // document is still fetched again on the next access because of the null
                        // check above.
                        _documentLastRetrievalDate = DateTime.Now;                        
                    }
                }
                return _document;
            }
            private set
            {
                if (!ReferenceEquals(_document, value))
                {
                    _document = value;
                }
            }
        }

        public bool DocumentExpired { get { return DateTime.Now - _documentLastRetrievalDate > DocumentCacheExpirationPolicy; } }

        public bool PreviewExpired { get { return DateTime.Now - _previewCreatedTime > DocumentCacheExpirationPolicy; } }

        /// <summary>
        /// Builds a separate Preview for the same document id, with its own client and an empty
        /// page cache; index selects the child document.
        /// </summary>
        public IPreview GetAttachment(int index)
        {
            return new Preview(_documentId, index, new PreviewProviderClient());
        }

        public Page GetPage(int pageIndex)
        {
            // Reading Document first makes sure the package is downloaded or refreshed before the
            // page request.
            var document = Document;

            // The check runs inside the lock, which keeps two threads from downloading and
            // adding the same page.
            lock (_lock)
            {
                if (_documentCache.ContainsKey(pageIndex))
                {
                    return _documentCache[pageIndex].Page;
                }
                
                var documentUri = GetDocumentUri();
                var initialTerms = new List<string>();
                // For a URI containing "snippet", the page is always read from child index 1;
                // otherwise this instance's index is used.
                var index = documentUri.Contains("snippet") ? 1 : _docIndex;
                // The client expects one-based page numbers, so page index 0 is requested as page
                // 1; the search term list is empty.
                var pageData = _previewProviderClient.DownloadPage(documentUri, index, pageIndex + 1, initialTerms);

                string decompressedPage;
                // PageXml arrives compressed; it is inflated through a 4096-byte buffer and
                // decoded as UTF-8.
                using (var inputStream = new InflaterInputStream(new MemoryStream(pageData.PageXml)))
                {
                    using (var outputStream = new MemoryStream())
                    {
                        var data = new byte[4096];
                        StreamUtils.Copy(inputStream, outputStream, data);
                        decompressedPage = Encoding.UTF8.GetString(outputStream.ToArray());
                    }
                }

                var page = new Page(pageIndex, decompressedPage);

                // Each resource is added to the page and its id is added as a reference in the
                // same order, which GetPageText relies on to pair them by position.
                foreach (var resource in pageData.RequestedResources)
                {
                    var pageResource = new Resource(resource.ResourceId, (ResourceType)resource.Type, resource.Data);
                    page.AddResource(pageResource);
                    page.AddResourceRef(resource.ResourceId);
                }

                // ResourceMap stays null here; GetPageText builds it when the page text is first
                // requested.
                _documentCache.Add(pageIndex, new DocumentData() { Page = page, DocumentPageData = pageData, ResourceMap = null });

                return page;
            }
        }

        public Metadata GetMetadata(string metadataKey)
        {
            var document = Document;
            // The document index is one-based: index 1 reads ChildDocuments[0], and an index above
            // the child count returns null.
            if (document == null || document.ChildDocuments == null || _docIndex > document.ChildDocuments.Count) return null;
            var documentData = document.ChildDocuments[_docIndex - 1];
            // Keys are compared case-sensitively; a document without metadata yields null.
            var documentMetadata = documentData.Metadata?.FirstOrDefault(m => string.Equals(m.Key, metadataKey, StringComparison.InvariantCulture));
            if (documentMetadata != null)
            {
                return new Metadata(documentMetadata.Value);
            }
            return null;
        }
        
        public string GetPageText(int pageIndex)
        {
            var page = GetPage(pageIndex);
            ResourceMap resourceMap;
            DocumentData documentData;
            lock (_lock)
            {
                documentData = _documentCache[pageIndex];
            }

            if (documentData.ResourceMap == null)
            {
                resourceMap = new ResourceMap();
                // Pairs the reference at each position with the resource at the same position in
                // the page.
                for (var resourceIndex = 0; resourceIndex < page.PageResourcesRef.Count; resourceIndex++)
                {
                    resourceMap.Add(page.PageResourcesRef[resourceIndex], page.PageResources[resourceIndex]);
                }
                documentData.ResourceMap = resourceMap;
            }
            else
            {
                resourceMap = documentData.ResourceMap;
            }

            return page.GetPageText(resourceMap);
        }

        /// <summary>
        /// Returns null for any name not handled below; each read of Document may trigger a
        /// download when the cache has expired.
        /// </summary>
        public object GetProperty(string propertyName)
        {
            object retVal = null;

            switch (propertyName)
            {
                case "FileName":
                    {
                        var fileName = string.Empty;
                        if (Document != null && Document.ChildDocuments != null && Document.ChildDocuments.Count > 0)
                        {
                            // FileName and PageCount come from child 0, the main document; with no
                            // children they are an empty string and 0.
                            fileName = Document.ChildDocuments[0].Title;
                        }

                        retVal = fileName;
                    }
                    break;
                case "StemmerMapping":
                    {
                        var stemmerMap = new Dictionary<int, Stemmer>();
                        // Always maps key 1 to the English stemmer, whatever the document holds.
                        stemmerMap.Add(1, Stemmer.English);
                        retVal = stemmerMap;
                    }
                    break;
                case "FullTextIndex":
                    if (Document != null)
                    {
                        retVal = Document.FullTextIndex;
                    }
                    else
                    {
                        retVal = string.Empty;
                    }
                    break;
                case "Parent":
                    retVal = 0;
                    break;
                case "AttachmentCount":
                    if (Document != null && Document.ChildDocuments != null)
                        retVal = Document.ChildDocuments.Count - 1;
                    else retVal = 0;
                    break;
                case "PageCount":
                    {
                        var pages = 0;
                        if (Document != null && Document.ChildDocuments != null && Document.ChildDocuments.Count > 0)
                        {
                            pages = Document.ChildDocuments[0].PageCount;
                        }
                        retVal = pages;
                    }
                    break;
                case "Attachments":
                    {
                        var attachments = new Dictionary<int, Attachment>();

                        if (Document != null && Document.ChildDocuments != null)
                        {
                            // Attachments start at child 1 and are keyed by i + 1, so children 1
                            // and 2 become keys 2 and 3; their pages are empty placeholders
                            // numbered from 0.
                            for (var i = 1; i < Document.ChildDocuments.Count; i++)
                            {
                                var document = new Document();
                                document.FileName = Document.ChildDocuments[i].Title;
                                document.Pages.AddRange(Enumerable.Range(0, Document.ChildDocuments[i].PageCount).Select(e => new Page(e, string.Empty)).ToList());
                                attachments.Add(i + 1, new Attachment(document, 0));
                            }
                        }

                        retVal = attachments;
                    }
                    break;
            }

            return retVal;
        }

        #endregion

        public byte[] GetPageThumbnail(int pageIndex)
        {
            // Converts the zero-based page index to the one-based number the client uses; unlike
            // GetPage, this uses _docIndex even for snippet URIs.
            return _previewProviderClient.GetPageThumbnail(GetDocumentUri(), _docIndex, pageIndex + 1);
        }

        public void SetPageThumbnail(int pageIndex, byte[] thumbnail)
        {
            _previewProviderClient.SetPageThumbnail(GetDocumentUri(), _docIndex, pageIndex + 1, thumbnail);
        }

        private string GetDocumentUri()
        {
            // Falls back to the document id while no original path is set.
            return string.IsNullOrEmpty(_originalPath) ? _documentId : _originalPath;
        }
    }
}
