using System;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using LongitudeSearch.LuceneCommon;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.PreviewConsumption.Common;
using RallaRen.PreviewConsumption.Common.Lucene;

namespace PreviewServices.Tests
{
    /// <summary>A preview whose full-text index holds the given pages' text, indexed as the preview generator does.</summary>
    public class IndexedPreviewProvider : IPreviewProvider
    {
        /// <summary>
        /// The relevance tests' expected pages come from these texts: no "budget" on page 1, two on
        /// page 2 and one on page 3, with "budget note" adjacent only on page 3. The index copies
        /// them when first built, while GetPageText and PageCount read the array live.
        /// </summary>
        public static string[] Pages = { "Opening remarks", "The budget rose. Budget cuts follow.", "A budget note" };

        /// <summary>The stored thumbnail of the first page.</summary>
        public static byte[] Thumbnail = { 0x89, 0x50, 0x4E, 0x47 };

        /// <summary>
        /// The document id and doc index are ignored; every call returns a new IndexedPreview over
        /// the same static index.
        /// </summary>
        public IPreview GetPreviewForDocument(string documentId, int docIndex) => new IndexedPreview();

        private class IndexedPreview : IPreview
        {
            /// <summary>
            /// Built once per AppDomain when IndexedPreview is first used, so each domain in the
            /// service-client tests builds its own copy.
            /// </summary>
            private static readonly byte[] Index = BuildIndex();

            private static byte[] BuildIndex()
            {
                var directory = new RAMDirectory();
                // The writer is disposed before serializing, which commits the added pages so that
                // the serialized directory contains them.
                using (var writer = new IndexWriter(directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, new AccentInsensitiveEnglishAnalyzer(LuceneVersion.LUCENE_48, true))))
                {
                    // One Lucene document per page, all with DocumentId "1" and 1-based page
                    // numbers; the StringFields are stored untokenized, while the plain text goes
                    // through the analyzer.
                    for (var i = 0; i < Pages.Length; i++)
                        writer.AddDocument(new Lucene.Net.Documents.Document
                        {
                            new StringField(LuceneIndexFieldNames.ItemType, LuceneIndexItemTypes.DocumentPage.ToString(), Field.Store.YES),
                            new StringField(LuceneIndexFieldNames.DocumentId, "1", Field.Store.YES),
                            new StringField(LuceneIndexFieldNames.PageNumber, (i + 1).ToString(), Field.Store.YES),
                            new TextField(LuceneIndexFieldNames.PlainText, Pages[i], Field.Store.YES)
                        });
                }
                return LuceneIndexSerializer.Serialize(directory);
            }

            public object GetProperty(string propertyName)
            {
                switch (propertyName)
                {
                    case "FullTextIndex": return Index;
                    // Maps the same document id "1" used in the index to the English stemmer,
                    // which lets "budgets" match "budget".
                    case "StemmerMapping": return new Dictionary<int, Stemmer> { { 1, Stemmer.English } };
                    case "AttachmentCount": return 0;
                    // Three, from the Pages array, which is the PageCount the hosted viewer test
                    // expects.
                    case "PageCount": return Pages.Length;
                    case "FileName": return "report.txt";
                    // Any other property name yields null.
                    default: return null;
                }
            }

