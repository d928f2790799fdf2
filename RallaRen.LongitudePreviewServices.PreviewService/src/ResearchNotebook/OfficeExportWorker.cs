/*
 * Builds a Word or PowerPoint file from selected research notebook pages by reading each page's
 * stored preview XML and resources and feeding them to a DocumentExporter. The constructor turns a
 * comma-separated list of item orders into a set. Export then walks the notebook pages in list
 * order and keeps only those whose Order is in that set. Each kept item contributes one page (a
 * snippet or a single page) or every page of its document, and each page is paired with a
 * SnippetInfo naming its source. The finished document is written to memory in the format chosen
 * by the export type.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.Library.DocumentPreviewProvider;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Common.AlternateMapping;
using RallaRen.Longitude.Common.FileDownload;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RallaRen.LongitudePreviewServices.PreviewService.ResearchNotebook
{
    internal class OfficeExportWorker : IExportWorker
    {
        /// <summary>
        /// Target format; GetOutputType maps it to DocX or PptX.
        /// </summary>
        public enum OfficeExportType
        {
            Word,
            PowerPoint
        }

        private readonly RallaRen.Longitude.Logging.ILongitudeLog _logger;
        private DocumentPreviewProvider m_PreviewStorage;
        private OfficeExportType m_ExportType;
        private AlternateMappingManager m_AlternateAccessManager;
        /// <summary>
        /// Orders of the notebook items to include.
        /// </summary>
        private readonly HashSet<int> m_SelectedWorkspaceItems;

        public OfficeExportWorker(DocumentPreviewProvider previewStorage,
                                 AlternateMappingManager alternateAccessManager,
                                 RallaRen.Longitude.Logging.ILogManager logManager,
                                 OfficeExportType exportType,
                                 string selectedWorkspaceItems)
        {
            m_PreviewStorage = previewStorage;
            m_ExportType = exportType;
            m_AlternateAccessManager = alternateAccessManager;
            _logger = logManager.GetLogger(GetType());
            // For example, "1, 3,,5" becomes {1, 3, 5}: empty entries are dropped and spaces are
            // trimmed. A non-numeric entry makes Convert.ToInt32 throw, so the constructor fails.
            m_SelectedWorkspaceItems = new HashSet<int>(selectedWorkspaceItems.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => System.Convert.ToInt32(x.Trim())));
        }

        public byte[] Export(List<NotebookPage> pages, IDownloadProxy downloadProxy)
        {
            DocumentExporter exporter = new DocumentExporter();

            // Pages reach the output in the order of this list, not in the order of the selection
            // string.
            for (int i = 0; i < pages.Count; i++)
            {
                var workspaceItem = pages[i];
                var order = workspaceItem.Order;
                _logger.Debug("Export", $"Processing workspace item #{i} of {pages.Count} (item order {order}).");

                if (!m_SelectedWorkspaceItems.Contains(order))
                {
                    _logger.Debug("Export", "Skipping the item since its order is not in the list items to export.");
                    continue;
                }

                // The snippet test comes first, so a snippet is exported as the single page of its
                // snippet document even when PageNumber is -1. Lucene id 1 and page 1 are passed
                // for it.
                if (pages[i].SnippetDocumentId != -1)   // Snippet, special processing, only one “page” of data.
                {
                    var snippetMetadata = this.GetPageMetadata(pages[i].SnippetDocumentUri, 1, 1);
                    snippetMetadata.IsSnippet = true;

                    var pageData = this.GetDocumentPage(pages[i].SnippetDocumentUri, 1, 1);

                    this.addPageToExporter(exporter, pageData, snippetMetadata);
                    continue;
                }

                // A page number of -1 exports every page. The count comes from the first document
                // in the document's container, and pages are numbered from 1 up to that count
                // inclusive.
                if (pages[i].PageNumber == -1)       // Whole Document
                {
                    int pageCount = m_PreviewStorage.GetDocumentContainer(pages[i].DocumentUri, new string[0]).Documents[0].PageCount;
                    for (int j = 1; j <= pageCount; j++)
                    {
                        var pageMetadata = this.GetPageMetadata(pages[i].DocumentUri, pages[i].LuceneDocumentid, j);
                        var pageData = this.GetDocumentPage(pages[i].DocumentUri, pages[i].LuceneDocumentid, j);

                        this.addPageToExporter(exporter, pageData, pageMetadata);
                    }

                    continue;
                }

                //Default - Export just the selected page.

                var singlePageMetadata = this.GetPageMetadata(pages[i].DocumentUri, pages[i].LuceneDocumentid, pages[i].PageNumber);
                var singlePageData = this.GetDocumentPage(pages[i].DocumentUri, pages[i].LuceneDocumentid, pages[i].PageNumber);

                this.addPageToExporter(exporter, singlePageData, singlePageMetadata);
            }

            // The exporter writes the collected pages into the memory stream, and the stream's
            // bytes are returned.
            using (var ms = new MemoryStream())
            {
                exporter.Export(ms, GetOutputType(m_ExportType));
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Records the source document URI, Lucene id and page number that travel with each page
        /// into the exporter.
        /// </summary>
        private RallaRen.DocumentConversion.SnippetInfo GetPageMetadata(string documentUri, int luceneDocumentId, int pageNumber)
        {
            return new RallaRen.DocumentConversion.SnippetInfo
            {
                OriginalDocument = documentUri,
                OriginalLuceneId = luceneDocumentId,
                OriginalPageIndex = pageNumber
            };
        }

        /// <summary>
        /// The stored URI is first translated to its index access URL by the alternate mapping
        /// manager, and that URL is used for the storage lookup.
        /// </summary>
        private RallaRen.Library.PreviewStorageDAL.Business.DocumentPage GetDocumentPage(string documentUri, int luceneDocumentId, int pageNumber)
        {
            string indexAccessPath = m_AlternateAccessManager.GetIndexUrl(documentUri);
            return m_PreviewStorage.GetDocumentPage(indexAccessPath, luceneDocumentId, pageNumber, new string[0]);
        }

        /// <summary>
        /// Turns a stored page into the exporter's in-memory form. The page XML is deserialized
        /// into a Page with index 0. Each resource is copied with its key as a string and its type
        /// converted by enum name, so a stored type name missing from ResourceType makes Enum.Parse
        /// throw.
        /// </summary>
        public void addPageToExporter(DocumentExporter exporter, RallaRen.Library.PreviewStorageDAL.Business.DocumentPage pageData, RallaRen.DocumentConversion.SnippetInfo pageMetadata)
        {
            var page = new RallaRen.DocumentConversion.InMemoryOutput.Page(0, PageXmlSerializer.Deserialize(pageData.PageXml));
            var resources = new List<RallaRen.DocumentConversion.InMemoryOutput.Resource>();

            foreach (var resource in pageData.Resources)
            {
                resources.Add(new RallaRen.DocumentConversion.InMemoryOutput.Resource(resource.Key.ToString(), (ResourceType)System.Enum.Parse(typeof(ResourceType), resource.Type.ToString()), resource.Data));
            }

            exporter.AddPage(page, resources, pageMetadata);
        }

        /// <summary>
        /// Maps the export type to an input format: Word to Doc and PowerPoint to Ppt. Any other
        /// value throws ArgumentException.
        /// </summary>
        private static InputFormat GetInputFormat(OfficeExportType type)
        {
            switch (type)
            {
                case OfficeExportType.Word:
                    return InputFormat.Doc;

                case OfficeExportType.PowerPoint:
                    return InputFormat.Ppt;

                default:
                    throw new System.ArgumentException("Unsupported OfficeExportType value", "type");
            }
        }

        /// <summary>
        /// Maps the export type to the output file type: Word to DocX and PowerPoint to PptX. Any
        /// other value throws ArgumentException before the exporter writes anything.
        /// </summary>
        private static OutputType GetOutputType(OfficeExportType type)
        {
            switch (type)
            {
                case OfficeExportType.Word:
                    return OutputType.DocX;

                case OfficeExportType.PowerPoint:
                    return OutputType.PptX;

                default:
                    throw new System.ArgumentException("Unsupported OfficeExportType value", "type");
            }
        }
    }
}
