using System.Collections.Generic;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.LongitudePreviewServices.PreviewService.ResearchNotebook
{
   /// <summary>
   /// Collects single pages with their resources into one document, keyed by page index, so each
   /// page's snippet metadata can be exported with it.
   /// </summary>
   public class DocumentExporter   
    {
        #region Constructors

        #endregion

        #region Private fields
        private Document m_ResultingDocument = new Document();
        private Dictionary<int, SnippetInfo> m_SnippetsMetadata = new Dictionary<int, SnippetInfo>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Add page to the document to be exported
        /// </summary>
        /// <param name="page">Page to be added to the document</param>
        /// <param name="pageResources">Page resources to be added t the document</param>
        /// <param name="metadata">Metadata of the page to be added to the document</param>
        public void AddPage(Page page, IEnumerable<Resource> pageResources, SnippetInfo metadata)
        {
            Document singlePageDocument = new Document();
            singlePageDocument.Pages.Add(page);
            foreach (Resource resource in pageResources)
            {
                singlePageDocument.Resources.AddResource(resource);
            }
            // Each page is wrapped in its own one-page document so that its resources go along
            // with it when appended.
            m_ResultingDocument.Append(singlePageDocument);
            // The key is the zero-based index of the page just appended. This assumes Append adds
            // exactly one page; Dictionary.Add throws if an index repeats.
            m_SnippetsMetadata.Add(m_ResultingDocument.Pages.Count - 1, metadata);
        }

        /// <summary>
        /// Creates the document and saves it to the stream
        /// </summary>
        /// <param name="outputStream">Stream to put the resulting document</param>
        /// <param name="outputType">type/extension of the document</param>
        public void Export(Stream outputStream, OutputType outputType)
        {
            // Can be called more than once; the same accumulated document is exported each time.
            ExportEngine.ExportDocument(m_ResultingDocument, m_SnippetsMetadata, outputStream, outputType);
        }
        #endregion
    }
}