            /// <summary>
            /// Throws, so any test path that renders a page fails instead of reaching this double.
            /// </summary>
            public Page GetPage(int pageIndex) => throw new NotSupportedException();
            public Metadata GetMetadata(string metadataKey) => null;
            /// <summary>
            /// Every index returns this same preview, although AttachmentCount reports zero.
            /// </summary>
            public IPreview GetAttachment(int index) => this;
            /// <summary>
            /// The index is 0-based, so GetPageText(0) is page 1's text, and an index of 3 or more
            /// throws IndexOutOfRangeException.
            /// </summary>
            public string GetPageText(int pageIndex) => Pages[pageIndex];
            /// <summary>
            /// Only the first page has a thumbnail; every other index yields null.
            /// </summary>
            public byte[] GetPageThumbnail(int pageIndex) => pageIndex == 0 ? Thumbnail : null;
            /// <summary>
            /// Stored thumbnails are discarded, so the next read still returns the static bytes.
            /// </summary>
            public void SetPageThumbnail(int pageIndex, byte[] thumbnail) { }
        }
    }

    /// <summary>
    /// Every lookup misses and every store is dropped, so each resource request has to be answered
    /// from the preview itself.
    /// </summary>
    public class NoResourceCache : IResourceCache
    {
        public void CacheResource(string documentKey, string resourceName, byte[] resourceBytes) { }
        public Dictionary<string, byte[]> GetExistingResources(string documentKey) => new Dictionary<string, byte[]>();
        public DateTime? GetLastModifiedTime(string documentKey, string resourceName) => null;
        public byte[] TryGetResource(string documentKey, string resourceName) => null;
    }

    /// <summary>The preview service's research notebook, in memory.</summary>
    public class NotebookClient : ILongitudePreviewServiceClient
    {
        /// <summary>
        /// The search tag is ignored, and each call returns a new list with the same single page.
        /// </summary>
        public List<NotebookPageData> GetResearchNotebook(string searchTag) => new List<NotebookPageData>
        {
            new NotebookPageData
            {
                // The workspace service test expects this page back as path, doc index "1", page
                // number "3" and snippet id "-1".
                ID = new NotebookPageKeyData { DocumentUri = "http://docs/a.docx", LuceneDocumentId = 1, PageNumber = 3, DocumentTitle = "A", SnippetDocumentId = -1 },
                Created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Order = 1
            }
        };

        /// <summary>
        /// From here on, every member throws NotSupportedException, so an unexpected call fails the
        /// test rather than returning empty data.
        /// </summary>
        public NotebookPageData AddPageToResearchNotebook(NotebookPageKeyData pageID) => throw new NotSupportedException();
        public void DeletePageFromResearchNotebook(NotebookPageKeyData pageID) => throw new NotSupportedException();

        public DocumentPackageData DownloadDocument(string documentUri, string[] requestedProperties, PreviewVersionData excludePreviewVersion) => throw new NotSupportedException();
        public DocumentPageData DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds) => throw new NotSupportedException();
        public void QueuedGeneration(string queuedData) => throw new NotSupportedException();
        public void TrackAction(ActionData action) => throw new NotSupportedException();
        public List<PropertyData> GetDocumentProperties(string documentUri, string[] requestedProperties) => throw new NotSupportedException();
        public string GetItemsPreviewExist(string[] documentUris) => throw new NotSupportedException();
        public byte[] GetThumbnail(string documentId, int luceneDocumentId, int pageId, int x, int y) => throw new NotSupportedException();
        public List<ReviewData> GetReviews(string documentUri) => throw new NotSupportedException();
        public ReviewData PublishReview(string documentUri, PublishReviewData data) => throw new NotSupportedException();
        public NotebookPageData AddSnippetToResearchNotebook(NotebookPageKeyData pageID, string snippetHtml, string url) => throw new NotSupportedException();
        public void AddTagsToResearchNotebook(NotebookPageKeyData pageID, string tagsList) => throw new NotSupportedException();
        public string GetTagsOfResearchNotebook(NotebookPageKeyData pageID) => throw new NotSupportedException();
        public List<ResearchNotebookTagInfo> GetAvailableTags() => throw new NotSupportedException();
        public void ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pageKeys) => throw new NotSupportedException();
        public void CleanResearchNotebook() => throw new NotSupportedException();
        public string ExportResearchNotebookToZip(string items) => throw new NotSupportedException();
        public string ExportResearchNotebookToWord(string items) => throw new NotSupportedException();
        public string ExportResearchNotebookToPowerPoint(string items) => throw new NotSupportedException();
        public string ExportResearchNotebookToExcel(string templateUri, string[] documentProperties, string items) => throw new NotSupportedException();
        public byte[] DownloadFile(string token) => throw new NotSupportedException();
        public IndexMetadata GetIndexMetadata(string documentUri) => throw new NotSupportedException();
        public Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> documentInformation) => throw new NotSupportedException();
        public SearchServiceType GetSearchServiceType() => throw new NotSupportedException();
    }
}
