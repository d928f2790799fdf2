/*
 * Lays out a flow document onto fixed pages and writes them as XML. Callers walk the source tree
 * with BeginElement/EndElement and the Add* methods. Each call turns content into inline layout
 * parts and passes them through DispatchElement into a FixedDocumentPageBuilder, which places them
 * on lines and pages. When the page builder reports a full page, RenderCurrentPage writes the page
 * attributes, the header, the finished lines nested in their container hierarchy, and the footer.
 * The open ancestors are then closed and reopened on a new page, and leftover parts are dispatched
 * again. Across calls the builder shares the current X/Y position, the container stack, the cached
 * font and a pending composite text part.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Font = System.Drawing.Font;
using System.IO;
using System.Linq;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine.Algorithms;
using System.Diagnostics;
using RallaRen.PreviewGen.Common;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// Owns the XML writer, the page state and the layout cursor for one output. Dispose only calls
    /// Finish, so disposing renders the page still open and flushes the writer.
    /// </summary>
    internal class FixedDocumentBuilder : IDisposable
    {
        /// <summary>
        /// Only OutputType.Document changes behaviour here: each ended Section is then handed to
        /// m_documentBuilderImpl as a separate page.
        /// </summary>
        private OutputType m_outputType;
        /// <summary>
        /// Collects one page per ended Section when the output type is Document; exposed through
        /// the Document property.
        /// </summary>
        private RallaRen.DocumentConversion.InMemoryOutput.Document m_document = new RallaRen.DocumentConversion.InMemoryOutput.Document();

        // managing the output
        private XmlWriterSettings m_writerSettings = new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Fragment };
        /// <summary>
        /// Stream behind m_currentPen. It is swapped for a fresh MemoryStream after each section in
        /// Document mode and when an empty section is discarded, and m_currentPen is recreated at
        /// the same time.
        /// </summary>
        private Stream m_currentStream;
        /// <summary>
        /// Every XML write in the class goes through this writer. Derived builders are given this
        /// same instance, and WriteResources and SetCurrentWriter replace it.
        /// </summary>
        private XmlWriter m_currentPen;

        // page handling
        private int m_currentPageNumber;
        /// <summary>
        /// Active page geometry. PageWidth, PageHeight, container widths and the page content size
        /// are all computed from it.
        /// </summary>
        private PageDefinition m_pageDefinition;
        /// <summary>
        /// Set by UpdatePendingPageDefinition and adopted by NewPage at the start of the next page.
        /// It is not cleared afterwards, so every later page adopts it again.
        /// </summary>
        private PageDefinition m_pendingPageDefinition;
        /// <summary>
        /// When set, the constructor replaces the page height with float.MaxValue and explicit page
        /// breaks are ignored.
        /// </summary>
        private bool m_suppressPageBreaks;
        private bool m_suppressLineBreaks;

        // list information
        private ListNumberingAlgorithm m_listHandler;

        // current layout information
        private bool m_useTabStops = true;
        /// <summary>
        /// Horizontal cursor within the current line, relative to the left content edge.
        /// IsFirstOnLine is true only while it is exactly 0.
        /// </summary>
        private float m_crtX = 0;
        /// <summary>
        /// Vertical cursor. It is reset by NewPage and by the end of any top-level element, and
        /// advanced by ConsumeHeight.
        /// </summary>
        private float m_crtY = 0;
        /// <summary>
        /// Height accumulated by ConsumeHeight. Finish overwrites it with the page builder's
        /// rendered content height.
        /// </summary>
        private float m_contentHeight = 0;
        /// <summary>
        /// Key of the font currently in _currentLayoutFont. SetFont compares new keys against it so
        /// the font is only rebuilt when the key changes.
        /// </summary>
        private string m_crtFontKey = string.Empty;
        /// <summary>
        /// Font used to measure text, tabs and line-break metrics. It is replaced by SetFont.
        /// </summary>
        private LayoutFont _currentLayoutFont = LayoutInfo.DefaultLayoutFont;
        /// <summary>
        /// Parts of the current line passed to TabAlgorithm.AdjustLastTab when a tab is added.
        /// </summary>
        private List<InlineLayoutPart> m_crtLineParts = new List<InlineLayoutPart>(10);
        private FlowDocumentProcessingOptions m_processingOptions;
        private DocumentBuilder m_documentBuilderImpl = new DocumentBuilder();

        // resources
        private Resources m_resources;

        /// <summary>
        /// Settings stored as returned by ShallowClone in the constructor. Its FontResolver is used
        /// to create layout fonts and tab parts.
        /// </summary>
        private SettingsScope m_settingsScope;

        /// <summary>
        /// DispatchElement recurses when parts overflow onto a new page. This guard counts that
        /// nesting, and when it is in submortem logging mode the page builder is switched to
        /// submortem mode too.
        /// </summary>
        private readonly NestedCallsGuard _nestedCallsGuard = new NestedCallsGuard(200, 50);

        // We need to make sure the section is not written layout part isn' written after it (e.g. section only has page break)
        private bool _ignoreCurrentSectionIfEmpty = false;

        // page builder
        private FixedDocumentPageBuilder _pageBuilder;
        // Current state - needed since we are not using DOM for DocumentElement, Section and Table
        // We use the ones from the generating object
        private LayoutPartContainer _currentContainer;
        /// <summary>
        /// The Section whose properties WritePageProperties emits for the open page. While it is
        /// null no page attributes are written.
        /// </summary>
        private XmlObject _currentPage;

        /// <summary>
        /// Taken from the UTC clock when the builder is created and used only as a prefix in debug
        /// logs, to tell builder instances apart.
        /// </summary>
        private readonly long _identity = DateTime.UtcNow.Ticks;
        // Inline container
        private CompositeTextLayoutPart _currentCompositeText;

        /// <summary>
        /// Read-only access to the active page definition. Unlike GetCurrentPageDefinition, it
        /// returns the instance itself, not a copy.
        /// </summary>
        public PageDefinition PageDefintion
        {
            get
            {
                return m_pageDefinition;
            }
        }

        /// <summary>
        /// Convenience overload that uses default XmlWriterSettings and keeps line wrapping
        /// enabled.
        /// </summary>
        public FixedDocumentBuilder(
            Stream outputStm, 
            PageDefinition pageDefinition, 
            bool suppressPageBreaks, 
            FlowDocumentProcessingOptions processingOptions,
            ListNumberingAlgorithm listHandler,
            OutputType outputType,
            SettingsScope ss
        ) : this(
                outputStm, 
                pageDefinition, 
                suppressPageBreaks, 
                processingOptions, 
                new XmlWriterSettings(), 
                false, 
                listHandler,
                outputType,
                ss
            )
        {
            this.SetResources(m_resources);
        }

        /// <summary>
        /// Creates the writer over outputStm, or over a private MemoryStream when outputStm is
        /// null. With suppressPageBreaks, a 600-by-800 definition becomes 600 by float.MaxValue,
        /// keeping its margins and default tab stop width, so the page never fills.
        /// </summary>
        public FixedDocumentBuilder(
            Stream outputStm, 
            PageDefinition pageDefinition, 
            bool suppressPageBreaks, 
            FlowDocumentProcessingOptions processingOptions, 
            XmlWriterSettings settings, 
            bool suppressLineBreaks,
            ListNumberingAlgorithm listHandler,
            OutputType outputType,
            SettingsScope ss
        )
        {
            m_currentStream = outputStm != null ? outputStm : new MemoryStream();
            m_outputType = outputType;
            m_currentPen = XmlWriter.Create(m_currentStream, settings);
            m_listHandler = listHandler;

            m_suppressPageBreaks = suppressPageBreaks;
            // In the unsuppressed branch the caller's instance is used as is; the
            // height-suppressed branch builds a new definition so the caller's object is not
            // modified.
            m_pageDefinition = m_suppressPageBreaks ?
                new PageDefinition(pageDefinition.Width, float.MaxValue, pageDefinition.MarginLeft, pageDefinition.MarginRight, pageDefinition.MarginTop, pageDefinition.MarginBottom, pageDefinition.DefaultTabStopWidth) : pageDefinition;
            
            m_processingOptions = processingOptions;
            m_suppressLineBreaks = suppressLineBreaks;

            // Header and footer handlers start empty for each builder and are consulted by page
            // number when pages are sized and rendered.
            m_settingsScope = ss.ShallowClone();

            this.HeaderHandler = new HeaderFooterAlgorithm();
            this.FooterHandler = new HeaderFooterAlgorithm();
        }

        /// <summary>
        /// Creates a builder for nested content that never paginates. It shares resources, the
        /// current page number, list handler and options with this builder. The object initializer
        /// replaces the writer the constructor made over its private MemoryStream with this
        /// builder's writer, so nested output lands in the same XML stream.
        /// </summary>
        public FixedDocumentBuilder GetDerivedBuilder(bool suppressLineBreaks)
        {
            return new FixedDocumentBuilder(
                    null, // output stream
                    m_pageDefinition,
                    true, // suppressPageBreaks
                    m_processingOptions,
                    this.m_currentPen.Settings, // XmlWriterSettings
                    suppressLineBreaks, // suppressLineBreaks
                    this.m_listHandler,
                    this.m_outputType,
                    this.m_settingsScope
                )
            {
                Resources = this.m_resources,
                CurrentPageNumber = this.m_currentPageNumber,
                m_currentPen = this.m_currentPen
            };
        }

        /// <summary>
        /// Same as the other overload, but lays out against newPageDefinition. Its width drives
        /// paragraph container widths and the available line width in the derived builder.
        /// </summary>
        public FixedDocumentBuilder GetDerivedBuilder(PageDefinition newPageDefinition, bool suppressLineBreaks)
        {
            return new FixedDocumentBuilder(
                    null, // output stream
                    newPageDefinition,
                    true, // suppressPageBreaks
                    m_processingOptions,
                    this.m_currentPen.Settings, // XmlWriterSettings
                    suppressLineBreaks, // suppressLineBreaks
                    this.m_listHandler,    
                    this.m_outputType,
                    this.m_settingsScope
                )
            {
                Resources = this.m_resources,
                CurrentPageNumber = this.m_currentPageNumber,
                m_currentPen = this.m_currentPen
            };
        }

        /// <summary>
        /// Completes and renders the page still open, records its rendered height as ContentHeight,
        /// and drops the page builder. A second call, such as Dispose after Finish, therefore only
        /// flushes the writer.
        /// </summary>
        public void Finish()
        {
            // Finalize the page we are in

            if (_pageBuilder != null)
            {
                _pageBuilder.CompletePage();
                RenderCurrentPage();
                m_contentHeight = _pageBuilder.RenderedContentHeight;
                _pageBuilder = null;
            }

            this.m_currentPen.Flush();
        }

        public void Dispose()
        {
            this.Finish();            
        }

        #region Properties and accessors

        // resources
        public Resources Resources
        {
            get { return m_resources; }
            set { m_resources = value; }
        }

        public int CurrentPageNumber
        {
            get { return m_currentPageNumber; }
            set { m_currentPageNumber = value; }
        }

        #region PACKAGING AND MANIFEST WRITING

        public DocumentBuilder DocumentBuilder
        {
            get { return this.m_documentBuilderImpl; }
        }
        
        public RallaRen.DocumentConversion.InMemoryOutput.Document Document
        { 
            get { return this.m_document; }
        }

        #endregion

        public FlowDocumentProcessingOptions ProcessingOptions
        {
            get { return this.m_processingOptions; }
        }

        public ListNumberingAlgorithm ListHandler
        {
            get { return this.m_listHandler; }
        }

        public HeaderFooterAlgorithm HeaderHandler { get; private set; }
        public HeaderFooterAlgorithm FooterHandler { get; private set; }

        public float ContentHeight
        {
            get { return this.m_contentHeight; }
        }

        /// <summary>
        /// Usable height between top and bottom margins. When page breaks are suppressed this is
        /// close to float.MaxValue.
        /// </summary>
        public float PageHeight
        {
            get 
            { 
                return m_pageDefinition.Height - ( m_pageDefinition.MarginTop + m_pageDefinition.MarginBottom ); 
            }
        }

        /// <summary>
        /// Usable width between left and right margins. Example: width 612, margins 72 and 72 give
        /// 468.
        /// </summary>
        public float PageWidth
        {
            get
            {
                return m_pageDefinition.Width - ( m_pageDefinition.MarginLeft + m_pageDefinition.MarginRight ); 
            }
        }


        public float CurrentX
        {
            get { return m_crtX; }
        }

        /// <summary>
        /// After HandleIndent applies a non-zero first-line indent, the first word of a paragraph
        /// is not treated as first on the line.
        /// </summary>
        public bool IsFirstOnLine
        {
            get
            {
                return (m_crtX == 0);
            }
        }

        public bool UseTabStops
        {
            get { return this.m_useTabStops; }
        }

        public SettingsScope SettingsScope 
        { 
            get { return this.m_settingsScope; }
        }

        #endregion

        /// <summary>
        /// Chooses the font an empty paragraph's line height should come from, in order: the first
        /// Run's first Text, that Run, or the paragraph itself. It only updates the current font;
        /// it lays out nothing.
        /// </summary>
        public void HandleEmptyParagraphHeight(Paragraph para)
        {
            XmlObject runForHeightCalculation = para.Children.FirstOrDefault(x => (x) is Run);

            if (runForHeightCalculation == null)
            {
                this.SetFont(para);
                return;
            }

            XmlObject textForHeightCalculation = runForHeightCalculation.Children.FirstOrDefault(x => (x) is Text);
            this.SetFont( textForHeightCalculation != null ? textForHeightCalculation : runForHeightCalculation );
        }

        /// <summary>
        /// Advances the horizontal cursor, for example by the width AddTab computes before
        /// dispatching a tab part.
        /// </summary>
        public void ConsumeWidth(double width)
        {
            m_crtX += (float)width;
        }

        /// <summary>
        /// Redirects all later writes to writer. The stream field is left unchanged, so a later
        /// Document-mode section end still reads from m_currentStream.
        /// </summary>
        public void SetCurrentWriter(XmlWriter writer)
        {
            m_currentPen = writer;
        }

        public void DisableTabStops()
        {
            m_useTabStops = false;
        }

        #region DOCUMENT CONTROL AND RESOURCES

        /// <summary>
        /// Writes the XML declaration as standalone and opens the root document element in the
        /// fixed-document namespace. EndDocument closes it.
        /// </summary>
        public void BeginDocument()
        {
            m_currentPen.WriteStartDocument(true);
            m_currentPen.WriteStartElement("document", GlobalConstants.FixedDocumentNamespace);
        }

        /// <summary>
        /// Serialises the resources inside the root element, then WriteEndDocument closes any
        /// elements still open. BeginElement on Resources also creates a page first if none exists.
        /// </summary>
        public void EndDocument()
        {
            BeginElement(m_resources);
            foreach (XmlObject o in m_resources.Children)
            {
                WriteResource(o);
            }
            EndElement(m_resources);

            m_currentPen.WriteEndDocument();
            m_currentPen.Flush();
        }

        /// <summary>
        /// Permanently replaces the current writer with one over stm using fragment conformance, so
        /// this call and everything after it write to stm.
        /// </summary>
        public void WriteResources(Stream stm)
        {
            m_currentPen = XmlWriter.Create(stm, m_writerSettings);

            BeginElement(m_resources);
            foreach (XmlObject o in m_resources.Children)
            {
                WriteResource(o);
            }
            EndElement(m_resources);

            m_currentPen.Flush();
        }

        public void SetResources(Resources resources)
        {
            m_resources = resources;
        }

        /// <summary>
        /// Matches resource types exactly, so subclasses produce nothing, and only font and
        /// hyperlink resources are written. Numbers such as scaleX use the current culture's
        /// formatting.
        /// </summary>
        public void WriteResource(XmlObject obj)
        {
            if (obj.GetType() == typeof(FontResource))
            {
                FontResource fontResource = (FontResource)obj;
                m_currentPen.WriteStartElement("font-resource");
                m_currentPen.WriteAttributeString("key", fontResource.Key);
                m_currentPen.WriteAttributeString("font-family", fontResource.FontFamily);
                m_currentPen.WriteAttributeString("font-weight", fontResource.IsBold ? "bold" : "normal");
                m_currentPen.WriteAttributeString("font-style", fontResource.IsItalic ? "italic" : "normal");
                m_currentPen.WriteAttributeString("scaleX", fontResource.ScaleX.ToString());
                m_currentPen.WriteAttributeString("original-name", fontResource.OriginalFontName);
                m_currentPen.WriteEndElement();
            }
            if (obj.GetType() == typeof(HyperlinkResource))
            {
                HyperlinkResource linkResource = (HyperlinkResource)obj;
                String val = linkResource.Properties.GetProperty("val");
                String target = linkResource.Properties.GetProperty("target");
                String key = linkResource.Properties.GetProperty("key");
                m_currentPen.WriteStartElement("hyperlink-resource");
                m_currentPen.WriteAttributeString("key", key);
                m_currentPen.WriteAttributeString("val", val);
                m_currentPen.WriteAttributeString("target", target);
                m_currentPen.WriteEndElement();
            }
        }

        #endregion

        #region LAYOUT CONTROL

        /// <summary>
        /// A line break needs an enclosing paragraph; otherwise an error is reported and nothing is
        /// laid out. A page break, unless suppressed, renders the current page, closes the break's
        /// ancestors innermost first, and reopens them outermost first on a new page.
        /// </summary>
        public void AddBreak(Break obj)
        {
            switch (obj.Type)
            {
                case BreakType.Line:
                    {
                        Paragraph para = obj.GetAncestor<Paragraph>();
                        if ( para != null )
                        {
                            this.LineBreak(para, true);
                        }
                        else
                        {
                            ErrorHandler.ReportError(new Exception("Cannot perform explicit line break outside a paragraph."));
                        }
                        break;
                    }
                case BreakType.Page:
                    {                        
                        if (m_suppressPageBreaks)
                            break;

                        // The page is forced complete even when it has room left, so the content
                        // after the break starts on a fresh page.
                        _pageBuilder.CompletePage();
                        RenderCurrentPage();

                        // Duplicate link to page in new page
                        List<XmlObject> tree = DuplicateTree(obj.Parent);

                        // Write out paragraph ends for current page
                        foreach (XmlObject o in tree)
                        {
                            // Ending each ancestor pops its layout container, and ending the
                            // Section closes the page element (and in Document mode hands the page
                            // to the document builder).
                            EndElement(o);
                        }

                        // Reverse items for ordering.
                        tree.Reverse();

                        // Beginning the Section first calls NewPage and opens a new page element;
                        // the reopened table parts then push fresh containers onto the new page.
                        this.NextPage(tree);
                        break;
                    }
                default:
                    {
                        // simply ignore other types of breaks
                        ErrorHandler.ReportError(new NotSupportedException("Ignored unsupported break type " + obj.Type.ToString()));
                        break;
                    }

            }
        }

        /// <summary>
        /// Nests the new container under the current one and makes it current. Each push must be
        /// balanced by a PopContainer from EndElement, because rendering walks these parent links.
        /// </summary>
        private void PushContainer(LayoutPartContainer container)
        {
            if (_currentContainer != null)
            {
                _currentContainer.AddChildContainer(container);
            }

            _currentContainer = container;
        }

        /// <summary>
        /// Returns to the parent of the current container; a root container leaves the current
        /// container null.
        /// </summary>
        private void PopContainer()
        {
            _currentContainer = _currentContainer.ParentContainer;
        }

        /// <summary>
        /// Opens an element in layout terms. A page is created on demand, list numbering is
        /// updated, and then the exact type decides the action. Resources and Section write XML
        /// start elements, table parts and paragraphs push layout containers, and other types do
        /// nothing further here.
        /// </summary>
        public void BeginElement(XmlObject obj)
        {
            Logger.Debug($"[{_identity}] BeginElement called for: {obj.GetType().Name}.");

            // We create page on request
            if(obj.GetType() != typeof(Section) && _pageBuilder == null)
            {
                NewPage();
            }

            // Runs for every element, so any top-level element that is not a list paragraph clears
            // the list levels before the type checks.
            UpdateNextListNumber(obj);

            // supporting resources
            if (obj.GetType() == typeof(Resources))
            {
                m_currentPen.WriteStartElement("resources", GlobalConstants.FixedDocumentNamespace);
                return;
            }

            // For Sections read page settings
            // We should start a new page for each Section and
            if (obj.GetType() == typeof(Section))
            {
                // Each Section starts a new page, which increments the page number and replaces
                // any page builder created so far.
                NewPage();
                m_currentPen.WriteStartElement("page", GlobalConstants.FixedDocumentNamespace);
                // The Section is stored by reference, so WritePageProperties later sees the
                // properties the Section has at render time.
                _currentPage = obj; // There is no page object so register the  Section here
                return;
            }

            if (obj.GetType() == typeof(Table))
            {
                Logger.Debug("Calling PushContainer for table");
                PushContainer(new TableContainer((Table)obj));
                return;
            }

            if (obj.GetType() == typeof(TableBody))
            {
                Logger.Debug("Calling PushContainer for " + obj.GetType().Name);
                PushContainer(new SimpleContainer("table-body"));
                return;
            }

            if (obj.GetType() == typeof(TableHeader))
            {
                Logger.Debug("Calling PushContainer for " + obj.GetType().Name);
                PushContainer(new SimpleContainer("table-header"));
                return;
            }

            if (obj.GetType() == typeof(TableFooter))
            {
                Logger.Debug("Calling PushContainer for " + obj.GetType().Name);
                PushContainer(new SimpleContainer("table-footer"));
                return;
            }

            if (obj.GetType() == typeof(TableCell))
            {
                // An empty-content part is dispatched for each cell, so a cell with no content
                // still takes part in the layout of its row.
                TableCellContainer cellContainer = new TableCellContainer((TableCell)obj);
                PushContainer(cellContainer);
                Logger.Debug("Calling PushContainer for " + obj.GetType().Name);
                DispatchElement(new EmptyContentLayoutPart(obj, cellContainer));
                return;
            }

            if( obj.GetType() == typeof(Paragraph) )
            {
                Logger.Debug("Calling PushContainer for paragraph");
                // The paragraph container width is the page width minus the left and right
                // margins, taken from the active page definition.
                PushContainer(new ParagraphContainer((Paragraph)obj, m_pageDefinition.Width - m_pageDefinition.MarginLeft - m_pageDefinition.MarginRight, ProcessingOptions.MinimizeBoundingBox, ProcessingOptions.UseExcelCellsBehaviour));
            }
        }

        /// <summary>
        /// Closes an element. Runs and rows are ignored, paragraphs flush held-back text and end
        /// their line, table parts pop containers, and a Section ends and, depending on output
        /// type, hands off the page. Other elements just close their XML element.
        /// </summary>
        public void EndElement(XmlObject obj, bool isLastOnPage = false)
        {
            Logger.Debug($"[{_identity}] EndElement called for: {obj.GetType().Name}.");

            // We only need the parts that uses the _currentContainer
            if (obj.GetType() == typeof (Run) || obj is TableRow)
            {
                return;
            }

            if (obj.GetType() == typeof(Paragraph))
            {
                // Word parts still held back for the next text are dispatched now, since no
                // further text in this paragraph can join them.
                if (_currentCompositeText != null)
                {
                    DispatchElement(_currentCompositeText);
                    _currentCompositeText = null;
                }

                // Proprietary bahaviour - we want to ignore the last layout part IF
                // it has paragraph metrics set - indicating that a page has been set 
                if (isLastOnPage)
                {
                    _ignoreCurrentSectionIfEmpty = true;
                }
                else
                {
                    this.LineBreak((Paragraph)obj);
                }
                Logger.Debug("Calling PopContainer for paragraph");
                PopContainer();
                return;
            }

            // For tables
            if (obj.GetType() == typeof(Table))
            {
                Logger.Debug("Calling PopContainer for table");
                PopContainer();
                return;
            }

            if(obj is TableHeader || obj is TableBody || obj is TableFooter || obj is TableCell)
            {
                Logger.Debug("Calling PopContainer for " + obj.GetType().Name);
                PopContainer(); 
                return;
            }

            // Top-level elements reset the vertical cursor when they end.
            if (obj.IsTopLevel)
            {
                ResetCrtY();
            }

            if (obj.GetType() == typeof(Section))
            {
                // Empty current section if requested - we've got at least one layout part 
                // after the last break
                if(_pageBuilder.IsEmpty && _ignoreCurrentSectionIfEmpty)
                {
                    Logger.Debug("Ignoring current page since a section was started right after page break.");
                    m_currentStream = new MemoryStream();
                    m_currentPen = XmlWriter.Create(m_currentStream, m_writerSettings);
                    // We started the page but now since it's empty we ignore it so revert page number count
                    m_currentPageNumber--;
                }
                else
                {
                    // We decide to complete and write the page only 
                    // when the section ends- preferring to collect missing footnotes from
                    // processed parts of  other sections
                    
                    // Complete the page if not completed
                    if(!_pageBuilder.IsPageCompleted)
                    {
                        _pageBuilder.CompletePage();
                        RenderCurrentPage();
                        _pageBuilder = null;
                    }
                    // Actually Section ends when section ends - 
                    // all the layout parts that need to be in this section are ready for serialization!
                    m_currentPen.WriteEndElement();

                    if (m_outputType == OutputType.Document)
                    {
                        // Add page document to document
                        m_currentPen.Flush();
                        // The writer is flushed and the stream rewound so AddPage reads the page
                        // XML from its start. A fresh stream and writer then take the next
                        // section.
                        m_currentStream.Seek(0, SeekOrigin.Begin);
                        m_documentBuilderImpl.AddPage(m_document, m_currentStream, m_settingsScope);
                        // End Document generation

                        // create a new stream
                        m_currentStream = new MemoryStream();
                        m_currentPen = XmlWriter.Create(m_currentStream, m_writerSettings);
                    }
                }
                _ignoreCurrentSectionIfEmpty = false;
            }
            else
            {
                m_currentPen.WriteEndElement();
            }
        }

        #endregion

        #region DRAWINGS

        /// <summary>
        /// Floating drawings carry their extended height as ascent and are dispatched without a
        /// recorded position, unlike inline drawings.
        /// </summary>
        public void AddFloatingDrawing(DrawingObject drawingObj)
        {
            UpdateDrawingHref(drawingObj);
            DrawingLayoutPart floatingPart = new DrawingLayoutPart(new InlineMetrics(drawingObj.ExtendedHeight, 0),
                new SizeF(drawingObj.Width, drawingObj.Height), drawingObj, _currentContainer);
            floatingPart.GeneratingObject = drawingObj;
            DispatchElement(floatingPart);
        }

        /// <summary>
        /// Inline drawings are skipped when no container is open. Example: ExtendedHeight 1200 on a
        /// page whose content height is 900 gives an ascent of 900, while the drawn size keeps the
        /// object's own width and height.
        /// </summary>
        public void AddDrawing(DrawingObject obj)
        {
            if (this._currentContainer == null)
                return; // Don't write images when there is no text container

            this.UpdateDrawingHref(obj);
            float height = (obj.ExtendedHeight > CurrentPageContentSize.Height) ? CurrentPageContentSize.Height : obj.ExtendedHeight;
            DrawingLayoutPart part = new DrawingLayoutPart(new InlineMetrics(height, 0f), new SizeF(obj.Width, obj.Height), obj, _currentContainer);
            RecordLastLineLayoutPart(part, obj);
            DispatchElement(part);
        }
        #endregion

        #region TEXT

        /// <summary>
        /// Splits text into word parts, advances the cursor by each part's width, and dispatches
        /// them. Word parts may be held back in _currentCompositeText so text split across runs is
        /// kept together. Empty text returns without changing any state.
        /// </summary>
        public void AddText(Text obj)
        {
            Logger.Debug($"[{_identity}] AddText called for: {obj.GetTextContent()}.");

            string txt = obj.GetTextContent();
            if (string.IsNullOrEmpty(txt))
                return;

            // Horizontal spacing of the enclosing paragraph reduces the available width. Example:
            // PageWidth 468, cursor 100, spacing 20 leave 348.
            Paragraph paragraph = obj.GetAncestor<Paragraph>();
            float marginToSubtract = 0;
            if (paragraph != null)
                marginToSubtract = (float)paragraph.GetHorizontalSpacing(false);

            this.SetFont(obj);

            SizeF spaceSize = LayoutInfo.MeasureText(" ", _currentLayoutFont, m_processingOptions.OverrideMetrics);

            // Wrapping starts as the inverse of m_suppressLineBreaks. A paragraph's "wrap"
            // property then decides it: only "false" disables wrapping. When line breaks are
            // suppressed, the width passed to the algorithm is float.MaxValue anyway.
            bool lineWrapping = !m_suppressLineBreaks;
            if (paragraph != null)
                lineWrapping = paragraph.Properties.GetProperty("wrap").Equals("false") ? false : true;

            LayoutFont layoutFont = _currentLayoutFont;
            // Superscript or subscript text is measured with a narrower font: scale and letter
            // spacing are multiplied by 0.6, so ScaleX 1.0 becomes 0.6. The parts still get the
            // unscaled font at the item.Font assignment below.
            if (obj.VerticalAlignment != Text.VerticalAlignmentValue.Baseline)
                layoutFont = new LayoutFont(this._currentLayoutFont.Font, this._currentLayoutFont.ScaleX * 0.6f, this._currentLayoutFont.LetterSpacing * 0.6f);

            List<InlineLayoutPart> newParts = new List<InlineLayoutPart>();
            var metrics = GetParagraphInlineMetrics(paragraph, _currentLayoutFont.Font, m_processingOptions.OverrideMetrics);

            // Break into words
            var algorithm = new LineBreakingAlgorithm(
                txt,
                m_suppressLineBreaks ? float.MaxValue : ComputeAvailableWidth(marginToSubtract),
                IsFirstOnLine,
                obj.PreventBreakBefore,
                m_processingOptions.CollapseAdjacentSpaces,
                lineWrapping,
                layoutFont,
                spaceSize,
                m_processingOptions.OverrideMetrics,
                obj.WordTailWidth,
                metrics);
            
            // PASS 1. Break into words
            TextLayoutPart item;
            // Pass 1 tags each word part with its source, container and font. The cursor is moved
            // by each kept part's width so the next call sees the updated IsFirstOnLine and
            // available width. A whitespace-only part that is first in its container is dropped
            // when adjacent spaces collapse, and it does not move the cursor.
            while ((item = algorithm.GetNextWordPart(false)) != null)
            {
                item.GeneratingObject = obj;
                item.Container = _currentContainer;
                item.Font = _currentLayoutFont;
                item.SpaceSize = spaceSize;
                item.TextMetricsPolicy = m_processingOptions.OverrideMetrics;

                // IF item IS first in container i.e. first AND CollapseAdjacentSpaces is true THEN ignore item
                var possiblyCollapsedSpaces = this.m_processingOptions.CollapseAdjacentSpaces && item.IsFirstContainerElement
                    && item.Text != null
                    && item.Text.Trim() == "";
                if(!possiblyCollapsedSpaces)
                {
                    // Preserve parts
                    newParts.Add(item);
                    // and move the layout to almost same point it should be after adding the part
                    m_crtX += item.Size.Width;
                }
            }

            // PASS 2.1 Do the word tail rule - setup new CompositeTextLayoutPart
            if (obj.PreventBreakBefore)
            {
                // When the text may not break before itself, its leading non-whitespace parts are
                // glued onto the held-back tail of the previous text. Gluing stops at the first
                // whitespace part.
                while (newParts.Count > 0 && !((TextLayoutPart)newParts.First()).IsWhitespace)
                {
                    if (_currentCompositeText == null)
                    {
                        _currentCompositeText = new CompositeTextLayoutPart((TextLayoutPart)newParts.First());
                    }
                    else
                    {
                        _currentCompositeText.Add((TextLayoutPart)newParts.First());
                    }
                    newParts.RemoveAt(0);
                }
            }
            // PASS 2.2 Add tail to layout part
            if (newParts.Count > 0 && _currentCompositeText != null)
            {
                newParts.Insert(0, _currentCompositeText);
                _currentCompositeText = null;
            }
            // PASS 2.3 - keep the last word back so it stays together with the following text
            if (obj.WordTailWidth > 0 && newParts.Count > 0)
            {
                if (_currentCompositeText == null)
                {
                    _currentCompositeText = new CompositeTextLayoutPart((TextLayoutPart)newParts.Last());
                }
                else
                {
                    _currentCompositeText.Add((TextLayoutPart)newParts.Last());
                }
                newParts.RemoveAt(newParts.Count - 1);
            }

            // PASS 3. Do the real text layout
            foreach (InlineLayoutPart newPart in newParts)
            {
                DispatchElement(newPart);
            }
        }

        /// <summary>
        /// Lays out the whole text as a single part with an empty size and the current font's
        /// ascent and descent, without line breaking and without moving the cursor. Null text, and
        /// whitespace-only text at the start of a line, produce nothing.
        /// </summary>
        public void AddTextOptimized(Text obj)
        {
            if (obj.GetTextContent() == null)
            {
                return;
            }

            if (obj.GetTextContent().Trim() == string.Empty && this.IsFirstOnLine)
            {
                return;
            }

            this.SetFont(obj);

            Paragraph paragraph = obj.GetAncestor<Paragraph>();

            TextLayoutPart part = new TextLayoutPart(obj.GetTextContent(), new SizeF(),
                new InlineMetrics(LayoutInfo.GetFontAscent(_currentLayoutFont.Font, m_processingOptions.OverrideMetrics),
                    LayoutInfo.GetFontDescent(_currentLayoutFont.Font, m_processingOptions.OverrideMetrics)), _currentContainer, true);
            DispatchElement(part);
        }

        #endregion

        /// <summary>
        /// Ascent/descent for a line under the paragraph's spacing rule. "exact" 20 gives 10/10.
        /// "atLeast" 20 with ascent 12 and descent 4 adds half the spare 4 to each, giving 14/6.
        /// "atLeast" 14 gives max(7,12)/max(7,4), that is 12/7. Otherwise a non-zero line height
        /// scales the font metrics, and zero uses LineHeightFactor. A null paragraph gives 0/0.
        /// </summary>
        private static InlineMetrics GetParagraphInlineMetrics(Paragraph para, Font font, TextMetrics overrideMetrics)
        {
            if (para == null)
                return new InlineMetrics(0f, 0f);

            string lineSpacingRule = para.Properties.GetProperty("line-spacing-rule");
            float height = (float)para.GetLineHeight();
            if (lineSpacingRule == "exact")
            {
                return new InlineMetrics(0.5f * height, 0.5f * height);
            }
            else if (lineSpacingRule == "atLeast")
            {
                float ascent = LayoutInfo.GetFontAscent(font, overrideMetrics);
                float descent = LayoutInfo.GetFontDescent(font, overrideMetrics);
                float delta = height - ascent - descent;

                if (delta > 0)
                {
                    return new InlineMetrics(ascent + delta / 2f, descent + delta / 2f);
                }
                else
                {
                    return new InlineMetrics(Math.Max(0.5f * height, ascent), Math.Max(0.5f * height, descent));
                }
            }
            else if (height != 0)
            {
                return new InlineMetrics(height * LayoutInfo.GetFontAscent(font, overrideMetrics), height * LayoutInfo.GetFontDescent(font, overrideMetrics));
            }
            else
            {
                return new InlineMetrics(LayoutInfo.LineHeightFactor * LayoutInfo.GetFontAscent(font, overrideMetrics), LayoutInfo.LineHeightFactor * LayoutInfo.GetFontDescent(font, overrideMetrics));
            }
        }

        /// <summary>
        /// Advances both the cursor and the content height by the given height plus the cell border
        /// allowance. WriteHeader also uses it to reserve space.
        /// </summary>
        public void ConsumeHeight(float cellContentHeight)
        {
            this.m_crtY += cellContentHeight + LayoutInfo.CellBorderExtraHeight;
            this.m_contentHeight += cellContentHeight + LayoutInfo.CellBorderExtraHeight;
        }

        /// <summary>
        /// Lays out a pre-serialised table row as one part as wide as the table. Its height is the
        /// larger of measured content and declared row height. The row stream is read from its
        /// start, and disposing the reader closes it. Header rows also record their XML, height and
        /// row on the table.
        /// </summary>
        public void AddTableRow(XmlObject obj, float rowContentHeight, Stream rowContent, bool hasSpannedCells)
        {
            TableRow row = (TableRow)obj;
            
            float rowHeight = Math.Max(rowContentHeight, row.Height);
            InlineMetrics inlineMetrics = new InlineMetrics(rowHeight, 0);

            Table table = row.GetParentTable();
            rowContent.Seek(0, SeekOrigin.Begin);
            string serializedRow = null;
            using (StreamReader reader = new StreamReader(rowContent))
            {
                serializedRow = reader.ReadToEnd();
            }

            // a bit kind of hackish way of identifying headers - but it should work for now
            if (row.IsHeader) 
            {
                table.Header = serializedRow;
                table.HeaderHeight = rowHeight;
                table.HeaderRow = row;
            }

            TableRowLayoutPart layoutPart = new TableRowLayoutPart(row, serializedRow, 
                hasSpannedCells, inlineMetrics, new SizeF(table.ComputeTotalWidth(), rowHeight), _currentContainer);

            this.DispatchElement(layoutPart);
        }

        /// <summary>
        /// A tab part has zero width of its own. The width computed by AdjustLastTab from the
        /// line's parts, the cursor and the available width is added to the cursor before the part
        /// is dispatched.
        /// </summary>
        public void AddTab(Tab obj)
        {
            Paragraph paragraph = obj.GetAncestor<Paragraph>();
            float marginToSubtract = 0;
            if (paragraph != null)
                marginToSubtract = (float)paragraph.GetHorizontalSpacing(false);

            this.SetFont(obj);

            SizeF spaceSize = LayoutInfo.MeasureText(" ", this._currentLayoutFont, this.m_processingOptions.OverrideMetrics);
            float availableWidth = this.ComputeAvailableWidth(marginToSubtract);
            this.ConsumeWidth(TabAlgorithm.AdjustLastTab(this.m_crtLineParts, this.m_crtX, availableWidth));

            InlineMetrics inlineMetrics = new InlineMetrics(LayoutInfo.GetFontAscent(_currentLayoutFont.Font, m_processingOptions.OverrideMetrics), LayoutInfo.GetFontDescent(_currentLayoutFont.Font, m_processingOptions.OverrideMetrics));
            TabLayoutPart layoutPart = new TabLayoutPart(new SizeF(0, spaceSize.Height), inlineMetrics, "", 0f, null, 0f, _currentContainer, _currentLayoutFont, spaceSize, m_processingOptions.OverrideMetrics, obj, m_settingsScope.FontResolver);
            DispatchElement(layoutPart);
        }

        /// <summary>
        /// Sets the cursor to the first-line indent. A missing or unparsable value leaves TryParse
        /// at 0, which also resets the cursor. Parsing uses the current culture.
        /// </summary>
        public void HandleIndent(Paragraph obj)
        {
            double val;
            double.TryParse(obj.Properties.GetProperty("first-line-indent"), out val);
            this.m_crtX = (float)val;
        }

        #region Page Handling 

        /// <summary>
        /// Returns a copy, so callers cannot change the active definition through it.
        /// </summary>
        public PageDefinition GetCurrentPageDefinition()
        {
            return new PageDefinition(this.m_pageDefinition);
        }

        #endregion

        /// <summary>
        /// A bookmark can arrive before any element, so a page is created on demand before its
        /// marker part is dispatched.
        /// </summary>
        public void AddBookmark(Bookmark bookmark)
        {
            if (_pageBuilder == null)
            {
                NewPage();
            }


            var asyncMarker = new BookmarkLayoutPart(bookmark, _currentContainer);
            DispatchElement(asyncMarker);
        }

        /// <summary>
        /// Adds attributes to the page element that is open. This must run before any child content
        /// is written, which holds because content is only written by RenderCurrentPage after this
        /// call. Nothing is written when no Section is registered.
        /// </summary>
        private void WritePageProperties()
        {
            if (_currentPage == null)
            {
                return;
            }

            m_currentPen.WriteAttributeString("page-width", this.m_pageDefinition.Width.ToString());

            // No height is written for pages without page breaks. Example: height 800, effective
            // margins 72 and 72, rendered 700 gives max(800, 844), so 844 is written, or 0 with
            // MinimizeBoundingBox.
            if (m_pageDefinition.Height != Single.MaxValue)
            {
                float height = GetRealTopMargin() + _pageBuilder.RenderedContentHeight + GetRealBottomMargin();
                m_currentPen.WriteAttributeString("page-height", m_processingOptions.MinimizeBoundingBox ? "0" : Math.Max(m_pageDefinition.Height, height).ToString());
            }


            float topMargin = m_pageDefinition.MarginTop;
            HeaderFooterData header = this.HeaderHandler.GetForPage(this.CurrentPageNumber);
            // A header whose margin plus content height exceeds the top margin pushes the top
            // margin down. Example: top 72, header 36 + 50 gives margin-top 86. Margins are
            // truncated to whole numbers.
            bool expandToExtractedHeaderHeight = (header != null) && (header.Margin + header.ProcessedContentHeight > topMargin);

            // Equal margins collapse to one page-margin attribute unless the header forces a
            // different top margin.
            if ((m_pageDefinition.HasSameMargin()) && !expandToExtractedHeaderHeight)
            {
                m_currentPen.WriteAttributeString("page-margin", ((int)m_pageDefinition.MarginLeft).ToString());
            }
            else
            {
                m_currentPen.WriteAttributeString("margin-left", ((int)m_pageDefinition.MarginLeft).ToString());
                m_currentPen.WriteAttributeString("margin-right", ((int)m_pageDefinition.MarginRight).ToString());

                if (expandToExtractedHeaderHeight)
                {
                    topMargin = header.Margin + header.ProcessedContentHeight;
                }
                m_currentPen.WriteAttributeString("margin-top", ((int)topMargin).ToString());

                m_currentPen.WriteAttributeString("margin-bottom", ((int)m_pageDefinition.MarginBottom).ToString());
            }

            if (m_processingOptions.UseMinWidth)
            {
                m_currentPen.WriteAttributeString("use-min-width", "true");
            }

            if (m_processingOptions.UseMinHeight)
            {
                m_currentPen.WriteAttributeString("use-min-height", "true");
            }

            m_currentPen.WriteAttributeString("z-index", "true");
            m_currentPen.WriteAttributeString("text-retrieval-strategy", "fast");

            // The page should contain the most recently update properties, e.g. background properties 
            // set on the Section, by the time the page is being serialized.
            // We store a reference and not the actual node since we need the fully populated version.
            _currentPage.Properties.WriteProperty("background", m_currentPen);
            _currentPage.Properties.WriteProperty("background-image", m_currentPen);
            _currentPage.Properties.WriteProperty("file-type", m_currentPen);
        }

        #region List functionality

        /// <summary>
        /// Keeps a stack of list levels in the list handler and numbers bullets for top-level list
        /// paragraphs. Other top-level elements clear the stack, and non-top-level elements are
        /// ignored. Deeper levels push, shallower levels pop until the top is no deeper, and a top
        /// that differs from the new list info is replaced.
        /// </summary>
        private void UpdateNextListNumber(XmlObject obj)
        {
            if (!obj.IsTopLevel)
                return;

            string listType = obj.GetProperty("list-type", false);

            if (obj.GetType() != typeof(Paragraph) || (listType != "numbered" && listType != "bulleted"))
            {
                m_listHandler.ClearAllLevels();
                return;
            }

            
            Paragraph p = (Paragraph)obj;
            // A list paragraph that has not started processing its content changes nothing, so its
            // numbering is assigned on a later call.
            if (p.HasStartedProcessingContent == false)
                return;

            int listLevel = ListInfo.ParseListLevel(obj.GetProperty("list-level", false));
            string listLevelText = obj.GetProperty("list-leveltext", false);

            AutoNumberFormat listFormat = ListInfo.ParseListFormat(
                obj.GetProperty("list-format", false), 
                listLevelText);

            int startNumber = ListInfo.ParseListStartNumber(
                obj.GetProperty("list-start-number", false));

            string lowerListFormat = obj.GetProperty("list-lowerlevelformat", false);

            ListInfo listInfo = new ListInfo(listLevel, listFormat, obj.GetProperty("list-format", false), startNumber, listLevelText, lowerListFormat, 0);
            ListInfo top;

            if (m_listHandler.IsEmpty)
            {
                m_listHandler.Push(listInfo);
            }
            else
            {
                top = m_listHandler.Top();
                if (top.Level > listLevel)
                {
                    // Example: stack levels 0 and 1, new level 0. Level 1 is popped and level 0
                    // stays. If popping empties the stack, the new info becomes the only entry.
                    while (top.Level > listLevel)
                    {
                        m_listHandler.Pop();
                        if (m_listHandler.IsEmpty)
                        {
                            m_listHandler.Push(listInfo);
                            break;
                        }
                        top = m_listHandler.Top();
                    }
                }
                else if (top.Level < listLevel)
                {
                    m_listHandler.Push(listInfo);
                }
            }

            if (!ListInfo.Compare(m_listHandler.Top(), listInfo))
            {
                m_listHandler.Pop();
                m_listHandler.Push(listInfo);
            }

            top = m_listHandler.Top();
            Bullet bullet = p.GetBullet();

            if (bullet != null)
            {
                // Numbered bullets advance the top counter before taking their number, so the
                // first item of a level gets the number after the counter's current value.
                // Bulleted items reset that counter.
                if (listType == "numbered")
                {
                    // bullet logic for numbered list
                    top.Increment();
                    bullet.SetNumber(top, m_listHandler.ListDictionary);
                }
                else
                {
                    // bullet logic for bulleted list
                    top.Reset();
                    bullet.ConvertBulletText();
                }
            }
        }
        #endregion

        /// <summary>
        /// Links a drawing to a hyperlink resource whose key begins with the drawing's href
        /// followed by '|'. Example: href "a" and key "a|b" set href to "a|b". Keys without a '|'
        /// never match.
        /// </summary>
        private void UpdateDrawingHref(DrawingObject drawingObj)
        {
            XmlObject hyperlink = m_resources.Children.Find(p =>
                IsOfType(p, typeof(HyperlinkResource)) && MatchHyperlinkReference(drawingObj, p));

            if (hyperlink != null)
            {
                drawingObj.Attributes["href"] = (hyperlink as HyperlinkResource).Properties.GetProperty("key");
            }
        }

        private bool MatchHyperlinkReference(DrawingObject obj, XmlObject p)
        {
            if (!obj.Attributes.ContainsKey("href") || !(p is HyperlinkResource))
                return false;

            string objHref = obj.Attributes["href"];
            string hyperlinkKey = (p as HyperlinkResource).Properties.GetProperty("key");

            return this.MatchFirstPartOfResourceKey(objHref, hyperlinkKey);
        }

        private bool MatchFirstPartOfResourceKey(string objHref, string resourceKey)
        {
            string[] buf = resourceKey.Split(new char[] { '|' });
            if (buf.Length > 1 && objHref == buf[0])
            {
                return true;
            }
            return false;
        }

        private bool IsOfType(XmlObject p, Type type)
        {
            return p.GetType() == type;
        }

        /// <summary>
        /// Rebuilds the layout font only when the computed key differs from the cached one. Equal
        /// keys reuse the current font object.
        /// </summary>
        private void SetFont(XmlObject obj)
        {
            LayoutFontData newFontData = LayoutFontData.CreateFrom(obj);
            if(String.Compare(m_crtFontKey, newFontData.Key) == 0)
            {
                // This is same font so nothing to do
                return;
            }


            _currentLayoutFont = LayoutFont.CreateFrom(newFontData, this.m_settingsScope.FontResolver);
            m_crtFontKey = newFontData.Key;
        }

        private static object m_syncRoot = new object();

        /// <summary>
        /// Stamps an inline part with the cursor position, its source, the current page number and,
        /// in bidirectional paragraphs, the paragraph's next text index.
        /// </summary>
        private void RecordLastLineLayoutPart(InlineLayoutPart layoutPart, XmlObject obj)
        {
            layoutPart.Position = new PointF(m_crtX, m_crtY);
            layoutPart.GeneratingObject = obj;
            Paragraph paragraph = obj.GetAncestor<Paragraph>();
            if (paragraph != null && paragraph.IsBIDI())
            {
                layoutPart.BidiIndex = paragraph.NextTextIndex();
            }
            layoutPart.CurrentPageNumber = m_currentPageNumber;
        }

        /// <summary>
        /// The page number is incremented before sizing, so header and footer heights are looked up
        /// for the new page. Cursors and content height are reset, and the pending definition, if
        /// any, is adopted before the page builder is created.
        /// </summary>
        private void NewPage()
        {
            m_currentPageNumber++;
            this.ResetCrtX();
            this.ResetCrtY();
            this.m_contentHeight = 0;

            // "pagination point"
            if (m_pendingPageDefinition != null)
            {
                m_pageDefinition = m_pendingPageDefinition;
            }

            // create a new page layout algorithm
            _pageBuilder = new FixedDocumentPageBuilder(m_pageDefinition, GetPageContentSize(), m_processingOptions, m_suppressLineBreaks);
        }

        /// <summary>
        /// Top margin widened to the header's margin plus content height when that is larger.
        /// </summary>
        private float GetRealTopMargin()
        {
            float topMargin = m_pageDefinition.MarginTop;
            HeaderFooterData header = this.HeaderHandler.GetForPage(this.CurrentPageNumber);
            if ((header != null) && (header.Margin + header.ProcessedContentHeight > m_pageDefinition.MarginTop))
            {
                topMargin = header.Margin + header.ProcessedContentHeight;
            }

            return topMargin;
        }

        /// <summary>
        /// Bottom margin widened to the footer's margin plus content height when that is larger.
        /// </summary>
        private float GetRealBottomMargin()
        {
            float bottomMargin = m_pageDefinition.MarginBottom;
            HeaderFooterData footer = this.FooterHandler.GetForPage(this.CurrentPageNumber);
            if ((footer != null) && (footer.Margin + footer.ProcessedContentHeight > m_pageDefinition.MarginBottom))
            {
                bottomMargin = footer.Margin + footer.ProcessedContentHeight;
            }

            return bottomMargin;
        }

        /// <summary>
        /// Example: height 800 with margins 72 and 72 gives 656. A header of 36 + 60 exceeds the
        /// top margin by 24, leaving 632. Headers and footers that fit inside their margins take
        /// nothing.
        /// </summary>
        private SizeF GetPageContentSize()
        {
            SizeF pageContentSize = new SizeF(m_pageDefinition.Width - m_pageDefinition.MarginLeft - m_pageDefinition.MarginRight,
                m_pageDefinition.Height - m_pageDefinition.MarginTop - m_pageDefinition.MarginBottom);

            HeaderFooterData header = this.HeaderHandler.GetForPage(this.CurrentPageNumber);
            if (header != null)
            {
                float extraMargin = header.Margin + header.ProcessedContentHeight - m_pageDefinition.MarginTop;
                if (extraMargin > 0)
                {
                    pageContentSize.Height -= extraMargin;
                }
            }

            HeaderFooterData footer = this.FooterHandler.GetForPage(this.CurrentPageNumber);
            if (footer != null)
            {
                float extraMargin = footer.Margin + footer.ProcessedContentHeight - m_pageDefinition.MarginBottom;
                if (extraMargin > 0)
                {
                    pageContentSize.Height -= extraMargin;
                }
            }
            
            return pageContentSize;
        }

        /// <summary>
        /// Before any page exists this falls back to the margins-only size of the active
        /// definition.
        /// </summary>
        public SizeF CurrentPageContentSize
        {
            get
            {
                return _pageBuilder != null ? _pageBuilder.PageContentSize : new SizeF(PageWidth, PageHeight);
            }
        }

        /// <summary>
        /// Writes the page's header as an absolutely positioned drawing at the left margin and the
        /// header margin. Its lowest z-index places it beneath body content. The content is written
        /// raw, so it must already be well-formed XML. The five end elements match the five start
        /// elements.
        /// </summary>
        private void WriteHeader()
        {
            HeaderFooterData header = this.HeaderHandler.GetForPage(this.CurrentPageNumber);
            if (header != null)
            {
                // start absolutely-positioned, sticky drawing
                m_currentPen.WriteStartElement("canvas");
                m_currentPen.WriteStartElement("drawing");
                m_currentPen.WriteAttributeString("pos", "absolute");
                m_currentPen.WriteAttributeString("h-relative-to", "page");
                m_currentPen.WriteAttributeString("x", m_pageDefinition.MarginLeft.ToString());
                m_currentPen.WriteAttributeString("v-relative-to", "page");
                m_currentPen.WriteAttributeString("y", header.Margin.ToString());
                m_currentPen.WriteAttributeString("z-index", Int64.MinValue.ToString());
                m_currentPen.WriteStartElement("para");
                m_currentPen.WriteStartElement("canvas");
                m_currentPen.WriteStartElement("container");

                // checks if there is enough space to render the header content; if not,
                // the content will be rendered anyway and needed space will be reserved
                // by increasing the content height
                float extraMargin = header.Margin + header.ProcessedContentHeight - m_pageDefinition.MarginTop;
                if (extraMargin > 0)
                {
                    this.ConsumeHeight(extraMargin);
                }

                // writes header content to the output
                m_currentPen.WriteRaw(header.ProcessedContent);

                // close absolutely-positioned drawing's tags
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();

                Logger.Debug($"Header for page #{this.CurrentPageNumber} is written.");
            }
        }

        /// <summary>
        /// Places the footer so it ends at the page bottom, shifted down by any overflow of the
        /// rendered content. Example: height 800 and footer 36 + 40 give y 724, and content 30
        /// taller than the page content area gives 754.
        /// </summary>
        private void WriteFooter()
        {
            HeaderFooterData footer = this.FooterHandler.GetForPage(this.CurrentPageNumber);
            if (footer != null)
            {
                // start absolutely-positioned, sticky drawing
                m_currentPen.WriteStartElement("canvas");
                m_currentPen.WriteStartElement("drawing");
                m_currentPen.WriteAttributeString("pos", "absolute");
                m_currentPen.WriteAttributeString("h-relative-to", "page");
                m_currentPen.WriteAttributeString("x", m_pageDefinition.MarginLeft.ToString());
                m_currentPen.WriteAttributeString("v-relative-to", "page");

                float pageContentHeight = this.GetPageContentSize().Height;
                float renderedContentHeight = _pageBuilder.RenderedContentHeight;
                float renderersExtraHeight = (renderedContentHeight > pageContentHeight) ? renderedContentHeight - pageContentHeight : 0;
                if (renderedContentHeight > pageContentHeight)
                {
                    Logger.Warn($"The page height was extended beyond the original page content by {renderersExtraHeight}px (most likely because of some unsupported layout features). This may cause incorrect placement of some absolutely positioned content.");
                }

                float footerHeight = footer.Margin + footer.ProcessedContentHeight;
                float yPosition = m_pageDefinition.Height - footerHeight + renderersExtraHeight;
                m_currentPen.WriteAttributeString("y", yPosition.ToString());
                m_currentPen.WriteAttributeString("z-index", Int64.MinValue.ToString());
                m_currentPen.WriteStartElement("para");
                m_currentPen.WriteStartElement("canvas");
                m_currentPen.WriteStartElement("container");

                // writes footer content to the output
                m_currentPen.WriteRaw(footer.ProcessedContent);

                // close tags
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();
                m_currentPen.WriteEndElement();

                Logger.Debug($"Footer for page #{this.CurrentPageNumber} is written.");
            }
        }

        /// <summary>
        /// Dispatches an end-of-line part with metrics from the paragraph's line spacing and the
        /// current font. Explicit breaks pass writeAnnotation as true; paragraph ends use false.
        /// </summary>
        private void LineBreak(Paragraph obj, bool writeAnnotation = false)
        {
            if (obj == null)
            {
                return;
            }

            InlineMetrics metrics = GetParagraphInlineMetrics(obj, _currentLayoutFont.Font, m_processingOptions.OverrideMetrics);
            LineBreakLayoutPart withContainerReference = new LineBreakLayoutPart(obj, _currentContainer, metrics, writeAnnotation);
            DispatchElement(withContainerReference);
        }

        /// <summary>
        /// Walks parents from obj up to, but not including, the Document, keeping all except runs,
        /// paragraphs and bullets, innermost first. Example: Section &gt; Table &gt; TableBody &gt;
        /// TableRow &gt; TableCell &gt; Paragraph gives cell, row, body, table, section.
        /// </summary>
        private List<XmlObject> DuplicateTree(XmlObject obj)
        {
            List<XmlObject> list = new List<XmlObject>();
            for (; obj.GetType() != typeof(Document); obj = obj.Parent)
            {
                if (!(obj is Run || obj is Paragraph || obj is Bullet))
                {
                    list.Add(obj);
                }
            }

            return list;
        }
        
        private void ResetCrtX()
        {
            m_crtX = 0;
        }

        private void ResetCrtY()
        {
            m_crtY = 0;
        }

        /// <summary>
        /// Width left on the current line after the cursor and the paragraph's horizontal spacing;
        /// it can be negative once the cursor passes the edge.
        /// </summary>
        private float ComputeAvailableWidth(float marginToSubtract)
        {
            return PageWidth - m_crtX - marginToSubtract;
        }

        /// <summary>
        /// Keys of font resources only, in resource order.
        /// </summary>
        internal List<string> GetFontKeys()
        {
            List<string> fontKeys = new List<string>();
            foreach (XmlObject resource in m_resources.Children)
            {
                if (resource is FontResource)
                {
                    fontKeys.Add((resource as FontResource).Key);
                }
            }
            return fontKeys;
        }

        /// <summary>
        /// Takes effect immediately, unlike UpdatePendingPageDefinition, which waits for the next
        /// page.
        /// </summary>
        internal void UpdatePageDefinition(Properties properties)
        {
            this.m_pageDefinition = this.ParseNewPageDefinition(properties);
        }

        internal void UpdatePendingPageDefinition(Properties properties)
        {
            this.m_pendingPageDefinition = this.ParseNewPageDefinition(properties);
        }

        /// <summary>
        /// Starts from the active definition and overrides only the properties present. Margins
        /// take the absolute value, so "-10" becomes 10. Values are parsed with float.Parse in the
        /// current culture.
        /// </summary>
        private PageDefinition ParseNewPageDefinition(Properties properties)
        {
            float pageWidth = this.m_pageDefinition.Width;
            float pageHeight = this.m_pageDefinition.Height;
            float marginLeft = this.m_pageDefinition.MarginLeft;
            float marginRight = this.m_pageDefinition.MarginRight;
            float marginTop = this.m_pageDefinition.MarginTop;
            float marginBottom = this.m_pageDefinition.MarginBottom;

            if (properties.GetProperties.ContainsKey("page-width"))
            {
                pageWidth = float.Parse(properties.GetProperties["page-width"]);
            }
            if (properties.GetProperties.ContainsKey("page-height"))
            {
                pageHeight = float.Parse(properties.GetProperties["page-height"]);
            }
            if (properties.GetProperties.ContainsKey("margin-left"))
            {
                marginLeft = Math.Abs(float.Parse(properties.GetProperties["margin-left"]));
            }
            if (properties.GetProperties.ContainsKey("margin-right"))
            {
                marginRight = Math.Abs(float.Parse(properties.GetProperties["margin-right"]));
            }
            if (properties.GetProperties.ContainsKey("margin-top"))
            {
                marginTop = Math.Abs(float.Parse(properties.GetProperties["margin-top"]));
            }
            if (properties.GetProperties.ContainsKey("margin-bottom"))
            {
                marginBottom = Math.Abs(float.Parse(properties.GetProperties["margin-bottom"]));
            }
            return new PageDefinition(pageWidth, pageHeight, marginLeft, marginRight, marginTop, marginBottom);
          
        }

        /// <summary>
        /// Adds one part to the page builder. If that fills the page, the page is rendered, the
        /// part's ancestors are closed and reopened on a new page, and every part the page builder
        /// could not place is dispatched again. That recursion can fill further pages, and the
        /// nesting guard counts its depth.
        /// </summary>
        private void DispatchElement(InlineLayoutPart element)
        {
            _nestedCallsGuard.IncreaseNestedCallsCount();

            if (_nestedCallsGuard.IsInSubmortemLoggingMode && _pageBuilder != null)
            {
                _pageBuilder.ForceSubmortemMode();
            }

            // Ensure bullet has at least the minimum width required.
            if (element.GeneratingObject.Parent is Bullet)
            {
                // Bullet parts are widened to the bullet's declared width. Example: a 10-wide part
                // under an 18-wide bullet becomes 18.
                element.Size.Width = Math.Max(element.Size.Width, (float)((Bullet)element.GeneratingObject.Parent).Width);
            }

            // Add to the page
            _pageBuilder.AddElement(element);

            // a new page should be created if the returned part is empty
            if (_pageBuilder.IsPageCompleted)
            {
                Logger.Debug("[DispatchElement] Page is completed, rendering it.");

                // remove prior pagination information
                // and replace with successfully performed page layout
                RenderCurrentPage();

                // Duplicate link to page in new page
                List<XmlObject> tree = DuplicateTree(element.GeneratingObject.Parent);

                // Write out paragraph ends for current page
                foreach (XmlObject o in tree)
                {
                    EndElement(o);
                }

                // Read before NextPage, because beginning the Section there replaces _pageBuilder
                // with the new page's builder.
                List<InlineLayoutPart> remainingElements = _pageBuilder.RemainingElements;

                if (remainingElements.Count == 0)
                {
                    // Reverse items for ordering.
                    tree.Reverse();

                    // Set-up the new page
                    this.NextPage(tree);
                }
                else
                {
                    // Reverse items for ordering.
                    tree.Reverse();

                    this.NextPage(tree);

                    Logger.Debug($"[DispatchElement] Queuing remaining {remainingElements.Count} elements into the next page.");
                   
                    foreach (InlineLayoutPart remainingPart in remainingElements)
                    {
                        if (remainingPart.GeneratingObject.GetType() == typeof(DrawingObject) &&
                            element.GeneratingObject.GetType() == typeof(DrawingObject))
                        {
                            ((DrawingObject)element.GeneratingObject).Width = 300f;
                            ((DrawingObject)element.GeneratingObject).Height = 300f;
                        }
                        _nestedCallsGuard.LogSubmortemDebug(
                            "[DispatchElement] Re-dispatching element: {0}, Position={1}, Size={2}, InlineMetrics=[Ascent={3}, Descent={4}], IsFirstContainerElement={5}, IsFloatingContent={6}, IsOverlayedContent={7}",
                            new object[]
                            {
                                remainingPart.GetType().Name, remainingPart.Position, remainingPart.Size,
                                remainingPart.InlineMetrics.Ascent, remainingPart.InlineMetrics.Descent,
                                remainingPart.IsFirstContainerElement, remainingPart.IsFloatingContent, remainingPart.IsOverlayedContent
                            });

                        // Each leftover part goes through the full dispatch again, so it lands on
                        // the new page or triggers yet another page.
                        this.DispatchElement(remainingPart);
                    }
                }
            }

            // Decremented after any recursive re-dispatch returns, so the count reflects the
            // current nesting depth.
            _nestedCallsGuard.DecreaseNestedCallsCount();
        }

    
        /// <summary>
        /// Serialises the completed lines of the current page between its header and footer. It
        /// opens and closes container elements whenever consecutive lines belong to different
        /// containers, so each container wraps exactly its contiguous lines on the page.
        /// </summary>
        private void RenderCurrentPage()
        {
            // Write the parts associated to the page background properties
            this.WritePageProperties();

            // Write the header now that we know the page has problem-free layout
            // Header and footer reservation should already be done
            this.WriteHeader();

            LayoutPartContainer activeContainer = null;
            List<LayoutLine> linesForActiveContainer = new List<LayoutLine>();

            // Track y-coordinate of the current output
            float renderedContentHeight = 0f;
            float topMargin = 0f;
            float containerStartY = 0f;

            foreach (LayoutLine layoutLine in _pageBuilder.CompletedLines)
            {
                // Assign the current page number to every part on the line
                foreach (LayoutSlot slot in layoutLine.Slots)
                {
                    foreach ( InlineLayoutPart part in slot.Elements )
                    {
                        // Parts get the number of the page they are actually rendered on, which
                        // can differ from the number stamped when they were first laid out.
                        part.CurrentPageNumber = this.CurrentPageNumber;
                    }

                }

                LayoutPartContainer lineContainer = layoutLine.FindContainer();

                if (activeContainer == null || (activeContainer != lineContainer))
                {
                    // if this is going to be a start of a new container's output, we store its current position
                    // (renderedContentHeight) to correctly place any subsequent absolutely positioned items (e.g.
                    // floating images) relative to this container
                    containerStartY = renderedContentHeight;

                    // in case of a paragraph, we also adjust the container's Y coordinate
                    // to take into account any space before the paragraph's beginning
                    if (lineContainer != null && lineContainer is ParagraphContainer)
                    {
                        topMargin = layoutLine.TopMargin;
                        ((ParagraphContainer)lineContainer).ContainerY = containerStartY;
                    }
                    else
                    {
                        topMargin = 0;
                    }

                }
                // Bottom of this line including its bottom margin; it becomes the start Y of the
                // next container.
                renderedContentHeight = layoutLine.Y + layoutLine.Height + layoutLine.BottomMargin;

                // If the container of the current line matches the previous one, 
                // just write out the line and remember it.
                if (activeContainer == lineContainer)
                {
                    // Same container as the previous line: write the line and keep it for that
                    // container's closing element.
                    layoutLine.WriteXml(this.m_currentPen, this.Resources, containerStartY, topMargin);
                    linesForActiveContainer.Add(layoutLine);
                }
                else
                {
                    // The line's container has changed, so start the new one
                    List<LayoutPartContainer> containerHierarchyToStart = BuildContainerHierarchy(lineContainer);

                    if (containerHierarchyToStart.Count > 0)
                    {
                        // The outermost container in the chain receives the gap between the
                        // previous line's bottom and this line's top. Example: previous bottom
                        // 100, line Y 112 gives 12.
                        containerHierarchyToStart[0].ContainerExtraOffset = layoutLine.Y - containerStartY;
                    }

                    LayoutPartContainer commonAncestor = activeContainer;
                    int commonAncestorIndex = containerHierarchyToStart.IndexOf(commonAncestor);
                    // Closes containers from the previous line, innermost first, until reaching
                    // one that is also an ancestor of the new line's container. Each closing
                    // container is given the lines collected for the previous container.
                    while (commonAncestorIndex < 0 && commonAncestor != null)
                    {
                        commonAncestor.WriteContainerEnd(this.m_currentPen, linesForActiveContainer);
                        commonAncestor = commonAncestor.ParentContainer;
                        commonAncestorIndex = containerHierarchyToStart.IndexOf(commonAncestor);
                    }

                    if (commonAncestorIndex >= 0)
                    {
                        // Take away ancestors that were started on previous lines
                        containerHierarchyToStart.RemoveRange(0, commonAncestorIndex + 1);
                    }

                    // Now start off newly observed container hierarchy
                    foreach (LayoutPartContainer container in containerHierarchyToStart)
                    {
                        container.WriteContainerBegin(this.m_currentPen);
                    }

                    layoutLine.WriteXml(this.m_currentPen, this.Resources, containerStartY, topMargin);
                    if (activeContainer != lineContainer)
                    {
                        linesForActiveContainer.Clear();
                    }

                    linesForActiveContainer.Add(layoutLine);
                    activeContainer = lineContainer;
                }
            }

            // Close all the remaining containers
            while (activeContainer != null)
            {
                // Closes every container still open, innermost first, before the footer is
                // written.
                activeContainer.WriteContainerEnd(this.m_currentPen, linesForActiveContainer);
                activeContainer = activeContainer.ParentContainer;
            }

            // Write the footer now that we know the page has written
            this.WriteFooter();

            Logger.Debug($"Page #{this.m_currentPageNumber} rendered.");
        }


        /// <summary>
        /// Returns the chain from the root container down to container. Example: Table, Body, Cell,
        /// Paragraph.
        /// </summary>
        private List<LayoutPartContainer> BuildContainerHierarchy(LayoutPartContainer container)
        {
            List<LayoutPartContainer> res = new List<LayoutPartContainer>();

            while (container != null)
            {
                res.Insert(0, container);
                container = container.ParentContainer;
            }

            return res;
        }

        /// <summary>
        /// Begins each element in order, so the list must be outermost first. The Section comes
        /// first and creates the page before any table containers are pushed.
        /// </summary>
        private void NextPage(List<XmlObject> pagePrefix)
        {
            foreach (XmlObject o in pagePrefix)
            {
                BeginElement(o);
            }
        }
    }
}
