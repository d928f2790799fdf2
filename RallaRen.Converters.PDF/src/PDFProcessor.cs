/*
 * Converts a parsed PDF document into an in-memory output document. Process creates the output and
 * its resource handler, then runs ProcessPages, and only after that finishes the document builder.
 * ProcessPages first resolves the catalog and page tree and reads named destinations. It then
 * processes shared resources, which fills the font map that every page processor reads. Finally it
 * maps each page to its named destinations and converts the pages in parallel, sorting them back
 * into page order. Process reassigns m_output and m_resourcesHandler on every call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RallaRen
{
    /// <summary>
    /// Processes a PDF document, converting its pages into a structured output format.
    /// </summary>
    internal class PDFProcessor
    {
        private PDFDocument m_pdfDocument;
        /// <summary>
        /// Font map that the resources processor fills and every page processor reads. It is
        /// created once in the constructor and never cleared, so its contents carry over between
        /// Process calls.
        /// </summary>
        private Dictionary<string, List<string>> m_fontInfo;
        private RallaRen.DocumentConversion.SettingsScope m_ss;
        private RallaRen.DocumentConversion.InMemoryOutput.Document m_output;
        private ResourcesHandler m_resourcesHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="PDFProcessor"/> class.
        /// </summary>
        /// <param name="document">The PDF document to process.</param>
        /// <param name="ss">The settings scope for processing.</param>
        public PDFProcessor(PDFDocument document, RallaRen.DocumentConversion.SettingsScope ss)
        {
            m_pdfDocument = document;
            m_ss = ss;
            m_fontInfo = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Processes the PDF document and converts it into an output format.
        /// </summary>
        /// <param name="profile">The source document profile.</param>
        /// <returns>The converted document in the specified output format.</returns>
        public RallaRen.DocumentConversion.InMemoryOutput.Document Process(RallaRen.DocumentConversion.SourceDocumentProfile profile)
        {
            m_output = new RallaRen.DocumentConversion.InMemoryOutput.Document();
            // The handler must exist before ProcessPages, which passes it to the resources
            // processor and to each page processor.
            m_resourcesHandler = new ResourcesHandler(m_output);

            ProcessPages(profile);

            // Runs only after all converted pages have been added to m_output.Pages.
            m_output.FinishDocumentBuilder(m_ss);

            return m_output;
        }

        /// <summary>
        /// Processes all pages in the PDF document.
        /// </summary>
        /// <param name="profile">The source document profile.</param>
        private void ProcessPages(RallaRen.DocumentConversion.SourceDocumentProfile profile)
        {
            // The trailer's Root entry is resolved into the catalog, and the cast requires that
            // object to be a dictionary.
            m_pdfDocument.Catalog = (DictionaryObject)m_pdfDocument.GetPdfObject(m_pdfDocument.TrailerDictionary.GetValue("Root"));
            IndirectRef pagesDictRef = (IndirectRef)m_pdfDocument.Catalog.GetValue("Pages");
            // A Pages entry that resolves to nothing means the page tree is absent, so conversion
            // stops with CorruptedDataException.
            if (m_pdfDocument.GetPdfObject(pagesDictRef) == null)
            {
                throw new CorruptedDataException("PDF page collection", new Exception("The page collection object does not exist in the document."));
            }

            // Pages is replaced with a new list before IteratePages walks the tree from the Pages
            // reference.
            m_pdfDocument.Pages = new System.Collections.ArrayList();
            m_pdfDocument.IteratePages(pagesDictRef);

            if (m_pdfDocument.Catalog != null && m_pdfDocument.Catalog.ObjType == PDFObject.ObjectType.Dictionary)
            {
                PDFObject namesRef = GetDestinationsReference();
                // Only a Dests entry stored as an indirect reference is processed; a direct value
                // or a missing entry skips named destinations.
                if (namesRef != null && namesRef.ObjType == PDFObject.ObjectType.IndirectReference)
                {
                    m_pdfDocument.ProcessDefinedNames(namesRef);
                }
            }

            // Resources are processed before any page so that m_fontInfo and the resource handler
            // are ready when the parallel page loop reads them.
            ResourcesProcessor resourcesProcessor = new ResourcesProcessor(m_pdfDocument, m_ss.FontResolver);
            resourcesProcessor.Process(m_output, m_resourcesHandler, m_fontInfo);

            var pageIndexes = new List<int>();
            for (int i = 0; i < m_pdfDocument.Pages.Count; i++)
            {
                pageIndexes.Add(i);
            }

            // For each page, collects the keys of named destinations whose reference equals that
            // page's entry. Example: with three pages and destinations a→page 0 and b→page 2, the
            // map becomes 0:[a], 1:[], 2:[b]. TryAdd leaves any list already stored for an index
            // unchanged.
            Parallel.ForEach(
                pageIndexes,
                new ParallelOptions { MaxDegreeOfParallelism = m_ss.MaxDegreeOfParallelism },
                (pageIndex) =>
                {
                    using (new RallaRen.DocumentConversion.InvariantCultureScope())
                    {
                        // Sync page to named destination table
                        PDFObject currentPageObject = m_pdfDocument.Pages[pageIndex] as PDFObject;
                        List<string> arr = new List<string>();
                        foreach (KeyValuePair<string, IndirectRef> item in m_pdfDocument.NamedDestinations)
                        {
                            if (item.Value.Equals(currentPageObject))
                            {
                                arr.Add(item.Key);
                            }
                        }

                        m_pdfDocument.PageBookmarksMap.TryAdd(pageIndex, arr);
                    }
                });


            // Passed unchanged to every PageProcessor; nothing here ever sets it to true.
            bool isCompressed = false;

            // Use ConcurrentBag to thread-safely collect results
            var pages = new ConcurrentBag<RallaRen.DocumentConversion.InMemoryOutput.Page>();

            // The bag receives pages in whatever order the threads finish, which is why they are
            // sorted by PageIndex before being added to the output.
            Parallel.ForEach(
                pageIndexes,
                new ParallelOptions { MaxDegreeOfParallelism = m_ss.MaxDegreeOfParallelism },
                (pageIndex) =>
                {
                    using (new RallaRen.DocumentConversion.InvariantCultureScope())
                    {
                        Logger.Debug($"Processing of page {pageIndex} started.");

                        PDFObject currentPageObject = m_pdfDocument.Pages[pageIndex] as PDFObject;
                        PDFObject currentPage = m_pdfDocument.GetPdfObject(currentPageObject);

                        // Each page gets its own PageProcessor and an empty resource-id list under
                        // its index. Pages that come back null are dropped, so the output can hold
                        // fewer pages than the document.
                        var pageProcessor = new PageProcessor(
                            m_pdfDocument,
                            currentPage,
                            m_fontInfo,
                            isCompressed,
                            m_ss);

                        // Thread-safe resource ID initialization
                        m_resourcesHandler.PageResourceIds.TryAdd(pageIndex, new List<int>());

                        // Process the page
                        RallaRen.DocumentConversion.InMemoryOutput.Page page =
                            pageProcessor.Process(m_output, m_resourcesHandler, pageIndex, profile);

                        // Add to our collection if successful (thread-safe)
                        if (page != null)
                            pages.Add(page);
                    }
                });

            // Add pages in order
            m_output.Pages.AddRange(pages.OrderBy(x => x.PageIndex));
        }

        /// <summary>
        /// Retrieves the reference to destinations from the document catalog.
        /// </summary>
        /// <returns>The reference object for destinations, or null if not found.</returns>
        private PDFObject GetDestinationsReference()
        {
            // The Names entry may be stored as an indirect reference, which is resolved first, or
            // as a direct dictionary; either way its Dests value is returned. The result is null
            // when Names is missing, is of another kind, or resolves to a non-dictionary.
            PDFObject namesValOrg = m_pdfDocument.Catalog.GetValue("Names");
            if (namesValOrg != null && namesValOrg.ObjType == PDFObject.ObjectType.IndirectReference)
            {
                PDFObject namesObj = m_pdfDocument.GetPdfObject(namesValOrg);
                if (namesObj != null && namesObj.ObjType == PDFObject.ObjectType.Dictionary)
                {
                    return ((DictionaryObject)namesObj).GetValue("Dests");
                }
            }
            else if (namesValOrg != null && namesValOrg.ObjType == PDFObject.ObjectType.Dictionary)
            {
                return ((DictionaryObject)namesValOrg).GetValue("Dests");
            }

            return null;
        }
    }
}
