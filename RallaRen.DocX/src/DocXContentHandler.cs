/*
 * Turns a WordprocessingML tree from the Open XML SDK into an intermediate XML stream of section,
 * page-definition, para, text, break, bookmark, table, table-row, table-cell and drawing elements,
 * written through an XmlWriter. The work runs in passes that must follow each other:
 * ExtractProperties attaches property wrappers (ParagraphPr, RunPr, TablePr, TableRowPr,
 * TableCellPr) and index annotations to elements, ExpandStyle replaces them with style-expanded
 * copies, the Cascade methods merge inherited values down from tables to cells, paragraphs and
 * runs, and WriteBody and its helpers emit output from those annotations. WriteHostDocumentContent
 * runs the whole sequence for a text box and lays the result out through a nested
 * FlowDocumentProcessor. State shared across calls includes the cached VML shapetypes, the current
 * section margins, the FieldCh field state that text writing reads, and the resource handler that
 * collects fonts, hyperlinks and header or footer content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using RallaRen.DocumentConversion;
using WordprocessingML = DocumentFormat.OpenXml.Wordprocessing;
using DrawingML = DocumentFormat.OpenXml.Drawing;
using WP = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Vml = DocumentFormat.OpenXml.Vml;
using Office = DocumentFormat.OpenXml.Vml.Office;
// SDK 2.20 has no SmartTagRun (w:smartTag): custom XML runs are the run container it serves.
using SmartTagRun = DocumentFormat.OpenXml.Wordprocessing.CustomXmlRun;

namespace RallaRen
{
    /// <summary>
    /// Content handler at body level.
    /// </summary>
    partial class DocXContentHandler : IHostDocumentContentHandler
    {
        /// <summary>
        /// Helper class to manage table headers.
        /// </summary>
        internal class Offset
        {
            /// <summary>
            /// Start position of a cell within its row, as the running sum of the tcW widths of the
            /// cells before it. CreateRowSpan sets it and compares it between rows to find the cell
            /// above a vertically merged cell.
            /// </summary>
            int m_val;

            public Offset()
            {
                m_val = 0;
            }

            public Offset(int val)
            {
                m_val = val;
            }

            public int Val
            {
                get
                {
                    return m_val;
                }

                set
                {
                    m_val = value;
                }
            }
        }

        /// <summary>
        /// Number of rows a cell covers, attached to each cell by CreateRowSpan. It starts at 1 and
        /// is raised on the upper cell of a vertical merge once for each continuation cell found
        /// below, then WriteCell reads it for the rowspan attribute and for the last-row test.
        /// </summary>
        internal class RowSpan
        {
            /// <summary>
            /// WriteCell treats a null value as a span of 1 and writes no rowspan attribute for it.
            /// </summary>
            int? m_val;

            public RowSpan()
            {
                m_val = 1;
            }

            public RowSpan(int val)
            {
                m_val = val;
            }

            public int? Val
            {
                get
                {
                    return m_val;
                }

                set
                {
                    m_val = value;
                }
            }
        }

        /// <summary>
        /// Local names passed to DocXUtils.GetChildElement in ApplyConditionalFormatting to find
        /// the table's tblPr and the row's trPr.
        /// </summary>
        static readonly string tblPrStr = "tblPr";
        static readonly string trPrStr = "trPr";

        /// <summary>
        /// Bit values of the hexadecimal tblLook val, parsed in ApplyConditionalFormatting with
        /// Convert.ToInt32(value, 16). For example "04A0" is 0x400 + 0x80 + 0x20, so
        /// DontBandColumns, FirstColumn and HeaderRow are set and rows are banded.
        /// </summary>
        [Flags]
        enum TableLookFlags
        {
            HeaderRow = 0x20,
            FooterRow = 0x40,
            FirstColumn = 0x80,
            LastColumn = 0x100,
            DontBandRows = 0x200,
            DontBandColumns = 0x400
        }

        enum ConditionaFormattingFlags
        {
            FirstRow = 0x0800,
            LastRow = 0x0400,
            FirstColumn = 0x0200,
            LastColumn = 0x0100,
            OddVBand = 0x0080,
            EvenVBand = 0x0040,
            OddHBand = 0x0020,
            EvenHBand = 0x0010,
            FirstRowFirstColumn = 0x0008,
            FirstRowLastColumn = 0x0004,
            LastRowFirstColumn = 0x0002,
            LastRowLastColumn = 0x0001
        }

        /// <summary>
        /// Source document given to the constructor; style lookups, the property wrappers and part
        /// lookups for headers and footers all go through it.
        /// </summary>
        WordDocument m_document;

        /// <summary>
        /// Gets the source document.
        /// </summary>
        public WordDocument Document
        {
            get
            {
                return m_document;
            }
        }

        /// <summary>
        /// Resource handler.
        /// </summary>
        DocXResourceHandler m_docxResourceHandler = new DocXResourceHandler();

        /// <summary>
        /// ISchemeColorHandler
        /// </summary>
        private DocXSchemeColorHandler m_colorHandler = new DocXSchemeColorHandler();

        /// <summary>
        /// Section margins of the current section.
        /// </summary>
        PageMargin m_CurrentSectionMargins;

        /// <summary>
        /// Shapetypes keyed by id, collected by ExpandStyle(Run) from VML groups that declare them
        /// and kept for the whole document, so that a later group whose shapes only reference a
        /// type by "#id" can get a copy of the definition inserted next to each shape.
        /// </summary>
        Dictionary<String, Vml.Shapetype> m_ShapeTypes = new Dictionary<string, Vml.Shapetype>();

        List<DrawingML.TablePartStyleType> m_conditionalStyles = new List<DrawingML.TablePartStyleType>();

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DocXContentHandler()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        ///<param name="document"> Input document.</param>
        public DocXContentHandler(WordDocument document)
        {
            // Every later pass reads this document, so it must be set before any other method of
            // the handler is used.
            m_document = document;

            // The tree is rewritten once, before any property, style or drawing is read, so every
            // later pass walks the same rewritten markup.
            OOXmlUtil.RemoveAlternateContentChoiceAndUseFallback(m_document.Document);

            DrawingML.Theme theme = null;
            ColorSchemeMapping schemeMapping = null;
            // The theme part is optional; when it is missing, or has no theme elements, the color
            // handler below gets a null color scheme.
            if(document.Document.MainDocumentPart.ThemePart != null)
            {
                theme = (DrawingML.Theme)document.Document.MainDocumentPart.ThemePart.RootElement;
            }
            if(document.Document.MainDocumentPart.DocumentSettingsPart != null)
            {
                var settings = document.Document.MainDocumentPart.DocumentSettingsPart.Settings;
                // Takes the first clrSchemeMapping found anywhere under the settings, or null when
                // there is none.
                schemeMapping =
                   settings.Descendants<ColorSchemeMapping>().Count() == 0
                    ? null
                    : settings.Descendants<ColorSchemeMapping>().First();
            }
            // Word file doesn't contain any theme, then pass null to the scheme color handler
            m_colorHandler = new DocXSchemeColorHandler((theme != null && theme.ThemeElements != null) ? theme.ThemeElements.ColorScheme : null,
                                                        schemeMapping);

        }
        #region IHostDocumentContentHandler implementation

        /// <summary>
        /// Extracts run properties from child paragraphs.
        /// </summary>
        ///<param name="bodyElement">Element container where properties are extracted.</param>
        public void ExtractProperties(OpenXmlElement bodyElement)
        {
            // Only direct children are visited; each paragraph, run and table gets its own
            // annotation and recurses further, while other children such as body-level sectPr or
            // bookmarks get none.
            foreach (OpenXmlElement bodyChild in bodyElement.ChildElements)
            {
                if (DocXUtils.IsOfType(bodyChild, typeof(Paragraph)))
                {
                    ExtractProperties((Paragraph)bodyChild);
                }

                if (DocXUtils.IsOfType(bodyChild, typeof(WordprocessingML.Run)))
                {
                    ExtractProperties((WordprocessingML.Run)bodyChild);
                }

                if (DocXUtils.IsOfType(bodyChild, typeof(Table)))
                {
                    ExtractProperties((Table)bodyChild);
                }
            }
        }
        
        /// <summary>
        /// Expand the style of the body element.
        /// </summary>
        ///<param name="bodyElement">Element container where properties are extracted.</param>
        public void ExpandStyle(OpenXmlElement bodyElement)
        {
            // Must run after ExtractProperties, because the paragraph overload clones the
            // ParagraphPr that pass attached. Only paragraphs and tables are expanded here; runs
            // sitting directly in the container are not.
            for (int i = 0; i < bodyElement.ChildElements.Count; i++)
            {
                OpenXmlElement bodyChild = bodyElement.ChildElements[i];
                if (DocXUtils.IsOfType(bodyChild, typeof(Paragraph)))
                {
                    ParagraphPr paraPr = bodyChild.Annotation<ParagraphPr>();
                    if (bodyChild != null && paraPr != null && paraPr.ParagraphStyleId != null
                        && m_document.Styles.GetStyleByID(paraPr.ParagraphStyleId.Val) != null)
                    {
                        string styleId = paraPr.ParagraphStyleId.Val;
                    }
                }
                // Paragraphs expand their own properties and then their runs, hyperlinks and
                // custom XML runs.
                if (DocXUtils.IsOfType(bodyChild, typeof(Paragraph)))
                {
                    ExpandStyle((Paragraph)bodyChild);
                }
                
                if (DocXUtils.IsOfType(bodyChild, typeof(Table)))
                {
                    ExpandStyle((Table)bodyChild);
                }
            }
        }

        /// <summary>
        /// Cascade run properties on child elements.
        /// </summary>
        ///<param name="bodyElement">Reference element.</param>
        ///<param name="props">Run properties cache.</param>
        public void CascadeRunProperties(OpenXmlElement bodyElement, RunPr props)
        {
            // The same cache object goes to every child; each overload copies it before merging,
            // so one sibling's values never leak into the next sibling.
            for (int i = 0; i < bodyElement.ChildElements.Count; i++)
            {
                OpenXmlElement bodyChild = bodyElement.ChildElements[i];
                if (DocXUtils.IsOfType(bodyChild, typeof(Paragraph)))
                {
                    CascadeRunProperties((Paragraph)bodyChild, props);
                }
                else if (DocXUtils.IsOfType(bodyChild, typeof(WordprocessingML.Run)))
                {
                    CascadeRunProperties((WordprocessingML.Run)bodyChild, props);
                }
                else if (DocXUtils.IsOfType(bodyChild, typeof(Table)))
                {
                    CascadeRunProperties((Table)bodyChild, props);
                }
            }
        }
        
        /// <summary>
        /// Cascade paragraph properties on Element.
        /// </summary>
        ///<param name="bodyElement"> Element.</param>
        ///<param name="props">Paragraph properties cache.</param>
        public void CascadeParaProperties(OpenXmlElement bodyElement, ParagraphPr props)
        {
            // Runs are not handled at this level; paragraph properties reach paragraphs directly
            // and tables pass their own copy on to their rows and cells.
            for (int i = 0; i < bodyElement.ChildElements.Count; i++)
            {
                OpenXmlElement bodyChild = bodyElement.ChildElements[i];
                if (DocXUtils.IsOfType(bodyChild, typeof(Paragraph)))
                {
                    CascadeParaProperties((WordprocessingML.Paragraph)bodyChild, props);
                }
                else if (DocXUtils.IsOfType(bodyChild, typeof(Table)))
                {
                    CascadeParaProperties((Table)bodyChild, props);
                }
            }
        }

        /// <summary>
        /// Cascade table properties on child elements.
        /// </summary>
        ///<param name="bodyElement">Reference element.</param>
        ///<param name="cache">Cached properties.</param>
        public void CascadeTableProperties(OpenXmlElement bodyElement, TablePr cache)
        {
            // Only tables take table properties; paragraphs at this level are left alone.
            foreach (OpenXmlElement bodyChild in bodyElement.ChildElements)
            {
                if (DocXUtils.IsOfType(bodyChild, typeof(Table)))
                {
                    CascadeTableProperties((Table)bodyChild, cache);
                }
            }
        }

        /// <summary>
        /// Write body containing text, hyperlink with run or another body container.
        /// </summary>
        ///<param name="bodyElement"> Body element that will be written inside.</param>
        ///<param name="xmlWriter">Straightoutput writer.</param>
        public bool WriteBody(OpenXmlElement bodyElement, XmlWriter xmlWriter)
        {
            // Ideally, we should open the next page, after adding content in the current page.
            // However when section breaks are present, the order is reverse.
            // That is to say, the section is declared first and the final content is after.
            // Hence we apply the logic of grouping based on content and then closing them.
            bool newPageWritten = false;
            // Set once the section properties for the current group of content have been emitted;
            // cleared when a paragraph carrying a non-continuous or continuous sectPr ends that
            // group, so the next child emits the following section's properties.
            bool newSectionWritten = false;
            // Look-ahead found while closing a section, reused for the next group so the body is
            // not scanned forward a second time.
            SectionProperties nextSectionProperties = null;
            // True only for the first paragraph or table after a new section element is opened;
            // WriteParagraph uses it to drop a page-break-before that would otherwise start with
            // an empty page.
            bool isFirstPage = false;
            for (int i = 0; i < bodyElement.ChildElements.Count; i++)
            {
                OpenXmlElement bodyChild = bodyElement.ChildElements[i];

                // If body , open the section next section
                if (!newSectionWritten && bodyElement is Body)
                {
                    // Get next section by retrieving the current item and then clearing it
                    SectionProperties sectionProps;
                    // Reuses the look-ahead when closing the previous group already found the next
                    // section's properties.
                    if (nextSectionProperties != null)
                    {
                        sectionProps = nextSectionProperties;
                        // Remove this from memory since its only needed for the next iteration
                        nextSectionProperties = null;
                    }
                    else
                    {
                        // In a Word body a section's sectPr sits at its end, in the pPr of its
                        // last paragraph or as the body's final child, so the properties for the
                        // content starting here are found by scanning forward from the current
                        // child.
                        sectionProps = GetSectionProperties(bodyElement, i);
                    }
                    // Reset so a section without pgMar does not keep the previous section's
                    // margins; WriteSectionProperties sets the field again when pgMar is present.
                    m_CurrentSectionMargins = null;
                    // A new section element is opened only when none is open; otherwise the
                    // properties go into a self-closed page-definition element inside the open
                    // one, which is how continuous sections stay on the same output page.
                    if (!newPageWritten)
                    {
                        WriteNewPageSection(sectionProps, xmlWriter);
                        newPageWritten = true;
                        isFirstPage = true;
                    }
                    else
                    {
                        WriteContinuousSection(sectionProps, xmlWriter);
                    }
                    newSectionWritten = true;
                }

                // Write plain bookmark start.
                if (DocXUtils.IsOfType(bodyChild, typeof(BookmarkStart)))
                {
                    // A body-level bookmarkStart becomes a bookmark element; it is neither
                    // paragraph nor table, so nothing else is written for it.
                    WriteBookmark((BookmarkStart)bodyChild, xmlWriter);
                }
                
                if (DocXUtils.IsOfType(bodyChild, typeof(Paragraph)))
                {
                    // A sectPr in the paragraph's own pPr marks it as the last paragraph of its
                    // section.
                    SectionProperties sectionProps = GetSectionProperties(bodyChild);
                    // Only the first w:br of the paragraph's first run is taken, whatever its
                    // type.
                    Break pageBreak = GetPageBreakFromBodyChild(bodyChild);
                    // Check for continous section
                    bool isContinousSection = IsContinousSection(sectionProps);

                    // if Continous section, then this section is within the same page. This is to be grouped together and end written
                    // if not Continous, this is the last paragraph belonging to this section. end writing after this.
                    bool parentSection = (sectionProps != null) && !isContinousSection;

                    // write all paragraphs
                    WriteParagraph((WordprocessingML.Paragraph)bodyChild, xmlWriter, parentSection, isFirstPage);

                    // After the first paragraph of a section element the flag is cleared, so later
                    // page-break-before values are written.
                    isFirstPage = false;
                    // Write end Page
                    if (sectionProps != null)
                    {
                        // A non-continuous section ends with this paragraph; whether the output
                        // page closes depends on the page break and on the type of the next
                        // section.
                        if (!isContinousSection)
                        {
                            // Check for page break and close if it is present
                            nextSectionProperties = GetSectionProperties(bodyElement, i + 1);
                            // With a break in the first run the section element is closed and both
                            // flags reset, so the next child opens a fresh section element even if
                            // the next section is continuous.
                            if (pageBreak != null)
                            {
                                xmlWriter.WriteEndElement();
                                newPageWritten = false;
                                newSectionWritten = false;
                            }
                            else
                            {
                                // look for next section item. Set next section to null and end the page if the section type is not continous
                                if (!IsContinousSection(nextSectionProperties))
                                {
                                    // The element stays open only when the next section is
                                    // continuous; IsContinousSection returns false for null, so it
                                    // also closes when no further sectPr is found.
                                    xmlWriter.WriteEndElement();
                                    newPageWritten = false;
                                }
                                // Either way the next child emits the next section's properties,
                                // as a new section or as a page-definition.
                                newSectionWritten = false;
                            }
                        }
                        else
                        {
                            // A continuous section ends its group here but leaves the page open,
                            // so the next child writes a page-definition inside the same section
                            // element.
                            newSectionWritten = false;
                        }
                    }
                }
                else if (DocXUtils.IsOfType(bodyChild, typeof(Table)))
                {
                    // Tables carry no sectPr of their own and are written directly into the open
                    // section.
                    WriteTable((Table)bodyChild, xmlWriter);
                    isFirstPage = false;
                }
            }
            // Reports whether a section element is still open, which the caller must close. For a
            // body of two paragraphs followed by a body-level sectPr, the section opens at the
            // first child, nothing closes it, and true is returned.
            return newPageWritten;
        }

        /// <summary>
        /// Looks only at the first run of the paragraph; a break in any later run is not found
        /// here.
        /// </summary>
        private Break GetPageBreakFromBodyChild(OpenXmlElement bodyChild)
        {
            Run runWithPageBreak = bodyChild.GetFirstChild<Run>();
            if (runWithPageBreak != null)
                return runWithPageBreak.GetFirstChild<Break>();
            return null;
        }

        /// <summary>
        /// ISchemeColorHandler
        /// </summary>
        public ISchemeColorHandler SchemeColorHandler
        {
            get { return m_colorHandler; }
        }

        #endregion

        #region IHostDocumentContentHandler implementation

        /// <summary>
        /// Writes the textbox in the properly box.
        /// </summary>
        ///<param name="hostDocumentElement">xml textbox node</param>
        ///<param name="pen">XmlWriter object</param>
        ///<param name="boundingBox">The bounding box</param>
        public void WriteHostDocumentContent(OpenXmlElement hostDocumentElement, XmlWriter pen, RectangleF boundingBox)
        {
            // Only a VML textbox is handled; for any other element, or null, nothing is written.
            if (hostDocumentElement != null && hostDocumentElement.GetType() == typeof(Vml.TextBox))
            {
                // Look for the body properties
                OpenXmlElement bodyProperties = DocXUtils.GetChildElement(hostDocumentElement, typeof(DrawingML.BodyProperties));
                // The txbxContent child holds the text box paragraphs; without it nothing is
                // written, not even the para and canvas wrappers.
                OpenXmlElement content = DocXUtils.GetChildElement(hostDocumentElement, typeof(TextBoxContent));
                if (content != null)
                {
                    // Add paragraph and canvas node                
                    pen.WriteStartElement("para");
                    // Three elements are opened here (para, canvas, container) and closed by the
                    // three WriteEndElement calls after the laid-out content.
                    pen.WriteStartElement("canvas");

                    pen.WriteStartElement("container");

                    // Add text alignment properties
                    WriteTextboxProperties(pen, bodyProperties);

                    pen.WriteAttributeString("x", boundingBox.X.ToString());
                    pen.WriteAttributeString("y", boundingBox.Y.ToString());

                    // The text box content is first written to a separate in-memory writer,
                    // because it has to be laid out by its own processor before it can be pasted
                    // into the outer output.
                    XmlWriterSettings xmlWriterSetting = new XmlWriterSettings();
                    xmlWriterSetting.ConformanceLevel = ConformanceLevel.Fragment;

                    Stream str = new MemoryStream();

                    XmlWriter memoryWriter = XmlWriter.Create(str, xmlWriterSetting);
                    // WriteBody opens section elements only for a Body, so the section wrapper for
                    // this fragment is written by hand and closed after WriteBody returns.
                    memoryWriter.WriteStartElement("section");
                    ExtractProperties(content);
                    ExpandStyle(content);
                    // The passes run in the order they depend on: annotations exist before styles
                    // expand, and table properties cascade before paragraph and run properties
                    // because cell conditional formatting stores the paragraph and run overrides
                    // that the later cascades read.
                    TablePr tableCache = WordDocument.InitTable();
                    CascadeTableProperties(content, tableCache);
                    ParagraphPr paraCache = m_document.InitParagraph();
                    CascadeParaProperties(content, paraCache);
                    RunPr runCache = m_document.InitRunCache();
                    CascadeRunProperties(content, runCache);
                    // The return value is not needed here, since for a non-Body container
                    // WriteBody opens no section element.
                    WriteBody(content, memoryWriter);

                    memoryWriter.WriteEndElement(); // Close section
                    
                    // Flushing pushes buffered output into the stream before it is rewound and
                    // read; without it the processor would see truncated XML.
                    memoryWriter.Flush();

                    Stream fixedStream = new MemoryStream();
                    str.Seek(0, SeekOrigin.Begin);
                    // The fragment is laid out on a page the size of the bounding box, and the
                    // fonts the layout used are returned through the out parameter.
                    FlowDocumentProcessor processor = new FlowDocumentProcessor
                    {
                        SettingsScope = DocumentConversion.SettingsScope.Manager.GlobalSettings.ShallowClone()
                    };
                    List<string> fonts;
                    processor.ConvertFragment2FixedDocument(str, fixedStream, 
                        new LayoutEngine.PageDefinition(boundingBox.Width, boundingBox.Height, 0), 
                        FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing, out fonts, true);
                    fixedStream.Seek(0, SeekOrigin.Begin);
                    TextReader reader = new StreamReader(fixedStream);
                    string readText = reader.ReadToEnd();

                    // The laid-out XML is inserted as raw text without any escaping or checks, so
                    // it lands in the outer output exactly as the processor produced it.
                    pen.WriteRaw(readText);

                    // Close the tags
                    pen.WriteEndElement();
                    pen.WriteEndElement();
                    pen.WriteEndElement();
                    // Fonts used inside the text box are registered with this handler's resources
                    // so they are known to the outer document as well.
                    foreach (string font in fonts)
                    {
                        m_docxResourceHandler.AddFont(font);
                    }
                }
            }
        }
        
        /// <summary>
        /// Write the textbox properties with the addition of the alignment properties.
        /// </summary>
        ///<param name="writer">Xml writer.</param>
        ///<param name="properties">Openxml element containing textbox properties.</param>
        private void WriteTextboxProperties(XmlWriter writer, OpenXmlElement properties)
        {
            // Top is the default for missing body properties and for any anchor value not matched
            // below.
            string alignment = "top";
            if (properties != null )
            {
                // Center
                DrawingML.BodyProperties bodyProperties = (DrawingML.BodyProperties)properties;
                // AnchorCenter is tested first, so it wins over any anchor value.
                if (bodyProperties.AnchorCenter != null && bodyProperties.AnchorCenter.Value == true)
                {
                    alignment = "center";
                }
                else if (bodyProperties.Anchor != null && bodyProperties.Anchor.Value == DrawingML.TextAnchoringTypeValues.Bottom)
                {
                    // Bottom
                    alignment = "bottom";
                }
                else if (bodyProperties.Anchor != null && bodyProperties.Anchor.Value == DrawingML.TextAnchoringTypeValues.Top)
                {
                    // Top
                    alignment = "top";
                }
            }

            writer.WriteAttributeString("align", alignment);
       }
        #endregion
        #region IDocXContentHandler implementation


        /// <summary>
        /// Gets the document type.
        /// </summary>
        public HostDocumentContentType DocumentType
        {
            get
            {
                return HostDocumentContentType.DocX;
            }
        }

        /// <summary>
        /// Gets the attached resource handler.
        /// </summary>
        public IDocumentResourceHandler ResourcesHandler
        {
            get
            {
                return m_docxResourceHandler;
            }
        }

        /// <summary>
        /// Gets x or y-relation flag. 
        /// </summary>
        public bool UseNewGroupingLogic
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the Main Document Part of the WordDocument
        /// </summary>
        /// <returns>The main document part</returns>
        public MainDocumentPart GetDocumentPart()
        {
            return this.m_document.Document.MainDocumentPart;
        }

        public HyperlinkHandler HyperlinkHandler { get; set; }


        #endregion

        /// <summary>
        /// Extracts properties from paragraph and the rest of the contained elements.
        /// </summary>
        ///<param name="paraElement">Input Paragraph object.</param>
        public void ExtractProperties(Paragraph paraElement)
        {
            // Paragraph properties is optional and contains the description section.
            OpenXmlElement paraPrElem = DocXUtils.GetChildElement(
                paraElement, "pPr");

            // An empty ParagraphPr is attached even without pPr; later passes rely on every
            // paragraph having one, for example GetSectionProperties and CascadeRunProperties read
            // the annotation without creating it.
            ParagraphPr paraProperties = new ParagraphPr();

            // Create paragraph properties if not provided.
            if (paraPrElem != null)
            {
                // Get runProperties from paraProperties
                if (paraPrElem.GetFirstChild<RunProperties>() != null)
                {
                    // These are the run properties of the paragraph mark; their font names are
                    // sanitized in place before the ParagraphPr wrapper is built from this pPr.
                    var runProp = paraPrElem.GetFirstChild<RunProperties>();

                    // get runFonts from runProperties. 
                    if (runProp.GetFirstChild<RunFonts>() != null)
                    {
                        var runFonts = runProp.GetFirstChild<RunFonts>();
                        // The eastAsia, ascii and hAnsi slots are sanitized; the complex-script
                        // slot is not touched.
                        if (runFonts.EastAsia != null)
                            runFonts.EastAsia.Value = Utils.Sanitize(runFonts.EastAsia.Value, InputFormat.Docx, Utils.SanitizeType.FontName);
                            
                        if (runFonts.Ascii != null)
                            runFonts.Ascii.Value = Utils.Sanitize(runFonts.Ascii.Value, InputFormat.Docx, Utils.SanitizeType.FontName);

                        if (runFonts.HighAnsi != null)
                            runFonts.HighAnsi.Value = Utils.Sanitize(runFonts.HighAnsi.Value, InputFormat.Docx, Utils.SanitizeType.FontName);

                        // Override runFonts on the first child of runProperties and then append
                        runProp.RemoveChild(
                            runProp.GetFirstChild<RunFonts>()
                        );

                        // Removing and re-appending the same rFonts element moves it to the end of
                        // rPr; its values were already changed in place above.
                        runProp.AppendChild(runFonts);
                    }
                    // Override runProperties on the first child of paraProperties and then append

                    paraPrElem.RemoveChild(
                        paraPrElem.GetFirstChild<RunProperties>());

                    // Likewise moves the mark's rPr to the end of pPr.
                    paraPrElem.AppendChild(runProp);
                }
                // The wrapper is built from the pPr after the font names were sanitized.
                paraProperties = new ParagraphPr(paraPrElem, Document);
            }
            paraProperties.Paragraph = paraElement;
            // Attach paragraph properties to the paragraph to cache.
            paraElement.AddAnnotation(paraProperties);

            // Nested paragraphs, runs, hyperlinks and custom XML runs are annotated recursively;
            // other children, such as fldSimple and its runs, are not descended into.
            for (int i = 0; i < paraElement.ChildElements.Count; i++)
            {
                OpenXmlElement content = paraElement.ChildElements[i];

                // Retrieve paragraph property
                if (!DocXUtils.IsOfType(content, typeof(ParagraphProperties)))
                {
                    // recursive call to paragraph, run, hyperlink and smartTag.
                    if (DocXUtils.IsOfType(content, typeof(Paragraph)))
                    {
                        ExtractProperties((Paragraph)content);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Run)))
                    {
                        ExtractProperties((WordprocessingML.Run)content);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Hyperlink)))
                    {
                        // Run styles are stripped from table-of-contents hyperlinks before their
                        // runs are extracted, so the resulting RunPr annotations carry no rStyle.
                        if (DocXUtils.IsFromTableOfContents(content))
                        {
                            CleanTableOfContentsHyperlinkStyle((Hyperlink)content);
                        }

                        ExtractProperties((WordprocessingML.Hyperlink)content);
                        
                    }
                    else if (DocXUtils.IsOfType(content, typeof(SmartTagRun)))
                    {
                        ExtractProperties((SmartTagRun)content);
                    }
                }
            }
        }

        /// <summary>
        /// Cascade paragraph properties on paragraph, run, hyperlink and smartTag.
        /// </summary>
        ///<param name="paraElement"> Input paragraph.</param>
        ///<param name="cache"> Inputparagraph properties.</param>
        public void CascadeParaProperties(Paragraph paraElement, ParagraphPr cache)
        {
            // The inherited values are laid into a fresh copy first and the paragraph's own values
            // on top of them; the cache passed in is only read.
            ParagraphPr cacheCopy = new ParagraphPr();
            cache.CopyPropertyTo(ref cacheCopy);

            ParagraphPr paraPr = paraElement.Annotation<ParagraphPr>();
            if (paraPr != null)
            {
                paraPr.CopyPropertyTo(ref cacheCopy);
            }
            // The merged result goes back into the paragraph's annotation. This overload does not
            // recurse, so paragraph properties stop at the paragraph.
            cacheCopy.CopyPropertyTo(ref paraPr);
        }

        /// <summary>
        /// Cascade run properties on paragraph, run, hyperlink and smartTag.
        /// </summary>
        ///<param name="paraElement"> Input paragraph.</param>
        ///<param name="cache"> Input paragraph properties.</param>
        public void CascadeRunProperties(Paragraph paraElement, RunPr cache)
        {
            // Order of precedence, lowest first: the inherited run properties, the run properties
            // of the paragraph's style, then whatever the paragraph properties apply; the merged
            // copy is what the child runs start from.
            RunPr cacheCopy = new RunPr(m_document);
            cache.CopyPropertyTo(ref cacheCopy);
            ParagraphPr paraPr = paraElement.Annotation<ParagraphPr>();
            if (paraPr.RunPropertiesFromStyle != null)
            {
                // Reads the ParagraphPr annotation that ExtractProperties attached.
                paraPr.RunPropertiesFromStyle.CopyPropertyTo(ref cacheCopy);
            }

            if (paraPr != null)
            {
                paraPr.CascadeRunProperties(cacheCopy);
            }

            // Recursive call to run, hyperlink and smartTag.
            for (int i = 0; i < paraElement.ChildElements.Count; i++)
            {
                OpenXmlElement content = paraElement.ChildElements[i];

                // Retrieve paragraph property
                if (!DocXUtils.IsOfType(content, typeof(ParagraphProperties)))
                {
                    // Runs, hyperlinks and custom XML runs get the merged copy; each run copies it
                    // again before applying its own values.
                    if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Run)))
                    {
                        CascadeRunProperties((WordprocessingML.Run)content, cacheCopy);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Hyperlink)))
                    {
                        CascadeRunProperties((WordprocessingML.Hyperlink)content, cacheCopy);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(SmartTagRun)))
                    {
                        CascadeRunProperties((SmartTagRun)content, cacheCopy);
                    }
                }
            }
        }

        /// <summary>
        /// Write paragraph.
        /// </summary>
        ///<param name="para">Input paragraph.</param>
        ///<param name="xmlWriter">Output xml writer.</param>
        ///<param name="lastParagraph">Last paragraph of the section. True suppresses the page break.</param>
        ///<param name="isFirstPageElement">This is the first element in the page. Suppress break. </param>
        public void WriteParagraph(Paragraph para, XmlWriter xmlWriter, bool lastParagraph = false, bool isFirstPageElement = false)
        {
            // Normally the annotation from the earlier passes is used; the fallback builds
            // properties straight from pPr for a paragraph that was never annotated.
            ParagraphPr paraPr = para.Annotation<ParagraphPr>();
            // No Annotation added. Use latest ParagraphProperties and use them to initialize.
            if (paraPr == null)
            {
                OpenXmlElement paraPrElem = DocXUtils.GetChildElement(
                    para, typeof(ParagraphProperties));

                if (paraPrElem == null)
                {
                    paraPr = new ParagraphPr(m_document);
                }
                else
                {
                    paraPr = new ParagraphPr(paraPrElem, m_document);
                }
            }

            // A paragraph marked as deleted writes nothing at all, not even its page-break-before.
            if (DocXUtils.CheckIfDeleted(paraPr))
            {
                return;
            }

            // Check if this paragraph is starting a new page.
            OpenXmlElement pageBreak = DocXUtils.GetChildElement(
                paraPr, typeof(PageBreakBefore));
            // A page-break-before becomes a break element in front of the para, except in the last
            // paragraph of a section or the first element of a section element, where the section
            // logic in WriteBody already starts the new page; a pageBreakBefore with an off value
            // writes nothing.
            if (pageBreak != null && !lastParagraph && !isFirstPageElement && DocXUtils.GetOnOffValue((OnOffType)pageBreak))
            {
                xmlWriter.WriteStartElement("break");
                xmlWriter.WriteAttributeString("type", "page");
                xmlWriter.WriteEndElement();
            }
            
            // Ignore writing paragraph if it is the last para and there are no elements
            if (lastParagraph && para.ChildElements.Count == 0)
            {
                // A section's last paragraph with no children, or only a pPr (often holding just
                // the sectPr), is not written, so a section end adds no blank line.
                return;
            }
            else if (lastParagraph && para.ChildElements.Count == 1)
            {
                OpenXmlElement childElement = para.ChildElements.FirstOrDefault();
                if(childElement is ParagraphProperties)
                    return;
            }

            // The paragraph's attributes come from the ParagraphPr annotation.
            xmlWriter.WriteStartElement("para");

            paraPr.WriteAttributes(xmlWriter);

            Run firstRun = para.GetFirstChild<Run>();
            Hyperlink firstHyperlink = para.GetFirstChild<Hyperlink>();

            // When the paragraph holds both a run and a hyperlink and its mark has run properties,
            // a single preserved space carrying those properties is written before the content.
            if (firstRun != null && firstHyperlink != null && paraPr.ParagraphMarkRunProperties != null)
            {
                // insert as the first element.
                xmlWriter.WriteStartElement("text");
                xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
                paraPr.WriteMarkRunProperties(xmlWriter);
                xmlWriter.WriteString(" ");
                xmlWriter.WriteEndElement();
            }

            // Children are written in document order; bookmark starts, runs, hyperlinks, custom
            // XML runs and simple fields produce output, and any other child, such as a bookmark
            // end, is skipped.
            foreach (OpenXmlElement para_child in para.ChildElements)
            {
                if (DocXUtils.IsOfType(para_child, typeof(BookmarkStart)))
                {
                    WriteBookmark((BookmarkStart)para_child, xmlWriter);
                }

                if (DocXUtils.IsOfType(para_child, typeof(WordprocessingML.Run)))
                {
                    // The last-paragraph flag is passed on to the run, so break handling can tell
                    // that the section logic closes the page.
                    WriteRun((WordprocessingML.Run)para_child, xmlWriter, lastParagraph);
                }
                else if (DocXUtils.IsOfType(para_child, typeof(WordprocessingML.Hyperlink)))
                {
                    WriteHyperlink((WordprocessingML.Hyperlink)para_child, xmlWriter);
                }
                else if (DocXUtils.IsOfType(para_child, typeof(SmartTagRun)))
                {
                    WriteSmartTagRun((SmartTagRun)para_child, xmlWriter);
                }
                else if (DocXUtils.IsOfType(para_child, typeof(SimpleField)))
                {
                    WriteSimpleField((SimpleField)para_child, xmlWriter);
                }
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Only direct child runs of the hyperlink are cleaned; their rStyle elements are removed,
        /// leaving the other run properties intact.
        /// </summary>
        private void CleanTableOfContentsHyperlinkStyle(Hyperlink hyperlink)
        {
            foreach (OpenXmlElement element in hyperlink.ChildElements)
            {
                if (DocXUtils.IsOfType(element, typeof(Run)))
                {
                    foreach (OpenXmlElement runChild in element.ChildElements)
                    {
                        if (DocXUtils.IsOfType(runChild, typeof(RunProperties)))
                        {
                            runChild.RemoveAllChildren<RunStyle>();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Expands style on paragraph properties.
        /// </summary>
        ///<param name="paraElement">Input paragraph.</param>
        public void ExpandStyle(Paragraph paraElement)
        {
            // Without an annotation a blank ParagraphPr is used, so the paragraph gets default
            // properties with no style to expand.
            ParagraphPr paraPr = paraElement.Annotation<ParagraphPr>();
            if (paraPr == null)
            {
                paraPr = new ParagraphPr(Document);
            }
            else
            {
                // Already annotated. use clone and apply table style.
                paraPr = new ParagraphPr(paraPr, Document);
            }

            paraPr.ExpandStyle();

            // Remove previous styles and replace them
            paraElement.RemoveAnnotations<ParagraphPr>();
            // The replacement needs the same paragraph back-reference that ExtractProperties set
            // on the original.
            paraPr.Paragraph = paraElement;
            paraElement.AddAnnotation(paraPr);

            // Recursive call to run, hyperlink and smartTag
            foreach (OpenXmlElement content in paraElement.ChildElements)
            {
                // Retrieve paragraph property
                if (!DocXUtils.IsOfType(content, typeof(Paragraph)))
                {
                    // Nested paragraphs are skipped by the filter above, unlike in
                    // ExtractProperties.
                    if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Run)))
                    {
                        ExpandStyle((WordprocessingML.Run)content);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Hyperlink)))
                    {
                        ExpandStyle((WordprocessingML.Hyperlink)content);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(SmartTagRun)))
                    {
                        ExpandStyle(content);
                    }
                }
            }
        }

        /// <summary>
        /// Write drawings of a paragraph (works for an anchor (w:framePr) paragraph)
        /// </summary>
        /// <param name="para">The docx paragraph</param>
        /// <param name="xmlWriter">The output XML document</param>
        private void WriteAbsoluteDrawings(Paragraph para, XmlWriter xmlWriter)
        {
            // Direct runs are written only when they hold an absolute drawing; runs inside any
            // other child, such as a hyperlink, are written without that filter.
            foreach (OpenXmlElement paraChild in para.ChildElements)
            {
                if (DocXUtils.IsOfType(paraChild, typeof(WordprocessingML.Run)))
                {
                    if (this.IsAbsoluteDrawing(paraChild))
                        WriteRun((WordprocessingML.Run)paraChild, xmlWriter, false);
                }
                else
                {
                    // The last-paragraph flag is false here, so page breaks in these runs are not
                    // suppressed.
                    foreach (WordprocessingML.Run run in paraChild.Descendants<WordprocessingML.Run>())
                    {
                        WriteRun(run, xmlWriter, false);
                    }
                }
            }
        }

        /// <summary>
        /// Check if the element is an absolute drawing
        /// </summary>
        /// <param name="child">The XML element to check</param>
        /// <returns>True if it is, False otherwise</returns>
        private bool IsAbsoluteDrawing(OpenXmlElement child)
        {
            // Checks the first shape, oval, rectangle, rounded rectangle, line and DrawingML
            // drawing in that order, and the first kind present decides; for a shape the position
            // must be absolute, for the other VML kinds anything but inline counts.
            var vmlShapes = child.Descendants<Vml.Shape>();
            if (vmlShapes.Count() != 0)
            {
                VMLShapeStyle shapeStyle = new VMLShapeStyle(vmlShapes.First().Style);
                shapeStyle.Parse();
                if (shapeStyle.Position != VMLShapeStylePosition.Absolute) // Absolute
                    return false;

                return true;
            }
            var vmlOval = child.Descendants<Vml.Oval>();
            if (vmlOval.Count() != 0)
            {
                VMLShapeStyle shapeStyle = new VMLShapeStyle(vmlOval.First().Style);
                if (shapeStyle.Position == VMLShapeStylePosition.Inline)
                    return false;

                return true;
            }
            var wordRectangle = child.Descendants<Vml.Rectangle>();
            if (wordRectangle.Count() != 0)
            {
                VMLShapeStyle shapeStyle = new VMLShapeStyle(wordRectangle.First().Style);
                shapeStyle.Parse();
                if (shapeStyle.Position == VMLShapeStylePosition.Inline)
                    return false;

                return true;
            }
            var wordRoundRect = child.Descendants<Vml.RoundRectangle>();
            if (wordRoundRect.Count() != 0)
            {
                VMLShapeStyle shapeStyle = new VMLShapeStyle(wordRoundRect.First().Style);
                shapeStyle.Parse();
                if (shapeStyle.Position == VMLShapeStylePosition.Inline)
                    return false;

                return true;
            }
            var line = child.Descendants<Vml.Line>();
            if (line.Count() != 0)
            {
                VMLShapeStyle lineShapeStyle = new VMLShapeStyle(line.First().Style);
                lineShapeStyle.Parse();
                if (lineShapeStyle.Position == VMLShapeStylePosition.Inline)
                    return false;

                return true;
            }
            // A DrawingML drawing counts only when its first child is an anchor; an inline drawing
            // does not.
            var drawing = child.Descendants<WordprocessingML.Drawing>();
            if (drawing.Count() != 0)
            {
                if (drawing.First().FirstChild is WP.Anchor)
                    return true;

                return false;
            }

            return false;
        }

        /// <summary>
        /// Cascade paragraph properties on run.
        /// </summary>
        ///<param name="runElement"> Input run.</param>
        ///<param name="props"> Input paragraph properties.</param>
        public void CascadeParaProperties(WordprocessingML.Run runElement, ParagraphPr props)
        {
        }

        /// <summary>
        /// Extracts properties from run element and assign them to the run.
        /// </summary>
        ///<param name="runElement">Input Run element.</param>
        public void ExtractProperties(WordprocessingML.Run runElement)
        {
            // Font names in the run's rPr are sanitized in place before the RunPr wrapper is
            // built, the same way as for the paragraph mark.
            OpenXmlElement runPrElem = DocXUtils.GetChildElement(
                runElement, "rPr");

            // An empty RunPr is attached when the run has no rPr, so every extracted run carries
            // an annotation.
            RunPr runProperties = new RunPr(m_document);

            if (runPrElem != null)
            {
                if (runPrElem.GetFirstChild<RunFonts>() != null)
                {
                    var runFonts = runPrElem.GetFirstChild<RunFonts>();
                    if (runFonts.EastAsia != null)
                        runFonts.EastAsia.Value = Utils.Sanitize(runFonts.EastAsia.Value,  InputFormat.Docx, Utils.SanitizeType.FontName);
                            
                    if (runFonts.Ascii != null)
                        runFonts.Ascii.Value = Utils.Sanitize(runFonts.Ascii.Value, InputFormat.Docx, Utils.SanitizeType.FontName);

                    if (runFonts.HighAnsi != null)
                        runFonts.HighAnsi.Value = Utils.Sanitize(runFonts.HighAnsi.Value, InputFormat.Docx, Utils.SanitizeType.FontName);

                    // Override runFonts on the first child of runProperties and then append
                    runPrElem.RemoveChild(
                        runPrElem.GetFirstChild<RunFonts>()
                    );

                    runPrElem.AppendChild(runFonts);
                }
                runProperties = new RunPr(runPrElem, m_document);
            }

            // The annotation is read by ExpandStyle(Run) and the run cascade.
            runElement.AddAnnotation(runProperties);
        }

        /// <summary>
        /// Extracts properties from the hyerlink.
        /// </summary>
        ///<param name="hyperlink"> Input hyerlink element.</param>
        public void ExtractProperties(Hyperlink hyperlink)
        {
            // Nested hyperlinks recurse; runs are annotated; other children are skipped.
            foreach (OpenXmlElement hyperChild in hyperlink.ChildElements)
            {
                if (DocXUtils.IsOfType(hyperChild, typeof(WordprocessingML.Hyperlink)))
                {
                    ExtractProperties((WordprocessingML.Hyperlink)hyperChild);
                }
                else if (DocXUtils.IsOfType(hyperChild, typeof(WordprocessingML.Run)))
                {
                    ExtractProperties((WordprocessingML.Run)hyperChild);
                }
            }
        }

        /// <summary>
        /// Extracts properties from smartTag element.
        /// </summary>
        ///<param name="smartTag">Input smartTag element.</param>
        public void ExtractProperties(SmartTagRun smartTag)
        {
            foreach (OpenXmlElement smartTagRunChild in smartTag.ChildElements)
            {

                if (DocXUtils.IsOfType(smartTagRunChild, typeof(SmartTagRun)))
                {
                    ExtractProperties(smartTagRunChild);
                }
                else if (DocXUtils.IsOfType(smartTagRunChild, typeof(WordprocessingML.Run)))
                {
                    ExtractProperties((WordprocessingML.Run)smartTagRunChild);
                }
            }
        }

        /// <summary>
        /// Expand the style of the run.
        /// </summary>
        ///<param name="runElement">Input run.</param>
        public void ExpandStyle(WordprocessingML.Run runElement)
        {
            // A run that was never extracted gets a blank RunPr here, so after this call every
            // expanded run has an annotation.
            RunPr runPr = runElement.Annotation<RunPr>();
            if (runPr == null)
            {
                runPr = new RunPr(m_document);
            }

            // The expanded wrapper replaces the old annotation, so later passes see only one
            // RunPr.
            runPr.ExpandStyle(m_document);
            // Remove previous styles and replace them
            runElement.RemoveAnnotations<RunPr>();
            runElement.AddAnnotation(runPr);

            // Convert VML shapes into DML shapes
            var picture = runElement.GetFirstChild<WordprocessingML.Picture>();
            // Only the first VML group directly under the run's pict is examined.
            if (picture != null && picture.GetFirstChild<Vml.Group>() != null)
            {
                Vml.Group vmlGroup = picture.GetFirstChild<Vml.Group>();
                // A group that declares shapetypes only feeds the cache; the first definition seen
                // for an id is kept and later duplicates are ignored.
                if (vmlGroup.GetFirstChild<Vml.Shapetype>() != null)
                {
                    foreach (Vml.Shapetype type in vmlGroup.ChildElements.OfType<Vml.Shapetype>())
                    {
                        if (m_ShapeTypes == null || !m_ShapeTypes.ContainsKey(type.Id))
                        {
                            m_ShapeTypes.Add(type.Id, type);
                        }
                    }
                }
                else if (m_ShapeTypes.Count != 0 && vmlGroup.GetFirstChild<Vml.Shape>() != null)
                {
                    // A group without shapetypes gets, right after each shape whose type refers to
                    // a cached id, a deep copy of that definition, so RetrieveShapeType later
                    // finds it among the group's own children. Each call inserts another copy, so
                    // this pass must run once per run.
                    foreach (Vml.Shape shape in vmlGroup.ChildElements.OfType<Vml.Shape>())
                    {
                        if (shape.Type != null)
                        {
                            // The first character of the reference is dropped before the lookup; a
                            // type of "#t1" looks up the id "t1".
                            if (m_ShapeTypes.ContainsKey(shape.Type.ToString().Substring(1)))
                            {
                                Vml.Shapetype s = new Vml.Shapetype();
                                m_ShapeTypes.TryGetValue(shape.Type.ToString().Substring(1), out s);
                                vmlGroup.InsertAfter(s.CloneNode(true), shape);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expand the style of the hyperlink.
        /// </summary>
        /// <param name="hyperlink">Input hyperlink.</param>
        public void ExpandStyle(WordprocessingML.Hyperlink hyperlink)
        {
            // Hyperlinks add no properties of their own; their nested hyperlinks and runs are
            // expanded.
            foreach (OpenXmlElement child in hyperlink.ChildElements)
            {
                if (DocXUtils.IsOfType(child, typeof(WordprocessingML.Hyperlink)))
                {
                    ExpandStyle((WordprocessingML.Hyperlink)child);
                }
                else if (DocXUtils.IsOfType(child, typeof(WordprocessingML.Run)))
                {
                    ExpandStyle((WordprocessingML.Run)child);
                }
            }
        }

        /// <summary>
        /// Expand the style of the smartTag.
        /// </summary>
        ///<param name="smartTag">Input smartTag.</param>
        public void ExpandStyle(SmartTagRun smartTag)
        {
            foreach (OpenXmlElement child in smartTag.ChildElements)
            {

                if (DocXUtils.IsOfType(child, typeof(SmartTagRun)))
                {
                    ExpandStyle(child);
                }
                else if (DocXUtils.IsOfType(child, typeof(WordprocessingML.Run)))
                {
                    ExpandStyle((WordprocessingML.Run)child);
                }
            }
        }

        /// <summary>
        /// Cascade run properties from run, hyperlink and smartTag.
        /// </summary>
        ///<param name="runElement">Input run.</param>
        ///<param name="props">Run properties cache.</param>
        public void CascadeRunProperties(WordprocessingML.Run runElement, RunPr props)
        {
            // The inherited values go into a fresh copy and the run's own values on top; the
            // merged copy is written back into the run's annotation.
            RunPr cacheCopy = new RunPr(m_document);
            props.CopyPropertyTo(ref cacheCopy);

            RunPr runProperties = runElement.Annotation<RunPr>();
            if (runProperties != null)
            {
                runProperties.CopyPropertyTo(ref cacheCopy);
                // A run without an annotation is left untouched.
                cacheCopy.CopyPropertyTo(ref runProperties);
            }
        }

        /// <summary>
        /// Cascade run properties from run, hyperlink and smartTag.
        /// </summary>
        ///<param name="hyperlinkElement">Input hyperlink.</param>
        ///<param name="props">Run properties cache.</param>
        public void CascadeRunProperties(Hyperlink hyperlinkElement, RunPr props)
        {
            // The cache is passed on unchanged, so runs inside a hyperlink inherit exactly what
            // the hyperlink's parent passed down.
            foreach (OpenXmlElement child in hyperlinkElement.ChildElements)
            {
                if (DocXUtils.IsOfType(child, typeof(WordprocessingML.Hyperlink)))
                {
                    CascadeRunProperties((WordprocessingML.Hyperlink)child, props);
                }
                else if (DocXUtils.IsOfType(child, typeof(WordprocessingML.Run)))
                {
                    CascadeRunProperties((WordprocessingML.Run)child, props);
                }
            }
        }
        /// <summary>
        /// Cascade run properties from run, hyperlink and smartTag.
        /// </summary>
        ///<param name="smartTag">Input smartTag element.</param>
        ///<param name="props">Run properties cache.</param>
        public void CascadeRunProperties(SmartTagRun smartTag, RunPr props)
        {
            // Nested custom XML runs recurse through this overload and runs get the cache
            // unchanged.
            foreach (OpenXmlElement smartTagRunChild in smartTag.ChildElements)
            {
                if (DocXUtils.IsOfType(smartTagRunChild, typeof(SmartTagRun)))
                {
                    CascadeRunProperties((SmartTagRun)smartTagRunChild, props);
                }
                else if (DocXUtils.IsOfType(smartTagRunChild, typeof(WordprocessingML.Run)))
                {
                    CascadeRunProperties((WordprocessingML.Run)smartTagRunChild, props);
                }
            }
        }

        /// <summary>
        /// Reads the reader to its end; for each drawing-attributes element, its attributes are
        /// copied onto the element currently open on xmlWriter, so this must be called before that
        /// element gets any content.
        /// </summary>
        private void WriteDrawingAttributes(XmlWriter xmlWriter, XmlReader reader)
        {
            while (!reader.EOF)
            {
                // Read a node
                reader.Read();
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        bool isEmptyElement = reader.IsEmptyElement;
                        // Elements with other names are read past without effect.
                        if (reader.LocalName == "drawing-attributes")
                        {
                            Dictionary<string, string> attrOrder = new Dictionary<string, string>(10);
                            // Read the attributes
                            if (reader.HasAttributes)
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    attrOrder[reader.Name] = reader.Value;
                                }
                            }
                            // Attributes are collected into a dictionary before writing; within
                            // one element names are unique, so each is written once.
                            foreach (KeyValuePair<string, string> kv in attrOrder)
                            {
                                xmlWriter.WriteAttributeString(kv.Key, kv.Value);
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        break;

                }
            }
        }

        /// <summary>
        /// True only for a w:pict element that holds a VML group at any depth.
        /// </summary>
        private bool PictureContainsAGroup(OpenXmlElement picture)
        {
            if (!DocXUtils.IsOfType(picture, typeof(WordprocessingML.Picture)))
                return false;

            if (picture.Descendants<Vml.Group>().Count() == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Climbs from the group's parent and remembers the last group passed, stopping at a pict,
        /// an embedded object, a background or the root. With pict &gt; A &gt; B, calling this with
        /// B returns A; a group with no group above it is returned itself.
        /// </summary>
        private Vml.Group GetTopMostGroup(Vml.Group group)
        {
            OpenXmlElement parent = group.Parent;
            // Go up through the tree till you encounter another group
            bool settingLoop = true;
            while (settingLoop)
            {
                Type t = parent.GetType();
                if (t == typeof(Vml.Group)) group = (Vml.Group)parent;

                if (t == typeof(WordprocessingML.Picture)
                    || t == typeof(EmbeddedObject)
                    || t == typeof(Vml.Background) || parent.Parent == null)
                {
                    settingLoop = false;
                }
                else
                {
                    parent = parent.Parent;
                }
            }
            return group;
        }

        /// <summary>
        /// Opens the drawing element for a VML group and writes its position, size, rotation,
        /// flips, z-index and wrap; WriteGroupEnd closes it after the group's children are drawn.
        /// </summary>
        private void WriteGroupBegin(Vml.Group group, XmlWriter xmlWriter)
        {
            VMLShapeStyle groupStyle = new VMLShapeStyle(group.Style);
            groupStyle.Parse();
            // Text wrapping is read from the group's own children, which the caller keeps in its
            // trimmed copies.
            groupStyle.ParseTextWrap(group);

            // Take care of nested groups
            float scaleX = 1.0f;
            float scaleY = 1.0f;
            // Every enclosing group contributes its scale factors, taken from its bounding box and
            // style, and they are multiplied together. Factors of 0.5 and 0.8 give 0.4, so a
            // margin-left of 100 becomes 40.
            foreach (var parent in group.Ancestors<Vml.Group>())
            {
                RectangleF boundingBox = DrawingUtil.GroupBoundingBox(parent);
                VMLShapeStyle parentStyle = new VMLShapeStyle(parent.Style);
                parentStyle.Parse();
                RectangleF scaleValues = DrawingUtil.GetScaleValues(boundingBox, parentStyle);

                scaleX *= scaleValues.Width;
                scaleY *= scaleValues.Height;
            }

            // Adjust the position
            groupStyle.MarginLeft *= scaleX;
            // Position and size are scaled into the coordinates of the outermost group before
            // anything is written.
            groupStyle.MarginTop *= scaleY;
            groupStyle.Width *= scaleX;
            groupStyle.Height *= scaleY;

            // Set when the group is positioned relative to character horizontally and line
            // vertically; such a group is written with pos inline instead of absolute.
            bool isHorizontalCenter = false;

            // Opened here and closed by WriteGroupEnd; WriteVmlElement calls the two under the
            // same test so they stay paired.
            xmlWriter.WriteStartElement("drawing");

            if (groupStyle == null) return;
            if (groupStyle.PositionAttributes.ContainsKey("h-relative-to") &&
                groupStyle.PositionAttributes.ContainsKey("v-relative-to")
                && groupStyle.PositionAttributes["h-relative-to"] == "char"
                && groupStyle.PositionAttributes["v-relative-to"] == "line")
            {
                isHorizontalCenter = true;
            }

            // With exactly one flip the rotation sign is inverted; with both flips or none it is
            // kept. An angle of 30 with flipX only is written as rot -30.
            if (groupStyle.Angle != 0)
            {
                if (groupStyle.FlipX && !groupStyle.FlipY)
                {
                    groupStyle.Angle = -groupStyle.Angle;
                }
                else if (groupStyle.FlipY && !groupStyle.FlipX)
                {
                    groupStyle.Angle = -groupStyle.Angle;
                }
            }

            xmlWriter.WriteAttributeString("x", groupStyle.MarginLeft.ToString());
            xmlWriter.WriteAttributeString("y", groupStyle.MarginTop.ToString());
            // Size and center are written only when both dimensions are positive; the center is
            // half the size, relative to the group's own box.
            if (groupStyle.Width > 0 && groupStyle.Height > 0)
            {
                xmlWriter.WriteAttributeString("width", groupStyle.Width.ToString());
                xmlWriter.WriteAttributeString("height", groupStyle.Height.ToString());
                xmlWriter.WriteAttributeString("center-x", (groupStyle.Width / 2).ToString());
                xmlWriter.WriteAttributeString("center-y", (groupStyle.Height / 2).ToString());
            }

            if (groupStyle.Angle != 0)
            {
                xmlWriter.WriteAttributeString("rot", groupStyle.Angle.ToString());
            }

            // Flip attributes appear only when set, with the value "true".
            if (groupStyle.FlipX)
            {
                string flipXValue = groupStyle.FlipX.ToString().ToLower();
                xmlWriter.WriteAttributeString("flipX", flipXValue);
            }

            if (groupStyle.FlipY)
            {
                string flipYValue = groupStyle.FlipY.ToString().ToLower();
                xmlWriter.WriteAttributeString("flipY", flipYValue);
            }

            // The z-index is written for every group, whether or not the style set it.
            xmlWriter.WriteAttributeString("z-index", groupStyle.ZIndex.ToString());
            if (isHorizontalCenter)
            {
                xmlWriter.WriteAttributeString("pos", "inline");
            }
            else
            {
                xmlWriter.WriteAttributeString("pos", "absolute");
            }
            // Only top-and-bottom and square wrapping produce a wrap attribute; other wrapping
            // kinds write none.
            if (groupStyle.ActualPosition == VMLShapeStylePosition.TopAndBottom)
            {
                xmlWriter.WriteAttributeString("wrap", "top-and-bottom");
            }
            if (groupStyle.ActualPosition == VMLShapeStylePosition.Square)
            {
                xmlWriter.WriteAttributeString("wrap", "square");
            }

            if (groupStyle.PositionAttributes != null)
            {
                foreach (KeyValuePair<string, string> kv in groupStyle.PositionAttributes)
                {
                    xmlWriter.WriteAttributeString(kv.Key, kv.Value);
                }
            }
        }

        /// <summary>
        /// Draws a VML element one child at a time: each child is cloned into elemToWrite, a
        /// scratch container that mirrors the chain of enclosing groups, and that chain is drawn on
        /// its own before the scratch is emptied for the next child.
        /// </summary>
        private void WriteVmlElement(OpenXmlElement elem, OpenXmlElement elemToWrite, XmlWriter xmlWriter)
        {
            if (elem is Vml.Group)
            {
                WriteGroupBegin((Vml.Group)elem, xmlWriter);
            }

            foreach (OpenXmlElement child in elem.ChildElements)
            {
                // Shapetypes are not drawn by themselves; the one a shape references is attached
                // next to that shape below.
                if (child is Vml.Shapetype)
                {
                    continue;
                }
                else if (child is Vml.Shape)
                {
                    // The shape's type reference is looked up among the children of the element
                    // being drawn, where ExpandStyle(Run) may have inserted a copy.
                    Vml.Shape shape = (Vml.Shape)child;
                    // Retrieve shape type reference
                    string shapeType = shape.Type;

                    // Clone the nodes
                    elemToWrite.AppendChild((Vml.Shape)shape.Clone());

                    // Attach the vml shape type
                    Vml.Shapetype vmlShapeType = RetrieveShapeType(elem.ChildElements, shapeType);
                    // A shape whose type is not found is drawn without a definition.
                    if (vmlShapeType != null)
                    {
                        // Attach
                        elemToWrite.AppendChild((Vml.Shapetype)vmlShapeType.Clone());
                    }

                    // Clone of parent subtree (and its ancestors) and attach it to the same parent
                    // as original node (necessary for correct scaling of vml objects with wp:extent element)
                    var parent = GetTopParentOf(child);
                    // A clone of the scratch's ancestor chain is attached to the root of the
                    // original tree, so the converter sees it in the same document context, which
                    // it needs to scale VML objects with wp:extent. The clone stays attached to
                    // that root after drawing.
                    var parentClone = (OpenXmlElement)DocXUtils.GetFirstAncestor(elemToWrite).Clone();
                    parent.AppendChild(parentClone);
                    

                    ConvertAndDraw(xmlWriter, parentClone);

                    // Emptying the scratch lets the next child be drawn alone.
                    elemToWrite.RemoveAllChildren();
                }
                // Nested group
                else if (child is Vml.Group)
                {
                    // Assign the child to this clone
                    Vml.Group nestedGroup = (Vml.Group)child.Clone();
                    // Remove the children that are not text-wrap
                    foreach (var child_child in nestedGroup.ChildElements.Where(x => !(x is DocumentFormat.OpenXml.Vml.Wordprocessing.TextWrap)).ToList())
                    {
                        // Only text-wrap children are kept in the copy, leaving an empty group
                        // shell with its attributes that the recursion fills one child at a time.
                        nestedGroup.RemoveChild(child_child);
                    }
                    elemToWrite.AppendChild(nestedGroup);

                    // Recursive call
                    WriteVmlElement(child, elemToWrite.LastChild, xmlWriter);
                    // After the nested group is drawn its shell is removed, so the scratch holds
                    // no groups for the following siblings.
                    elemToWrite.RemoveAllChildren<Vml.Group>();
                }
                else
                {
                    // Any other child, such as an oval or rectangle, is drawn the same way as a
                    // shape but without a shapetype.
                    elemToWrite.AppendChild(child.CloneNode(true));

                    var parent = GetTopParentOf(child);
                    var parentClone = (OpenXmlElement)DocXUtils.GetFirstAncestor(elemToWrite).Clone();
                    parent.AppendChild(parentClone);

                    ConvertAndDraw(xmlWriter, parentClone);
                    elemToWrite.RemoveAllChildren();
                }
            }

            // Closes the drawing element that WriteGroupBegin opened for this group.
            if (elem is Vml.Group)
            {
                WriteGroupEnd(xmlWriter);
            }
        }

        /// <summary>
        /// Gets the top parent of a child element
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        private static OpenXmlElement GetTopParentOf(OpenXmlElement child)
        {
            // Returns null for null and the element itself when it has no parent.
            if (child == null)
            {
                return null;
            }

            OpenXmlElement node = child;
            while (node.Parent != null)
            {
                node = node.Parent;
            }

            return node;
        }

        /// <summary>
        /// Closes the drawing element opened by WriteGroupBegin.
        /// </summary>
        private static void WriteGroupEnd(XmlWriter xmlWriter)
        {
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// A begin fldChar opens the field state and an end closes it; separate and any other value
        /// leave it unchanged.
        /// </summary>
        private void OpenOrCloseField(DocumentFormat.OpenXml.OpenXmlAttribute fieldCharTypeAttr)
        {
            // GetAttribute returns the default attribute value when no attribute matches, so a
            // missing fldCharType changes nothing.
            if (fieldCharTypeAttr != default(DocumentFormat.OpenXml.OpenXmlAttribute))
            {
                if (fieldCharTypeAttr.Value == "begin")
                {
                    FieldCh.IsOpened = true;
                }
                else if (fieldCharTypeAttr.Value == "end")
                {
                    FieldCh.IsOpened = false;
                }
            }
        }

        /// <summary>
        /// Matches by local name only, in any namespace, and returns the first match or the default
        /// value.
        /// </summary>
        private DocumentFormat.OpenXml.OpenXmlAttribute GetAttribute(OpenXmlElement runChild, string attributeName)
        {
            return runChild.GetAttributes().FirstOrDefault(attr => attr.LocalName.Equals(attributeName));
        }

        private bool IsDrawingMlOrVmlPicture(OpenXmlElement runChild)
        {
            return
                DocXUtils.IsOfType(runChild, typeof(WordprocessingML.Drawing)) ||
                DocXUtils.IsOfType(runChild, typeof(WordprocessingML.Picture));
        }
        
        /// <summary>
        /// Converts and draw the drawing elements
        /// </summary>
        /// <param name="xmlWriter"></param>
        /// <param name="runChild"></param>
        private void ConvertAndDraw(XmlWriter xmlWriter, OpenXmlElement runChild)
        {
            // Any exception from conversion or drawing is reported and swallowed, so one failed
            // drawing does not stop the document; whatever Draw had already written stays in the
            // output.
            try
            {
                DrawingConverter drawConverter = DrawingConverter.Create(runChild, this);
                DrawingData grpDrawing = drawConverter.Convert();
                drawConverter.Draw(xmlWriter, grpDrawing);
            }
            catch (Exception e)
            {
                ErrorHandler.ReportError(e);
            }
        }

        /// <summary>
        /// With a positional tab, its alignment and leader are written into posInfo separated by a
        /// colon.
        /// </summary>
        private static void WriteTab(XmlWriter xmlWriter, PositionalTab positionalTab = null)
        {
            xmlWriter.WriteStartElement("tab");
            if (positionalTab != null)
            {
                xmlWriter.WriteAttributeString("posInfo", string.Format("{0}:{1}", positionalTab.Alignment, positionalTab.Leader));
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Null writes nothing.
        /// </summary>
        private void WriteBreak(XmlWriter xmlWriter, Break br, bool lastParagraph = false)
        {
            if (br == null)
                return;

            // A break with no type attribute is handled as a text-wrapping break, which is the
            // schema's default.
            BreakValues breakType = br.Type != null ? br.Type.Value : BreakValues.TextWrapping;
            switch (breakType)
            {
                case BreakValues.Page:
                    // A page break in the last paragraph of a section is dropped, because
                    // WriteBody already closes the page there.
                    if (!lastParagraph)
                    {
                        xmlWriter.WriteStartElement("break");
                        xmlWriter.WriteAttributeString("type", "page");
                        xmlWriter.WriteEndElement();
                    }
                    break;

                case BreakValues.TextWrapping:
                // Column breaks are written as line breaks.
                case BreakValues.Column:
                    xmlWriter.WriteStartElement("break");
                    xmlWriter.WriteAttributeString("type", "line");
                    xmlWriter.WriteEndElement();
                    break;

                // Any other type is reported and nothing is written for it.
                default:
                    ErrorHandler.ReportError(new NotSupportedException("Unsupported break option: " + breakType.ToString()));
                    break;
            }
        }

        /// <summary>
        /// The text element is written in every case; when the char value does not parse or is out
        /// of range it stays empty.
        /// </summary>
        private void WriteSymbol(XmlWriter xmlWriter, SymbolChar symbol)
        {
            xmlWriter.WriteStartElement("text");
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
            int code;
            // The char value is parsed as hexadecimal without a prefix, so "F041" gives 0xF041,
            // which is within 0xFFFF and not a surrogate and is written as a single character
            // entity. A value such as "FFFFFFFF" parses as -1 and writes nothing.
            if (symbol.Char != null
                && int.TryParse(symbol.Char.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
            {
                // Values in the surrogate range D800 to DFFF are not written.
                if (code >= 0 && code <= 0xFFFF && !char.IsSurrogate((char)code))
                {
                    xmlWriter.WriteCharEntity((char)code);
                }
                else if (code > 0xFFFF && code <= 0x10FFFF)
                {
                    // A code point above 0xFFFF becomes a UTF-16 pair; XmlWriter takes the low
                    // surrogate first, hence pair[1] before pair[0]. 0x1F600 gives D83D and DE00
                    // and is written as one entity.
                    string pair = char.ConvertFromUtf32(code);
                    xmlWriter.WriteSurrogateCharEntity(pair[1], pair[0]);
                }
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Retrieves the VML shape type from the given element children
        /// </summary>
        /// <param name="openXmlElementList">The element children to explore</param>
        /// <param name="typeRef">The type reference</param>
        /// <returns>The found ShapeType element, null if not found</returns>
        private Vml.Shapetype RetrieveShapeType(OpenXmlElementList openXmlElementList, string typeRef)
        {
            // A shape with no type reference gets no definition.
            if (String.IsNullOrEmpty(typeRef))
            {
                return null;
            }

            foreach (OpenXmlElement child in openXmlElementList)
            {
                // Matching is by substring, so the first shapetype whose id occurs anywhere in the
                // reference is returned; "#t1" matches id "t1".
                if (child is Vml.Shapetype && typeRef.Contains(((Vml.Shapetype)child).Id))
                {
                    return (Vml.Shapetype)child;
                }
            }

            return null;
        }

        /// <summary>
        /// Handle ole object.
        /// </summary>
        /// <param name="oleObj">Input oleObj object.</param>
        public void HandleOleObj(Office.OleObject oleObj)
        {
            // Only looks up and logs the content type of the OLE object's target part; nothing is
            // written to the output in any branch.
            if (oleObj != null)
            {
                string id = oleObj.Id;
                OpenXmlPart parentPart = OOXmlUtil.GetPart((OpenXmlPartRootElement)DocXUtils.GetFirstAncestor(oleObj));

                String contentType = "";

                // The object's relationship id is looked up among the child parts of the part
                // holding the object; when none matches, the content type stays empty and the
                // generic message is logged.
                foreach (IdPartPair idPart in parentPart.Parts)
                {
                    if (idPart.RelationshipId == id)
                    {
                        contentType = idPart.OpenXmlPart.ContentType;
                        var uri = idPart.OpenXmlPart.Uri.ToString();
                        break;
                    }
                }
                // This shows where information about charts embedded in docxs is found.
                if (contentType.Length > 0)
                {
                    Logger.Debug("Found OLE object of type: " + contentType);
                    // An Excel content type returns early after its own log message.
                    if (contentType.Equals("application/vnd.ms-excel"))
                    {
                        Logger.Debug("Found possible embedded chart");
                        return;
                    }
                }
                else
                {
                    Logger.Debug("OLE object found");
                }

            }
        }

        private static OpenXmlElement GetBaseParent(OpenXmlElement element)
        {
            OpenXmlElement node = element;
            while (node.Parent != null)
            {
                node = node.Parent;
            }

            return node;
        }

        /// <summary>
        /// Null writes nothing.
        /// </summary>
        public void WriteText(Text text, XmlWriter xmlWriter)
        {
            if (text == null)
                return;

            xmlWriter.WriteStartElement("text");

            // An enclosing hyperlink takes priority over any open field; its attributes come from
            // WriteHyperlinkAttributes.
            OpenXmlElement fieldTextContainer = DocXUtils.GetFirstAncestor(text, typeof(Hyperlink));
            if (DocXUtils.IsOfType(fieldTextContainer, typeof(Hyperlink)))
            {
                WriteHyperlinkAttributes(text, xmlWriter, fieldTextContainer);
            }
            else if (FieldCh.IsOpened)
            {
                // The instruction is compared as stored, without trimming, so one that starts with
                // a space matches none of these prefixes. HYPERLINK and REF instructions write an
                // href, PAGE writes a page-number field, and PAGEREF is excluded because it also
                // starts with PAGE.
                if (FieldCh.InstrText.StartsWith("HYPERLINK") || FieldCh.InstrText.StartsWith("REF")) // e.g. w:instr HYPERLINK www.google.com
                {
                    WriteFieldDefinedHyperlink(xmlWriter);
                }
                else if (FieldCh.InstrText.StartsWith("PAGE") && !FieldCh.InstrText.StartsWith("PAGEREF")) // e.g. w:instrText PAGE
                {
                    xmlWriter.WriteAttributeString("field", "PAGE");
                }
                else if (FieldCh.InstrText.StartsWith("NUMPAGES")) // e.g. w:instrText NUMPAGES
                {
                    xmlWriter.WriteAttributeString("field", "NUMPAGES");
                }
            }

            // xml:space preserve keeps leading and trailing spaces of the run text.
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
            xmlWriter.WriteString(text.Text);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Builds the href for a field instruction. For HYPERLINK \l "bm1" \h the quoted text gives
        /// "bm1", the \l switch marks it internal, and it is written as an internal target. For REF
        /// bm1 \h there are no quotes, so the first token after the name longer than two characters
        /// and not starting with a backslash, "bm1", is taken, and REF makes it internal.
        /// </summary>
        private void WriteFieldDefinedHyperlink(XmlWriter xmlWriter)
        {
            string location = string.Empty;
            bool isInternalReference = false;
            // sample fieldDef: HYPERLINK \l "_Toc189582768" \h
            string fieldText = FieldCh.InstrText;

            // REF fields are assumed local by default
            if (fieldText.StartsWith("REF"))
            {
                // REF points at a bookmark in the same document, so it is internal even without
                // \l.
                isInternalReference = true;
            }

            // Check if any quotations found, and if yes , extract location from left quatation to right quatation
            if (fieldText.Contains("\""))
            {
                // Returns the text between the first two double quotes, or an empty string when
                // there is only one quote.
                location = ExtractLocationWithQuotations(fieldText);
            }

            // Split the string and assign the location and "isInternalReference" variable with the splitted text
            string[] split = fieldText.Split(' ');
            if (split.Length > 1)
            {
                for (int i = 1; i < split.Length; i++)
                {
                    string cur = split[i];
                    // Only used when no quoted location was found; empty tokens from repeated
                    // spaces and tokens of two characters or fewer are never taken, so REF ab
                    // writes no href.
                    if (string.IsNullOrEmpty(location) && cur.Length > 2 && !cur.StartsWith(@"\"))
                    {
                        location = cur;
                    }

                    if (cur.Equals(@"\l"))
                    {
                        isInternalReference = true;
                    }
                }
            }

            // Without a location no href is written and nothing is registered.
            if (!string.IsNullOrEmpty(location))
            {
                if (isInternalReference)
                {
                    WriteAsInternalTarget(xmlWriter, location);
                }
                else
                {
                    WriteAsExternalTarget(xmlWriter, location);
                }
            }
        }

        /// <summary>
        /// Only well-formed absolute URIs are written as external links; well-formed relative ones
        /// such as "report.pdf", and strings that are not well-formed URIs at all, are written as
        /// local paths.
        /// </summary>
        private void WriteAsExternalTarget(XmlWriter xmlWriter, string location)
        {
            // Full path URI
            if (Uri.IsWellFormedUriString(location, UriKind.RelativeOrAbsolute))
            {
                // Network shared relative path (without quotations & href text): //shared/publicReport.pdf
                if (Uri.IsWellFormedUriString(location, UriKind.Relative))
                {
                    WriteAsLocalPath(xmlWriter, location);
                }
                else
                {
                    WriteAsAbsoluteUri(xmlWriter, location);
                }
            }
            else // Local computer path: "c:\PublicReport.pdf" or "MangerReport.pdf"
            {
                WriteAsLocalPath(xmlWriter, location);
            }
        }

        /// <summary>
        /// For X "ab" Y the first quote is at 2 and the second at 5, so Substring(3, 2) returns
        /// "ab".
        /// </summary>
        string ExtractLocationWithQuotations(string fieldText)
        {
            string extractedLocation = string.Empty;
            int firstQuatationPosition = fieldText.IndexOf('\"');

            // If has first quatation 
            if (firstQuatationPosition != -1)
            {
                int secondQuatationPosition = fieldText.IndexOf('\"', firstQuatationPosition + 1);

                // If has second quatation
                if (secondQuatationPosition != -1)
                {
                    extractedLocation = fieldText.Substring(firstQuatationPosition + 1, (secondQuatationPosition - firstQuatationPosition - 1));
                }
            }

            // Eliminate the location and quatations from field text e.g. " total \f c"
            EliminateTheLocationFromField(fieldText, firstQuatationPosition);

            return extractedLocation;
        }

        void EliminateTheLocationFromField(string fieldText, int startPos)
        {
            fieldText = fieldText.Substring(0, startPos);
        }

        /// <summary>
        /// The id and name attributes are written only when non-empty; the bookmark element itself
        /// is always written.
        /// </summary>
        private void WriteBookmark(BookmarkStart bookmark, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("bookmark");
            if (!string.IsNullOrEmpty(bookmark.Id))
            {
                xmlWriter.WriteAttributeString("id", bookmark.Id);
            }
            
            if (!string.IsNullOrEmpty(bookmark.Name))
            {
                xmlWriter.WriteAttributeString("name", bookmark.Name);
            }
            
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Resolves the hyperlink's r:id through the relationships of the part that holds the text,
        /// so text in a header uses the header part's relationships.
        /// </summary>
        private void WriteHyperlinkAttributes(Text text, XmlWriter xmlWriter, OpenXmlElement hyperlink)
        {
            OpenXmlPart parentPart = OOXmlUtil.GetPart((OpenXmlPartRootElement)DocXUtils.GetFirstAncestor(text));
            DocumentFormat.OpenXml.OpenXmlAttribute attrId = hyperlink.GetAttributes().FirstOrDefault(attr => attr.LocalName == "id");
            DocumentFormat.OpenXml.OpenXmlAttribute attrAnchor = hyperlink.GetAttributes().FirstOrDefault(attr => attr.LocalName == "anchor");

            // The id is checked before the anchor, so when both are present the anchor is not
            // used.
            if (attrId != default(DocumentFormat.OpenXml.OpenXmlAttribute))
            {
                string referenceId = attrId.Value;
                HyperlinkRelationship hyperlinkRelationship =
                    parentPart.HyperlinkRelationships.FirstOrDefault((HyperlinkRelationship relationship) => relationship.Id == referenceId);

                // Only external relationships produce an href; an id that resolves to nothing or
                // to an internal relationship writes no attribute.
                if (hyperlinkRelationship != null && hyperlinkRelationship.IsExternal)
                {
                    WriteExternalUri(xmlWriter, hyperlinkRelationship);
                }
            }
            else if (attrAnchor != default(DocumentFormat.OpenXml.OpenXmlAttribute))
            {
                // An anchor points at a bookmark in the same document.
                string anchor = attrAnchor.Value;
                WriteAsInternalTarget(xmlWriter, anchor);
            }
        }

        /// <summary>
        /// The href is registered with a "|internal" suffix; anchor "bm1" is stored as
        /// "bm1|internal".
        /// </summary>
        private void WriteAsInternalTarget(XmlWriter xmlWriter, string anchor)
        {
            xmlWriter.WriteAttributeString("href", anchor);
            m_docxResourceHandler.AddHyperlink(anchor + "|" + "internal");
        }

        private void WriteExternalUri(XmlWriter xmlWriter, HyperlinkRelationship hyperlinkRelationship)
        {
            // Absolute URIs are written in their normalized escaped form, relative ones as
            // originally written, and any exception while reading the URI falls back to "#".
            string absolutePath;
            try
            {
                if (hyperlinkRelationship.Uri.IsAbsoluteUri)
                {
                    absolutePath = hyperlinkRelationship.Uri.AbsoluteUri;
                }
                else
                {
                    absolutePath = hyperlinkRelationship.Uri.OriginalString;
                }
            }
            catch (Exception)
            {
                absolutePath = "#";
            }

            xmlWriter.WriteAttributeString("href", absolutePath);
            m_docxResourceHandler.AddHyperlink(absolutePath + "|" + "external");
        }

        // Link to other application or local path
        private void WriteAsLocalPath(XmlWriter xmlWriter, string path)
        {
            // Local paths are registered with the internal suffix, the same as bookmark anchors.
            xmlWriter.WriteAttributeString("href", path);
            m_docxResourceHandler.AddHyperlink(path + "|" + "internal");
        }

        /// <summary>
        /// Absolute URIs are registered with the external suffix.
        /// </summary>
        private void WriteAsAbsoluteUri(XmlWriter xmlWriter, string uri)
        {
            xmlWriter.WriteAttributeString("href", uri);
            m_docxResourceHandler.AddHyperlink(uri + "|" + "external");
            
        }

        /// <summary>
        /// The hyperlink's own target is not written here; each text inside it looks up its
        /// hyperlink ancestor in WriteText.
        /// </summary>
        public void WriteHyperlink(Hyperlink hyperlink, XmlWriter xmlWriter)
        {
            if (hyperlink == null) return;

            foreach (OpenXmlElement childElement in hyperlink.ChildElements)
            {
                // Children are dispatched by runtime class name; nested hyperlinks recurse, runs
                // are written with the last-paragraph flag false, and other children are skipped.
                switch (childElement.GetType().Name)
                {
                    case "Hyperlink":
                        WriteHyperlink((Hyperlink)childElement, xmlWriter);
                        break;

                    case "Run":
                        WriteRun((WordprocessingML.Run)childElement, xmlWriter, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Write simple field.
        /// </summary>
        ///<param name="field"> Input simple field object.</param>
        ///<param name="xmlWriter">Output xml writer.</param>
        public void WriteSimpleField(SimpleField field, XmlWriter xmlWriter)
        {
            // Null writes nothing.
            if (field == null) 
                return;

            // Open the fieldCh
            FieldCh.IsOpened = true;
            // The instr attribute is read as the field instruction that WriteText tests.
            FieldCh.InstrText = GetAttribute(field, "instr").Value;

            // Done within SimpleField element
            foreach (OpenXmlElement childElement in field.ChildElements)
            {
                // Only run children are written, with the field state open so their text picks up
                // the instruction.
                if (childElement is WordprocessingML.Run)
                {
                    WriteRun((WordprocessingML.Run)childElement, xmlWriter, false);
                }
            }

            // Close the field instruction
            FieldCh.IsOpened = false;
        }

        /// <summary>
        /// Write smartTag.
        /// </summary>
        ///<param name="smartTagRun"> Input smartTag object.</param>
        ///<param name="xmlWriter">Output xml writer.</param>
        public void WriteSmartTagRun(SmartTagRun smartTagRun, XmlWriter xmlWriter)
        {
            // Null writes nothing.
            if (smartTagRun == null) 
                return;

            foreach (OpenXmlElement childElement in smartTagRun.ChildElements)
            {
                // Children are dispatched by runtime class name; hyperlinks and runs are written
                // as in a paragraph.
                switch (childElement.GetType().Name)
                {
                    case "Hyperlink":
                        WriteHyperlink((Hyperlink)childElement, xmlWriter);
                        break;

                    case "Run":
                        WriteRun((WordprocessingML.Run)childElement, xmlWriter, false);
                        break;

                    // A nested paragraph is written with both flags at their defaults, so its
                    // page-break-before is honoured.
                    case "Paragraph":
                        WriteParagraph((Paragraph)childElement, xmlWriter);
                        break;

                    case "SmartTagRun":
                        WriteSmartTagRun((SmartTagRun)childElement, xmlWriter);
                        break;
                }
            }
        }

        /// <summary>
        /// Opens the section element and leaves it open; WriteBody closes it when the page ends, or
        /// its caller does when WriteBody returns true.
        /// </summary>
        void WriteNewPageSection(SectionProperties sectionProperties, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("section");
            xmlWriter.WriteAttributeString("file-type", "docx");
            // A section with no properties still opens the element, with only the file-type
            // attribute.
            if (sectionProperties == null)
                return;

            WriteSectionProperties(sectionProperties, xmlWriter);
        }

        /// <summary>
        /// Unlike a new page section, this element is closed right away, so it only carries page
        /// settings for the content that follows it in the still-open section.
        /// </summary>
        void WriteContinuousSection(SectionProperties sectionProperties, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("page-definition");
            this.WriteSectionProperties(sectionProperties, xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Null writes no attributes.
        /// </summary>
        void WriteSectionProperties(SectionProperties sectionProperties, XmlWriter xmlWriter)
        {
            if (sectionProperties == null)
                return;

            // Write the page settings onto the section/page definition.

            foreach (OpenXmlElement subChild in sectionProperties)
            {
                // Page size and margins are in twips and are converted by multiplying with
                // DocXConverterImpl.TWIPS_TO_PX.
                if (subChild is PageSize)
                {
                    xmlWriter.WriteAttributeString("page-width", ((UInt32)DocXUtils.ReplacePT(((PageSize)subChild).Width) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                    xmlWriter.WriteAttributeString("page-height", ((UInt32)DocXUtils.ReplacePT(((PageSize)subChild).Height) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                }
                if (subChild is PageMargin)
                {
                    // The margins are kept for the rest of the current section; WriteBody resets
                    // the field before each new group of content.
                    m_CurrentSectionMargins = (PageMargin)subChild;
                    UInt32Value left = ((PageMargin)subChild).Left;
                    UInt32Value right = ((PageMargin)subChild).Right;
                    // Top and bottom margins are signed in the schema, so they are cast to Int32
                    // rather than UInt32.
                    Int32Value top = ((PageMargin)subChild).Top;
                    Int32Value bottom = ((PageMargin)subChild).Bottom;

                    xmlWriter.WriteAttributeString("margin-left", ((UInt32)DocXUtils.ReplacePT(left) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                    xmlWriter.WriteAttributeString("margin-right", ((UInt32)DocXUtils.ReplacePT(right) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                    xmlWriter.WriteAttributeString("margin-top", ((Int32)DocXUtils.ReplacePT(top) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                    xmlWriter.WriteAttributeString("margin-bottom", ((Int32)DocXUtils.ReplacePT(bottom) * DocXConverterImpl.TWIPS_TO_PX).ToString());
                    // Header and footer distances use DrawingUtil.TwipsToPixels instead of the
                    // factor used above.
                    if ((m_CurrentSectionMargins.Header != null) && (m_CurrentSectionMargins.Header.HasValue))
                    {
                        xmlWriter.WriteAttributeString("margin-header-top", DrawingUtil.TwipsToPixels((int)m_CurrentSectionMargins.Header.Value).ToString());
                    }
                    if ((m_CurrentSectionMargins.Footer != null) && (m_CurrentSectionMargins.Footer.HasValue))
                    {
                        xmlWriter.WriteAttributeString("margin-footer-bottom", DrawingUtil.TwipsToPixels((int)m_CurrentSectionMargins.Footer.Value).ToString());
                    }
                }
                
                // Each header or footer reference writes an attribute named after its kind and
                // type whose value is the relationship id, and the part's root element is
                // registered with the resource handler under that id.
                if (subChild is HeaderReference || subChild is FooterReference)
                {
                    try
                    {
                        HeaderFooterReferenceType hfReference = (HeaderFooterReferenceType)subChild;

                        // An unsupported type throws here, before the attribute is written; the
                        // exception is caught below, so the section simply has no such header or
                        // footer.
                        xmlWriter.WriteAttributeString(GetHeaderOrFooterAttributeName(hfReference), hfReference.Id);

                        // If the referenced part is neither a header nor a footer,
                        // GetHeaderOrFooterContent throws after the attribute was already written,
                        // and the exception is caught and logged below.
                        OpenXmlPart hfPart = Document.Document.MainDocumentPart.GetPartById(hfReference.Id.Value);

                        ((DocXResourceHandler)ResourcesHandler).AddHeaderOrFooter(hfReference.Id.Value, GetHeaderOrFooterContent(hfPart));
                    }
                    catch (InvalidOperationException ex)
                    {
                        Logger.Warn(string.Format("Error processing header or footer: {0}.", ex.Message));
                        Logger.Debug("Error details: " + ex.ToString());
                        Logger.Debug("Failed XML: {0}" + subChild.OuterXml);
                    }
                }

                // Presence alone sets the attribute; the titlePg element's own on or off value is
                // not read.
                if (subChild is TitlePage)
                {
                    xmlWriter.WriteAttributeString("title-page-behavior", "true");
                }

                if (subChild is EvenAndOddHeaders)
                {
                    xmlWriter.WriteAttributeString("even-odd-pages-behavior", "true");
                }
            }
        }

        /// <summary>
        /// Gets the XSL-FO name of the header-footer attribute.
        /// </summary>
        ///<param name="headerOrFooter">Header or footer node..</param>
        ///<remarks>XSL-FO generator expects that back ground and headers have a specific name. <br/>
        /// default, even, first, last for headers. <br/>
        /// odd and even for background.
        /// </remarks>
        static string GetHeaderOrFooterAttributeName(HeaderFooterReferenceType headerOrFooter)
        {
            // Builds the attribute name from the kind and type; a footer of type even gives
            // "footer-even".
            StringBuilder sb = new StringBuilder();

            if (headerOrFooter is HeaderReference)
                sb.Append("header");
            else if (headerOrFooter is FooterReference)
                sb.Append("footer");
            else
                throw new InvalidOperationException("Unsupported argument type.");

            sb.Append("-");
            
            // Only first, default and even are supported; any other value throws
            // InvalidOperationException, which WriteSectionProperties catches.
            switch (headerOrFooter.Type.Value)
            {
                case HeaderFooterValues.First:
                    sb.Append("first");
                    break;
                case HeaderFooterValues.Default:
                    sb.Append("default");
                    break;
                case HeaderFooterValues.Even:
                    sb.Append("even");
                    break;
                default:
                    throw new InvalidOperationException("Unsupported header of footer type: " + headerOrFooter.Type.Value.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the root element of the header or footer part; any other part type throws
        /// InvalidOperationException.
        /// </summary>
        static OpenXmlElement GetHeaderOrFooterContent(OpenXmlPart headerOrFooterPart)
        {
            if (headerOrFooterPart is HeaderPart)
            {
                return ((HeaderPart)headerOrFooterPart).Header;
            }
            else if (headerOrFooterPart is FooterPart)
            {
                return ((FooterPart)headerOrFooterPart).Footer;
            }
            else
            {
                throw new InvalidOperationException("Unexpected type of header or footer part");
            }
        }

        #region Find SectionProperties

        /// <summary>
        /// Gets the next section properties - useful when determining page break on each page
        /// </summary>
        ///<param name="bodyElement">Body element that contains all section</param>
        ///<param name="pos">current Section position</param>
        public SectionProperties GetSectionProperties(OpenXmlElement bodyElement, int pos)
        {
            // Scans from pos to the end and returns the first sectPr found, either in a
            // paragraph's properties or as a child of the container. With [p0, p1 holding sectPr
            // A, p2, sectPr B], pos 0 gives A, pos 2 gives B and pos 4 gives null.
            for (int i = pos; i < bodyElement.ChildElements.Count; i++)
            {
                OpenXmlElement childElement = bodyElement.ChildElements[i];

                // Find the section property items
                if (DocXUtils.IsOfType(childElement, typeof(Paragraph)))
                {
                    // Reads the ParagraphPr annotation, so every paragraph in range must have been
                    // through ExtractProperties.
                    ParagraphPr paraProperties = childElement.Annotation<ParagraphPr>();
                    // paragraph and body are the valid section based on this implementation
                    // hence look for section properties
                    if (paraProperties.GetFirstChild<SectionProperties>() != null)
                    {
                        return paraProperties.GetFirstChild<SectionProperties>();
                    }
                }

                // The body-level sectPr describes the last section of the document.
                if (DocXUtils.IsOfType(childElement, typeof(SectionProperties)))
                {
                    return (SectionProperties)childElement;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the next section properties - useful when determining paragraph break of the given section item
        /// </summary>
        /// <param name="bodyChild">Body child element.</param>
        public SectionProperties GetSectionProperties(OpenXmlElement bodyChild)
        {
            // Find the section item that begins at paragraph level.
            foreach (OpenXmlElement childElement in bodyChild.ChildElements)
            {
                // Reads the raw pPr child rather than the annotation, so it works on unannotated
                // paragraphs too.
                if (DocXUtils.IsOfType(childElement, typeof(ParagraphProperties)))
                {
                    // Look for next section
                    SectionProperties sectionProperties =
                        ((ParagraphProperties)childElement).GetFirstChild<SectionProperties>();

                    if (sectionProperties != null)
                    {
                        return sectionProperties;
                    }
                }
            }

            return null;
        }

        #endregion

        // SectionProperties has a childelement called SectionType which has an Enum called SectionMarkValues. 
        // This determines if the Section is a Page with one or many pages as arguments. 
        // Default : Next page , The rest as given above
        private bool IsContinousSection(SectionProperties sectionProperties)
        {
            // Null, or a section with no type element, counts as not continuous.
            if (sectionProperties == null)
                return false;

            foreach (OpenXmlElement sectionPropChild in sectionProperties)
            {
                // Returns true at the first type element whose value is continuous.
                if (sectionPropChild is SectionType)
                {
                    if (((SectionType)sectionPropChild).Val == SectionMarkValues.Continuous)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Extracts properties from table cell.
        /// </summary>
        ///<param name="tableCellElement">Input table cell.</param>
        public void ExtractProperties(TableCell tableCellElement)
        {
            // TableCell properties is optional and contains the description section.
            OpenXmlElement tableCellPrElem = DocXUtils.GetChildElement(
                tableCellElement, "tcPr");

            // An empty TableCellPr is attached when the cell has no tcPr, so every extracted cell
            // carries an annotation.
            TableCellPr tableCellProperties = new TableCellPr();

            // Create paragraph properties if not provided.
            if (tableCellPrElem != null)
            {
                    tableCellProperties = new TableCellPr(tableCellPrElem);
            }

            tableCellElement.AddAnnotation(tableCellProperties);

            // Paragraphs, runs and nested tables inside the cell are annotated recursively.
            for (int i = 0; i < tableCellElement.ChildElements.Count; i++)
            {
                OpenXmlElement content = tableCellElement.ChildElements[i];

                if (DocXUtils.IsOfType(content, typeof(TableRow)))
                {
                    ExtractProperties((TableRow)content);
                }

                if (DocXUtils.IsOfType(content, typeof(TableCell)))
                {
                    ExtractProperties((TableCell)content);
                }

                if (DocXUtils.IsOfType(content, typeof(Paragraph)))
                {
                    ExtractProperties((Paragraph)content);
                }

                if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Run)))
                {
                    ExtractProperties((WordprocessingML.Run)content);
                }
                if (DocXUtils.IsOfType(content, typeof(Table)))
                {
                    ExtractProperties((Table)content);
                }
            }
        }

        /// <summary>
        /// Write cell.
        /// </summary>
        ///<param name="cell">Source cell.</param>
        ///<param name="xmlWriter">Out writer.</param>
        public void WriteCell(TableCell cell, XmlWriter xmlWriter, TableBorders tblBorders)
        {
            // Null writes nothing.
            if (cell == null)
                return;

            TableCellProperties tcp = cell.GetFirstChild<TableCellProperties>();
            TableCellPr properties = cell.Annotation<TableCellPr>();
            // Holds the cell's gridSpan when there is one; it gives the column span.
            GridSpan spaceBelow = null;
            RowSpan rowSpanAnnotation = cell.Annotation<RowSpan>();
            VerticalMerge vMerge = null;
            if (tcp != null)
            {
                spaceBelow = tcp.GetFirstChild<GridSpan>();
                vMerge = tcp.GetFirstChild<VerticalMerge>();
            }

            // Ignore cells continuing from the row above and span them instead using a new attribute
            if (vMerge != null)
            {
                // A continuation cell of a vertical merge, marked by a vMerge with no value or
                // with continue, writes nothing; the cell where the merge starts covers it through
                // its rowspan.
                if (vMerge.Val == null || vMerge.Val == MergedCellValues.Continue)
                {
                    return;
                }
            }

            xmlWriter.WriteStartElement("table-cell");

            if (properties != null)
            {
                // The column index is the cell's starting grid column set by
                // CascadeTableCellProperties(TableRow), and the row index is the row annotation
                // set when the table was extracted and cascaded; both count only direct rows and
                // cells.
                int col = (int)cell.Annotation<Int32Value>();
                int row = (int)cell.Parent.Annotation<Int32Value>();

                // Check for grid span property
                int colSpan = 1;
                int? rowSpan = 1;  // Nullable<int>;

                if (spaceBelow != null && spaceBelow.Val != null)
                {
                    colSpan = spaceBelow.Val.Value;
                }
                if (rowSpanAnnotation != null)
                {
                    if (rowSpanAnnotation.Val != null)
                    {
                        rowSpan = rowSpanAnnotation.Val;
                    }
                }
                // The first, last, left and right flags decide which borders apply. A cell in row
                // 2 with a rowspan of 2 in a table of 4 rows gives 2 + 2 == 4 and counts as last
                // row; a cell at column 1 spanning 2 of 3 columns counts as last column.
                TableInfo info = cell.Parent.Parent.Annotation<TableInfo>();
                properties.WriteAttributes(
                    xmlWriter,
                    tblBorders,
                    row == 0,
                    row + rowSpan == info.RowCount,
                    col == 0,
                    col + colSpan == info.ColumnCount);
            }

            // A column span is written only when greater than 1.
            if (spaceBelow != null && spaceBelow.Val != null && spaceBelow.Val.Value > 1)
            {
                xmlWriter.WriteAttributeString("columnspan", spaceBelow.Val.Value.ToString());
            }

            if (rowSpanAnnotation != null)
            {
                if (rowSpanAnnotation.Val > 1)
                {
                    xmlWriter.WriteAttributeString("rowspan", rowSpanAnnotation.Val.ToString());
                }
            }

            // Cell content goes through WriteBody; a cell is not a Body, so no section elements
            // are opened inside it.
            WriteBody(cell, xmlWriter);

            xmlWriter.WriteEndElement();

        }

        /// <summary>
        /// Cascade runFonts property down to cell.
        /// </summary>
        ///<param name="cellElement">Parent cell.</param>
        ///<param name="cache"> Properties cache.</param>
        public void CascadeRunProperties(TableCell cellElement, RunPr cache)
        {
            // The ConditionalProperties annotation is created by ApplyConditionalProperty during
            // the table cascade, so table properties must be cascaded before run properties for
            // the style's run overrides to apply.
            ConditionalProperties condProps = cellElement.Annotation<ConditionalProperties>();
            if (condProps != null)
            {
                // Copy cache
                RunPr cacheCopy = new RunPr(m_document);
                // A copy is used so the row's shared cache stays unchanged for the next cell.
                cache.CopyPropertyTo(ref cacheCopy);

                // Cascade
                condProps.RunProperties.CopyPropertyTo(ref cacheCopy);

                // Cascade down the tree.
                CascadeRunProperties((OpenXmlElement)cellElement, cacheCopy);
            }
            else
            {
                CascadeRunProperties((OpenXmlElement)cellElement, cache);
            }
        }

        /// <summary>
        /// Cascade paragraph properties to cell.
        /// </summary>
        ///<param name="cellElement">Parent table.</param>
        ///<param name="cache">parent style properties.</param>
        public void CascadeParaProperties(TableCell cellElement, ParagraphPr cache)
        {
            // Same as for run properties: the paragraph overrides from the table style's
            // conditional formatting are laid over a copy of the inherited paragraph properties.
            ConditionalProperties condProps = cellElement.Annotation<ConditionalProperties>();
            if (condProps != null)
            {
                // Copy cache
                ParagraphPr cacheCopy = new ParagraphPr();
                cache.CopyPropertyTo(ref cacheCopy);

                // Cascade
                condProps.ParaProperties.CopyPropertyTo(ref cacheCopy);

                // Cascade down the tree.
                CascadeParaProperties((OpenXmlElement)cellElement, cacheCopy);
            }
            else
            {
                CascadeParaProperties((OpenXmlElement)cellElement, cache);
            }
        }

        /// <summary>
        /// Cascade table cell properties.
        /// </summary>
        ///<param name="cellElement"> Input cell.</param>
        ///<param name="cache">Cached table cell properties.</param>
        public void CascadeTableCellProperties(TableCell cellElement, TablePr cache)
        {
            // Order of precedence, lowest first: the cell properties of the table style resolved
            // for this cell's position, then conditional formatting, then the cell's own tcPr; the
            // result is written into the cell's annotation.
            TablePr tablePropertiesCopy = new TablePr();
            cache.CopyPropertyTo(ref tablePropertiesCopy);

            // Find tableCell properties
            ResolveInheritedTableBorders(cellElement, tablePropertiesCopy.TableCellPropertiesFromStyle, false, false);

            // Conditional formatting is looked up in the original cache's style list and applied
            // onto the copy.
            ApplyConditionalFormatting(cellElement, cache.TableStylePropertiesList, tablePropertiesCopy);

            TableCellPr tableCellPr = cellElement.Annotation<TableCellPr>();
            if (tableCellPr != null)
            {
                // The cell's own properties go on top of everything from the style.
                tableCellPr.CopyPropertyTo(ref tablePropertiesCopy.TableCellPropertiesFromStyle);
            }


            // The merged result becomes the cell's TableCellPr annotation that WriteCell reads.
            if (tablePropertiesCopy.TableCellPropertiesFromStyle != null)
            {
                // Update the cache
                tablePropertiesCopy.TableCellPropertiesFromStyle.CopyPropertyTo(ref tableCellPr);
            }
        }

        /// <summary>
        /// Maps the table-level borders of a style (outer top, bottom, left, right and inside
        /// horizontal and vertical) onto one cell's four sides according to its position, and
        /// replaces the border set with the result.
        /// </summary>
        private static void ResolveInheritedTableBorders(TableCell cellElement, TableCellPr tableCellProperties, bool isRowBand, bool isColumnBand)
        {
            if (tableCellProperties.m_tcBorders != null)
            {
                TableCellBorders cellBorders = tableCellProperties.m_tcBorders;
                int col = (int)cellElement.Annotation<Int32Value>();
                int row = (int)cellElement.Parent.Annotation<Int32Value>();

                // Check for grid span property
                int colSpan = 1;

                GridSpan spaceBelow = null;
                TableCellProperties tcp = cellElement.GetFirstChild<TableCellProperties>();
                TableInfo tableInfo = cellElement.Parent.Parent.Annotation<TableInfo>();
                if (tcp != null)
                {
                    spaceBelow = tcp.GetFirstChild<GridSpan>();
                }
                if (spaceBelow != null && spaceBelow.Val != null)
                {
                    colSpan = spaceBelow.Val.Value;
                }

                // In a 3 by 3 table the middle cell takes its top and bottom from the inside
                // horizontal border and its left and right from the inside vertical border, while
                // the top-left cell takes top and left from the outer borders.
                bool isTop = (row == 0 || isRowBand);
                // The bottom test uses the row index plus one and does not look at the row span,
                // while the right test below includes the grid span.
                bool isBottom = ((row + 1) == tableInfo.RowCount || isRowBand);
                bool isLeft = (col == 0 || isColumnBand);
                bool isRight = ((col + colSpan) == tableInfo.ColumnCount || isColumnBand);

                // A side whose source border is missing ends up null in the new set.
                TableCellBorders newBorders = new TableCellBorders();

                if (isTop)
                {
                    newBorders.TopBorder = cellBorders.TopBorder != null ? DocXUtils.ConvertBorder<TopBorder>(cellBorders.TopBorder) : null;
                }
                else
                {
                    newBorders.TopBorder = cellBorders.InsideHorizontalBorder != null ? DocXUtils.ConvertBorder<TopBorder>(cellBorders.InsideHorizontalBorder) : null;
                }

                if (isBottom)
                {
                    newBorders.BottomBorder = cellBorders.BottomBorder != null ? DocXUtils.ConvertBorder<BottomBorder>(cellBorders.BottomBorder) : null;
                }
                else
                {
                    newBorders.BottomBorder = cellBorders.InsideHorizontalBorder != null ? DocXUtils.ConvertBorder<BottomBorder>(cellBorders.InsideHorizontalBorder) : null;
                }

                if (isLeft)
                {
                    newBorders.LeftBorder = cellBorders.LeftBorder != null ? DocXUtils.ConvertBorder<LeftBorder>(cellBorders.LeftBorder) : null;
                }
                else
                {
                    newBorders.LeftBorder = cellBorders.InsideVerticalBorder != null ? DocXUtils.ConvertBorder<LeftBorder>(cellBorders.InsideVerticalBorder) : null;
                }

                if (isRight)
                {
                    newBorders.RightBorder = cellBorders.RightBorder != null ? DocXUtils.ConvertBorder<RightBorder>(cellBorders.RightBorder) : null;
                }
                else
                {
                    newBorders.RightBorder = cellBorders.InsideVerticalBorder != null ? DocXUtils.ConvertBorder<RightBorder>(cellBorders.InsideVerticalBorder) : null;
                }

                // The inside borders are not kept; after this the set only has the four sides.
                tableCellProperties.m_tcBorders = newBorders;
            }
        }

        /// <summary>
        /// Does nothing when the style has no conditional part of this type.
        /// </summary>
        private void ApplyConditionalProperty(TableCell cellElement, TableStylePropertiesList tblStylePr, TableStyleOverrideValues type, TablePr cacheCopy)
        {
            // Each call overlays its values onto what earlier calls stored, so the part applied
            // last wins.
            TableStylePr customStyle = tblStylePr.FindConditionalProperty(type);
            if (customStyle != null)
            {
                // Apply each overridden property into the table cell properties cache.
                if (customStyle.CellProperties != null)
                {
                    // The conditional cell properties are copied and resolved for this cell before
                    // being laid over the cache, so the style's own object is not changed.
                    TableCellPr cachedCellPr = new TableCellPr();
                    customStyle.CellProperties.CopyPropertyTo(ref cachedCellPr);
                    // For band, header and corner parts the outer borders apply to that dimension;
                    // a header-row style's bottom border then lies under the header row even
                    // though it is not the table's last row.
                    ResolveInheritedTableBorders(cellElement, cachedCellPr, IsRowBand(customStyle.TableStyleType), IsColumnBand(customStyle.TableStyleType));
                    cachedCellPr.CopyPropertyTo(ref cacheCopy.TableCellPropertiesFromStyle);
                }
                // Extra Paragraph property
                ConditionalProperties condProps = cellElement.Annotation<ConditionalProperties>();

                // The annotation is created on the first matching part even if that part has no
                // paragraph or run properties.
                if (condProps == null)
                {
                    cellElement.AddAnnotation(new ConditionalProperties());
                    condProps = cellElement.Annotation<ConditionalProperties>();
                }

                // Paragraph and run overrides are stored on the cell and picked up later by the
                // paragraph and run cascades for that cell.
                if (customStyle.ParaProperties != null)
                {
                    customStyle.ParaProperties.CopyPropertyTo(ref condProps.ParaProperties);
                }
                if (customStyle.RunProperties != null)
                {
                    customStyle.RunProperties.CopyPropertyTo(ref condProps.RunProperties);
                }
            }
        }

        /// <summary>
        /// True for parts that act on whole rows: horizontal bands, first and last row, and the
        /// four corner cells.
        /// </summary>
        private bool IsRowBand(TableStyleOverrideValues tableStyleOverrideValues)
        {
            switch (tableStyleOverrideValues)
            {
                case (TableStyleOverrideValues.Band1Horizontal):
                case (TableStyleOverrideValues.Band2Horizontal):
                case (TableStyleOverrideValues.FirstRow):
                case (TableStyleOverrideValues.LastRow):
                case (TableStyleOverrideValues.NorthWestCell):
                case (TableStyleOverrideValues.NorthEastCell):
                case (TableStyleOverrideValues.SouthWestCell):
                case (TableStyleOverrideValues.SouthEastCell):
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for parts that act on whole columns: vertical bands, first and last column, and the
        /// four corner cells.
        /// </summary>
        private bool IsColumnBand(TableStyleOverrideValues tableStyleOverrideValues)
        {
            switch (tableStyleOverrideValues)
            {
                case (TableStyleOverrideValues.Band1Vertical):
                case (TableStyleOverrideValues.Band2Vertical):
                case (TableStyleOverrideValues.FirstColumn):
                case (TableStyleOverrideValues.LastColumn):
                case (TableStyleOverrideValues.NorthEastCell):
                case (TableStyleOverrideValues.NorthWestCell):
                case (TableStyleOverrideValues.SouthEastCell):
                case (TableStyleOverrideValues.SouthWestCell):
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tables whose style defines no conditional parts skip all of this.
        /// </summary>
        private void ApplyConditionalFormatting(TableCell cellElement, TableStylePropertiesList tblStylePr, TablePr cacheCopy)
        {
            if (tblStylePr.Count == 0)
                return;

            var t = cellElement.Parent.Parent as Table;
            var row = cellElement.Parent as TableRow;
            TableInfo info = t.Annotation<TableInfo>();
            TableProperties tblPr = DocXUtils.GetChildElement(t, tblPrStr) as TableProperties;
            TableLook look = tblPr.TableLook;
            TableLookFlags flags = (TableLookFlags)0;
            // Column and row are 1-based here; the column is the starting grid column of the cell,
            // so a cell spanning into the last column counts as last column only when it starts
            // there.
            int col = (int)cellElement.Annotation<Int32Value>() + 1;
            int row_idx = (int)cellElement.Parent.Annotation<Int32Value>() + 1;

            // Only the hexadecimal val of tblLook is read; without it the flags stay zero, which
            // means no header row or column and banding in both directions.
            if (look.Val != null)
            {
                flags = (TableLookFlags)Convert.ToInt32(look.Val.Value, 16);
            }

            TableRowProperties trPr = (DocXUtils.GetChildElement(row, trPrStr)) as TableRowProperties;
            if (trPr != null)
            {
                ConditionalFormatStyle cnfStyle = trPr.GetFirstChild<ConditionalFormatStyle>();
                if (cnfStyle != null)
                {
                    Convert.ToInt32(cnfStyle.Val.Value, 2);
                }
            }

            // Header flags enabled by the table look and defined by the style
            bool hasFirstRow = ((int)TableLookFlags.HeaderRow & (int)flags) == (int)TableLookFlags.HeaderRow && tblStylePr.FindConditionalProperty(TableStyleOverrideValues.FirstRow) != null;
            // Each header part applies only when both the look bit is set and the style defines
            // that part.
            bool hasLastRow = ((int)TableLookFlags.FooterRow & (int)flags) == (int)TableLookFlags.FooterRow && tblStylePr.FindConditionalProperty(TableStyleOverrideValues.LastRow) != null;
            bool hasFirstColumn = ((int)TableLookFlags.FirstColumn & (int)flags) == (int)TableLookFlags.FirstColumn && tblStylePr.FindConditionalProperty(TableStyleOverrideValues.FirstColumn) != null;
            bool hasLastColumn = ((int)TableLookFlags.LastColumn & (int)flags) == (int)TableLookFlags.LastColumn && tblStylePr.FindConditionalProperty(TableStyleOverrideValues.LastColumn) != null;

            // Banding is on unless the matching do-not-band bit is set.
            bool hasHBanding = !(((int)TableLookFlags.DontBandRows & (int)flags) == (int)TableLookFlags.DontBandRows);
            bool hasVBanding = !(((int)TableLookFlags.DontBandColumns & (int)flags) == (int)TableLookFlags.DontBandColumns);

            // Apply paragraph or table level formatting first. This will be overriden by the rest of the styles when applicable
            ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.WholeTable, cacheCopy);

            // Parts are applied in a fixed order, whole table, vertical bands, horizontal bands,
            // first and last column, first and last row, then corners, and each later one
            // overrides the earlier where both set a value.
            if (hasVBanding)
            {
                // Odd-Even Band Heading override
                if (col != 1 || !hasFirstColumn)
                {
                    // Header columns are left out of banding. Each band is one column wide here.
                    if (col != info.ColumnCount || !hasLastColumn)
                    {
                        bool odd;
                        // With a first-column header the count starts after it: column 2 is band 1
                        // and column 3 band 2; without one, column 1 is band 1 and column 2 band
                        // 2.
                        if (hasFirstColumn)
                        {
                            odd = (col % 2) == 0;
                        }
                        else
                        {
                            odd = (col % 2) == 1;
                        }
                        ApplyConditionalProperty(cellElement, tblStylePr, odd ? TableStyleOverrideValues.Band1Vertical : TableStyleOverrideValues.Band2Vertical, cacheCopy);
                    }
                }
            }

            if (hasHBanding)
            {
                // Odd-Even Band override
                if (row_idx != 1 || !hasFirstRow)
                {
                    // Header rows are left out of banding.
                    if (row_idx != info.RowCount || !hasLastRow)
                    {
                        bool odd;
                        // With a header row, row 2 is band 1 and row 3 band 2; without one, row 1
                        // is band 1.
                        if (hasFirstRow)
                        {
                            odd = (row_idx % 2) == 0;
                        }
                        else
                        {
                            odd = (row_idx % 2) == 1;

                        }
                        ApplyConditionalProperty(cellElement, tblStylePr, odd ? TableStyleOverrideValues.Band1Horizontal : TableStyleOverrideValues.Band2Horizontal, cacheCopy);

                    }
                }
            }

            // Header overrides
            if (hasFirstColumn && col == 1)
            {
                // First column applies only to cells that start in column 1.
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.FirstColumn, cacheCopy);
            }

            // A single-column table gets only the first-column part, because this test excludes
            // column 1.
            if (hasLastColumn && col != 1 && col == info.ColumnCount)
            {
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.LastColumn, cacheCopy);
            }

            if (hasFirstRow && row_idx == 1)
            {
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.FirstRow, cacheCopy);
            }

            // A single-row table gets only the first-row part, for the same reason.
            if (hasLastRow && row_idx != 1 && row_idx == info.RowCount)
            {
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.LastRow, cacheCopy);
            }

            // Corner overrides
            if (hasFirstRow && hasFirstColumn && row_idx == 1 && col == 1)
            {
                // Corner parts need both matching headers enabled and are applied last.
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.NorthWestCell, cacheCopy);
            }

            if (hasFirstRow && hasLastColumn && row_idx == 1 && col == info.ColumnCount)
            {
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.NorthEastCell, cacheCopy);
            }

            if (hasLastRow && hasFirstColumn && row_idx == info.RowCount && col == 1)
            {
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.SouthWestCell, cacheCopy);
            }

            if (hasLastRow && hasLastColumn && row_idx == info.RowCount && col == info.ColumnCount)
            {
                ApplyConditionalProperty(cellElement, tblStylePr, TableStyleOverrideValues.SouthEastCell, cacheCopy);
            }
        }

        /// <summary>
        /// Cascade table properties on the children of a cell.
        /// </summary>
        ///<param name="cellElement">Parent cell.</param>
        ///<param name="cache">Cached properties.</param>
        public void CascadeTableProperties(TableCell cellElement, TablePr cache)
        {
            // Only nested tables inside the cell take table properties.
            CascadeTableProperties((OpenXmlElement)cellElement, cache);
        }

        /// <summary>
        /// Extracts properties from table and annotates its row and column counts.
        /// </summary>
        ///<param name="tableElement">Input table.</param>
        public void ExtractProperties(Table tableElement)
        {
            // Table properties is optional.
            OpenXmlElement tablePrElem = DocXUtils.GetChildElement(
                tableElement, "tblPr");

            // An empty TablePr is attached when the table has no tblPr, so every extracted table
            // carries an annotation.
            TablePr tableProperties = new TablePr();

            if (tablePrElem != null)
            {
                tableProperties = new TablePr(tablePrElem);
            }

            tableElement.AddAnnotation(tableProperties);

            // Rows recurse into their cells; paragraphs and runs directly under the table are
            // annotated too.
            for (int i = 0; i < tableElement.ChildElements.Count; i++)
            {
                OpenXmlElement content = tableElement.ChildElements[i];

                if (DocXUtils.IsOfType(content, typeof(TableRow)))
                {
                    ExtractProperties((TableRow)content);
                }

                if (DocXUtils.IsOfType(content, typeof(Paragraph)))
                {
                    ExtractProperties((Paragraph)content);
                }

                if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Run)))
                {
                    ExtractProperties((WordprocessingML.Run)content);
                }
            }

            // Count rows and the grid columns of the first row
            TableInfo info = new TableInfo();
            // Only direct row children are counted, and the column count comes from the first
            // row's cells alone.
            Int32Value rowCount = 0;
            Int32Value columnCount = 0;
            foreach (OpenXmlElement content in tableElement.ChildElements)
            {
                if (content != null && DocXUtils.IsOfType(content, typeof(TableRow)))
                {
                    // Each row is annotated with its 0-based index, read later for the first and
                    // last row tests.
                    content.AddAnnotation(rowCount);

                    // Column count sums the grid spans of the first row's cells; spans of 1, 2 and
                    // 1 give 4.
                    if ((int)rowCount == 0)
                    {
                        foreach (OpenXmlElement cell in content.ChildElements)
                        {
                            if (cell != null && DocXUtils.IsOfType(cell, typeof(TableCell)))
                            {
                                int grids = 1;
                                // OpenXmlElementList.First of a type returns null when no such
                                // child exists, hence the checks.
                                TableCellProperties cellProp = cell.ChildElements.First<TableCellProperties>();
                                if (cellProp != null)
                                {
                                    GridSpan gridSpan = cellProp.ChildElements.First<GridSpan>();
                                    if (gridSpan != null && gridSpan.Val != null)
                                    {
                                        grids = gridSpan.Val.Value;
                                    }
                                }
                                columnCount = (int)columnCount + grids;
                            }
                        }
                    }

                    // Assigning an int creates a new Int32Value through the implicit conversion,
                    // so the object attached to the previous row keeps its index.
                    rowCount = (int)rowCount + 1;
                }
            }

            info.RowCount = (int)rowCount;
            info.ColumnCount = (int)columnCount;
            tableElement.AddAnnotation(info);
        }

        /// <summary>
        /// Expand style for table.
        /// </summary>
        ///<param name="tableElement">Source table.</param>
        public void ExpandStyle(Table tableElement)
        {
            // The table's style is expanded first; nested tables are reached through rows, cells
            // and the container overload.
            TablePr tablePr = tableElement.Annotation<TablePr>();
            if (tablePr != null)
            {
                tablePr.ExpandStyle(m_document);
            }

            // Rows expand each cell through the container overload, which handles the paragraphs
            // and tables the cell holds.
            foreach (OpenXmlElement content in tableElement.ChildElements)
            {
                if (content != null && DocXUtils.IsOfType(content, typeof(TableRow)))
                {
                    ExpandStyle((TableRow)content);
                }
            }
        }

        /// <summary>
        /// Cascade run properties to the rows of a table.
        /// </summary>
        ///<param name="tableElement">Parent table.</param>
        ///<param name="cache"> Properties cache.</param>
        public void CascadeRunProperties(Table tableElement, RunPr cache)
        {
            // Run properties from the table style go over the inherited values, so anything set on
            // paragraphs or runs later overrides them.
            RunPr cacheCopy = new RunPr(m_document);
            cache.CopyPropertyTo(ref cacheCopy);

            TablePr tablePr = tableElement.Annotation<TablePr>();
            // Reads the TablePr annotation from ExtractProperties.
            if (tablePr.RunPropertiesFromStyle != null)
            {
                tablePr.RunPropertiesFromStyle.CopyPropertyTo(ref cacheCopy);
            }

            // Rows pass the copy on to each cell, which adds any conditional run overrides.
            foreach (TableRow row in tableElement.Elements<TableRow>())
            {
                CascadeRunProperties(row, cacheCopy);
            }
        }

        /// <summary>
        /// Cascade paragraph properties to the children of a table.
        /// </summary>
        ///<param name="tableElement">Parent table.</param>
        ///<param name="cache">parent style properties.</param>
        public void CascadeParaProperties(Table tableElement, ParagraphPr cache)
        {
            // Paragraph properties from the table style go over the inherited values before
            // reaching the rows, paragraphs and nested tables.
            ParagraphPr cacheCopy = new ParagraphPr();
            cache.CopyPropertyTo(ref cacheCopy);

            TablePr tablePr = tableElement.Annotation<TablePr>();
            if (tablePr.ParagraphPropertiesFromStyle != null)
            {
                tablePr.ParagraphPropertiesFromStyle.CopyPropertyTo(ref cacheCopy);
            }

            foreach (OpenXmlElement content in tableElement)
            {
                if (content != null)
                {
                    if (DocXUtils.IsOfType(content, typeof(Table)))
                    {
                        CascadeParaProperties((Table)content, cacheCopy);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(Paragraph)))
                    {
                        CascadeParaProperties((Paragraph)content, cacheCopy);
                    }
                    else if (DocXUtils.IsOfType(content, typeof(TableRow)))
                    {
                        CascadeParaProperties((TableRow)content, cacheCopy);
                    }
                }
            }
        }

        /// <summary>
        /// Cascade table properties on a table and its rows and cells.
        /// </summary>
        ///<param name="tableElement">Input table.</param>
        ///<param name="cache">Cached properties.</param>
        public void CascadeTableProperties(Table tableElement, TablePr cache)
        {
            // The inherited table properties go into a copy, the table's own values on top, and
            // the result is written back into the table's annotation.
            TablePr cacheCopy = new TablePr();
            cache.CopyPropertyTo(ref cacheCopy);

            TablePr tablePr = tableElement.Annotation<TablePr>();
            if (tablePr != null)
            {
                tablePr.CopyPropertyTo(ref cacheCopy);
            }
            cacheCopy.CopyPropertyTo(ref tablePr);

            CascadeTableRowProperties(tableElement, cacheCopy);
            // Cell properties are resolved from the merged copy, including style borders and
            // conditional formatting.
            CascadeTableCellProperties(tableElement, cacheCopy);

            // Rows pass a fresh default cache to each cell, so a nested table inside a cell starts
            // from defaults rather than from the outer table.
            foreach (OpenXmlElement content in tableElement)
            {
                if (content != null && DocXUtils.IsOfType(content, typeof(TableRow)))
                {
                    CascadeTableProperties((TableRow)content, cacheCopy);
                }
            }
        }

        /// <summary>
        /// Cascade table row properties.
        /// </summary>
        ///<param name="tableElement">Input table.</param>
        ///<param name="cache">Cached properties.</param>
        public void CascadeTableRowProperties(Table tableElement, TablePr cache)
        {
            TablePr cacheCopy = new TablePr();
            cache.CopyPropertyTo(ref cacheCopy);

            TablePr tablePr = tableElement.Annotation<TablePr>();
            if (tablePr != null)
            {
                tablePr.CopyPropertyTo(ref cacheCopy);
            }
        }

        /// <summary>
        /// Cascade table cell properties on the rows of a table.
        /// </summary>
        ///<param name="tableElement">Input table.</param>
        ///<param name="cache">Cached properties.</param>
        public void CascadeTableCellProperties(Table tableElement, TablePr cache)
        {
            // Merges the table's own properties over the inherited cache, then annotates each row
            // with its index before its cells are processed.
            TablePr cacheCopy = new TablePr();
            cache.CopyPropertyTo(ref cacheCopy);

            TablePr tablePr = tableElement.Annotation<TablePr>();
            if (tablePr != null)
            {
                tablePr.CopyPropertyTo(ref cacheCopy);
            }

            Int32Value row = 0;
            foreach (OpenXmlElement content in tableElement.ChildElements)
            {
                if (content != null && DocXUtils.IsOfType(content, typeof(TableRow)))
                {
                    // The row index must be attached before the row's cells cascade, because
                    // border resolution and conditional formatting read it.
                    content.AddAnnotation(row);

                    CascadeTableCellProperties((TableRow)content, cacheCopy);

                    row = (int)row + 1;
                }
            }
        }

        /// <summary>
        /// Extracts properties from tableRow.
        /// </summary>
        ///<param name="tableRowElement">Input table row.</param>
        public void ExtractProperties(TableRow tableRowElement)
        {
            // TableRow properties is optional and contains the description section.
            OpenXmlElement tableRowPrElem = DocXUtils.GetChildElement(
                tableRowElement, "trPr");

            // An empty TableRowPr is attached when the row has no trPr, so every extracted row
            // carries an annotation.
            TableRowPr tablerowProperties = new TableRowPr();

            // Create paragraph properties if not provided.
            if (tableRowPrElem != null)
            {
                tablerowProperties = new TableRowPr(tableRowPrElem);
            }

            tableRowElement.AddAnnotation(tablerowProperties);

            for (int i = 0; i < tableRowElement.ChildElements.Count; i++)
            {
                OpenXmlElement content = tableRowElement.ChildElements[i];

                if (DocXUtils.IsOfType(content, typeof(TableRow)))
                {
                    ExtractProperties((TableRow)content);
                }

                if (DocXUtils.IsOfType(content, typeof(TableCell)))
                {
                    ExtractProperties((TableCell)content);
                }

                if (DocXUtils.IsOfType(content, typeof(Paragraph)))
                {
                    ExtractProperties((Paragraph)content);
                }

                if (DocXUtils.IsOfType(content, typeof(WordprocessingML.Run)))
                {
                    ExtractProperties((WordprocessingML.Run)content);
                }
            }
        }

        /// <summary>
        /// Write row.
        /// </summary>
        ///<param name="row">Source row.</param>
        ///<param name="xmlWriter">Out writer.</param>
        public void WriteRow(TableRow row, XmlWriter xmlWriter, TableBorders tblBorders)
        {
            // Null writes nothing.
            if (row == null) return;

            xmlWriter.WriteStartElement("table-row");

            // Write the row properties
            TableRowProperties rowProperties = row.GetFirstChild<TableRowProperties>();
            if (rowProperties != null)
            {
                TableRowHeight height = rowProperties.GetFirstChild<TableRowHeight>();

                // Zero or missing heights write no attribute; the height rule (exact or at least)
                // is not read.
                if (height != null && height.Val != null && height.Val > 0)
                {
                    // Heights are in twentieths of a point; 360 is written as 18.
                    xmlWriter.WriteAttributeString("height", ((height.Val.Value / 20.0)).ToString());
                }

                // Detect header rows
                if (rowProperties.GetFirstChild<TableHeader>() != null)
                {
                    // Presence of tblHeader marks a repeated header row; its own value is not
                    // read.
                    xmlWriter.WriteAttributeString("header", "true");
                }
            }
            else
            {
                // If the first cell contains a header, we assume that this is a header row
                ParagraphStyleId parentStyleId = null;
                // This fallback runs only for a row with no trPr at all; it marks the row as
                // header when the first cell's first paragraph has a style id containing a fixed
                // marker.
                Paragraph p = null;
                TableCell c = row.GetFirstChild<TableCell>();
                if (c != null) p = c.GetFirstChild<Paragraph>();

                if (p != null && p.ParagraphProperties != null)
                {
                    parentStyleId = p.ParagraphProperties.GetFirstChild<ParagraphStyleId>();
                }

                if (parentStyleId != null && parentStyleId.Val.ToString().Contains("!OSS12TableHeading"))
                {
                    xmlWriter.WriteAttributeString("header", "true");
                }
            }

            // Every cell is passed on; continuation cells of vertical merges skip themselves in
            // WriteCell.
            foreach (TableCell cell in row.Elements<TableCell>())
            {
                WriteCell(cell, xmlWriter, tblBorders);
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Expand style for table row.
        /// </summary>
        ///<param name="row">Source row.</param>
        public void ExpandStyle(TableRow row)
        {
            // Each child goes through the container overload, which for a cell expands its
            // paragraphs and nested tables.
            foreach (OpenXmlElement content in row.ChildElements)
            {
                ExpandStyle(content);
            }
        }

        /// <summary>
        /// Cascade run properties to row for subsequent cascading.
        /// </summary>
        ///<param name="tableRowElement">Parent tableRow.</param>
        ///<param name="cache"> Properties cache.</param>
        public void CascadeRunProperties(TableRow tableRowElement, RunPr cache)
        {
            // Rows have no run properties of their own; the cache goes unchanged to each cell.
            foreach (OpenXmlElement content in tableRowElement.ChildElements)
            {
                // Recursive call to table
                if (content != null && DocXUtils.IsOfType(content, typeof(TableCell)))
                {
                    CascadeRunProperties((TableCell)content, cache);
                }
            }
        }

        /// <summary>
        /// Cascade paragraph properties to row for subsequent cascading.
        /// </summary>
        ///<param name="tableRowElement">Parent table.</param>
        ///<param name="cache">parent style properties.</param>
        public void CascadeParaProperties(TableRow tableRowElement, ParagraphPr cache)
        {
            // Rows have no paragraph properties of their own; the cache goes unchanged to each
            // cell.
            foreach (OpenXmlElement content in tableRowElement.ChildElements)
            {
                // Recursive call to table
                if (content != null && DocXUtils.IsOfType(content, typeof(TableCell)))
                {
                    CascadeParaProperties((TableCell)content, cache);
                }
            }
        }

        /// <summary>
        /// Cascade table properties on child elements.
        /// </summary>
        ///<param name="tableElement">Reference element.</param>
        ///<param name="cache">Cached properties.</param>
        public void CascadeTableProperties(TableRow tableElement, TablePr cache)
        {
            // Each cell gets a fresh default cache, so nested tables inside it do not inherit the
            // outer table's properties.
            foreach (OpenXmlElement bodyChild in tableElement.ChildElements)
            {
                if (bodyChild != null && DocXUtils.IsOfType(bodyChild, typeof(TableCell)))
                {
                    CascadeTableProperties((TableCell)bodyChild, WordDocument.InitTable());
                }
            }
        }

        /// <summary>
        /// Cascade table properties on table cell.
        /// </summary>
        ///<param name="tableRowElement">Parent element.</param>
        ///<param name="cache">Cached properties.</param>
        public void CascadeTableCellProperties(TableRow tableRowElement, TablePr cache)
        {
            // Despite its name this counts grid columns: each cell is annotated with its starting
            // column and the count advances by the cell's gridSpan, so spans of 1, 2 and 1 give
            // starts 0, 1 and 3. Leading gridBefore columns are not added.
            Int32Value row = 0;
            foreach (OpenXmlElement content in tableRowElement.ChildElements)
            {
                if (content != null && DocXUtils.IsOfType(content, typeof(TableCell)))
                {
                    // The start column must be attached before the cell cascades, since border
                    // resolution and conditional formatting read it.
                    content.AddAnnotation(row);
                   
                    CascadeTableCellProperties((TableCell)content, cache);

                    // Increment table cell
                    int grids = 1;
                    TableCellProperties spaceProp = content.ChildElements.First<TableCellProperties>();
                    if (spaceProp != null)
                    {
                        GridSpan spaceBelow = spaceProp.ChildElements.First<GridSpan>();
                        if (spaceBelow != null && spaceBelow.Val != null)
                        {
                            grids = spaceBelow.Val.Value;
                        }
                    }
                    // A new Int32Value is created here, so the one attached to the previous cell
                    // keeps its value.
                    row = (int)row + grids;

                }
            }
        }
        /// <summary>
        /// Write table.
        /// </summary>
        ///<param name="table">docx table object.</param>
        ///<param name="xmlWriter">Xml writer output.</param>
        public void WriteTable(Table table, XmlWriter xmlWriter)
        {
            // Reads the TablePr annotation from the earlier passes.
            TablePr properties = table.Annotation<TablePr>();
            TableGrid tableGrid = table.GetFirstChild<TableGrid>();

            // Columns are written before the table body, then the rows.
            xmlWriter.WriteStartElement("table");

            // Check if this table is nested within another table (a table within a cell)
            bool isNestedTable = table.Ancestors<Table>() != null && table.Ancestors<Table>().Count() > 0;

            // Write table positional property. Absolute/Relative is checkd within 
            if (properties.TablePositionProperties != null)
            {
                // A floating table is written with absolute position, or relative when it sits
                // inside another table.
                WriteTablePositionProperties(xmlWriter, properties.TablePositionProperties, isNestedTable);
            }
            else if (properties.TableIndentation != null)
            {
                // Indentation is used only for tables that are not floating; only twips are
                // converted and other unit types give 0.
                float indent = ParseIndentValue(properties.TableIndentation);
                TableJustification justification = properties.TableJustification;
                // margin-left is written only for a positive indent when the table is
                // left-justified or has no justification.
                if ((justification == null || justification.Val == null || justification.Val.HasValue && justification.Val.Value == TableRowAlignmentValues.Left) && indent > 0)
                {
                    xmlWriter.WriteAttributeString("margin-left", indent.ToString());
                }
            }

            // overlap property
            if (properties.TableOverlap != null && properties.TableOverlap.Val != null && properties.TableOverlap.Val.Value == TableOverlapValues.Never)
                xmlWriter.WriteAttributeString("allowOverlap", "false");
            else
                xmlWriter.WriteAttributeString("allowOverlap", "true");

            // Parse columns
            WriteColumn(tableGrid, xmlWriter);

            // Set the rowspan values of the table.
            CreateRowSpan(table);

            // The row spans annotated just before this are read by WriteCell while the rows are
            // written.
            xmlWriter.WriteStartElement("table-body");

            // Only direct rows are written.
            foreach (TableRow row in table.Elements<TableRow>())
            {
                WriteRow(row, xmlWriter, (properties == null) ? null : properties.m_tblBorders);
            }

            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one table-column per gridCol, its twips width multiplied by
        /// DocXConverterImpl.TWIPS_TO_PX and formatted with two decimals.
        /// </summary>
        void WriteColumn(TableGrid tableGrid, XmlWriter xmlWriter)
        {
            // All docx column tag has width property.
            List<GridColumn> docxGridColumns = new List<GridColumn>();
            long sum = 0;
            foreach (GridColumn col in tableGrid.Elements<GridColumn>())
            {
                sum += long.Parse(col.Width);
                docxGridColumns.Add(col);
            }

            // Columns are written in grid order.
            for (int i = 0; i < docxGridColumns.Count; i++)
            {
                xmlWriter.WriteStartElement("table-column");
               
                double value = double.Parse(docxGridColumns[i].Width.Value);
                xmlWriter.WriteAttributeString(
                    "width",
                    string.Format("{0:0.00}", (value * DocXConverterImpl.TWIPS_TO_PX)));

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Annotate table cells on their rowSpan value for faster resolution.
        /// </summary>
        ///<param name="table">table</param>
        void CreateRowSpan(Table table)
        {
            // First pass annotates every cell with its Offset and a default RowSpan of 1; second
            // pass walks vertically merged cells upward and raises the span of the matching cell
            // above.
            List<TableRow> rows = new List<TableRow>();
            foreach (TableRow rw in table.Elements<TableRow>())
            {
                rows.Add(rw);
            }

            // Store the start position of each cell of table
            for (int i = 0; i < rows.Count; i++)
            {
                TableRow current = rows[i];
                // The offset resets to 0 at the start of each row.
                int CellStart = 0;
                List<TableCell> cells = new List<TableCell>();
                foreach (TableCell cell in current.Elements<TableCell>())
                {
                    cells.Add(cell);
                }

                for (int j = 0; j < cells.Count; j++)
                {
                    OpenXmlElement cell = cells[j];
                    // Add annotation for start position
                    Offset offset = new Offset(CellStart);
                    // The offset is the sum of the tcW widths of the cells before this one in the
                    // row.
                    cell.AddAnnotation(offset);

                    TableCellPr docXCell = cell.Annotation<TableCellPr>();
                    TableCellWidth widthCell = null;

                    if (docXCell != null)
                    {
                        widthCell = docXCell.GetFirstChild<TableCellWidth>();
                    }

                    // Default RowSpan
                    RowSpan rowSpan = new RowSpan();
                    // Every cell starts with a span of 1; only cells above a merged cell are
                    // raised later.
                    cell.AddAnnotation(rowSpan);

                    int width;

                    // Added code to account for new internal WordML Schema for width of Table Cells
                    if (widthCell != null && int.TryParse(widthCell.Width, out width))
                    {
                        // Cells without a width, or with a width that does not parse, add nothing
                        // to the offset.
                        CellStart += width;
                    }
                }
            }

            // Calculate
            for (int i = 0; i < rows.Count; i++)
            {
                // Get Row
                TableRow current = rows[i];
                List<TableCell> cells = new List<TableCell>();
                foreach (TableCell cell in current.Elements<TableCell>())
                {
                    cells.Add(cell);
                }
                
                // Iterate each cell in the current row
                for (int j = 0; j < cells.Count; j++)
                {
                    // Spans accumulate on the top cell: when IsVerticalMerged holds for
                    // continuation cells in rows 1 and 2, row 1 adds one to row 0, and row 2 adds
                    // one to row 1 and then, walking on from there, one more to row 0, leaving row
                    // 0 with a span of 3.
                    TableCell curCell = cells[j];
                    // ci tracks the row of the cell currently being matched and moves upward.
                    int ci = i;
                    // Loop until the current cell is merged to a merge cell
                    while (DocXUtils.IsVerticalMerged(curCell))
                    {
                        // Goto previous row
                        if (ci <= 0) break;

                        // When no cell in a row matches, the walk continues with the row above it.
                        TableRow prevRow = rows[--ci];

                        // Iterate items in the list which is bottom-top order.
                        List<TableCell> prevRowCells = new List<TableCell>();
                        foreach (TableCell items in prevRow.Elements<TableCell>())
                        {
                            prevRowCells.Add(items);
                        }

                        // A match needs the same start offset and the same tcW width, so both
                        // cells must carry a tcW.
                        for (int k = 0; k < prevRowCells.Count; k++)
                        {
                            TableCell prevCell = prevRowCells[k];

                            int prevCellOffset = prevCell.Annotation<Offset>().Val;
                            // Check if the grid width and start position combination of current cell and the first merged matches with each other
                            TableCellWidth curGridWidth = curCell.Annotation<TableCellPr>().GetFirstChild<TableCellWidth>();
                            TableCellWidth prevGridWidth = prevCell.Annotation<TableCellPr>().GetFirstChild<TableCellWidth>();

                            // If match found, then join and assign the grid span value with the current one , therefore the new annotation will be added and will have higher span value.
                            // If this is the case, merging should be executed from bottom-top
                            if (
                                prevCell.Annotation<Offset>().Val == curCell.Annotation<Offset>().Val &&
                                curGridWidth.Width.Value == prevGridWidth.Width.Value)
                            {
                                // The upper cell's span grows by one for each merged cell matched
                                // below it.
                                RowSpan prevCellSpan = prevCell.Annotation<RowSpan>();

                                // Merge style
                                OverwriteTableCellBorders(curCell, prevCell);
                                // Update the annotation
                                prevCellSpan.Val = prevCellSpan.Val + 1;
                              
                                // Move down one level
                                curCell = prevCell;
                                // The walk continues from the matched cell, so its own merge state
                                // decides whether to go further up.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the lower cell's bottom and right borders onto the upper cell of a merge, so the
        /// written spanning cell shows the bottom edge of the merged region.
        /// </summary>
        private void OverwriteTableCellBorders(TableCell source, TableCell destination)
        {
            TableCellPr d;
            TableCellPr s;

            // Nothing happens when the lower cell has no borders or the upper cell has no
            // annotation.
            s = source.Annotation<TableCellPr>();
            if (s == null || s.m_tcBorders == null)
            {
                // No TableCellBorders defined for this cell, return
                return;
            }

            d = destination.Annotation<TableCellPr>();
            if (d == null)
            {
                return;
            }

            // The upper cell gets an empty border set when it had none.
            if (d.m_tcBorders == null)
            {
                d.m_tcBorders = new TableCellBorders();
            }

            // Only bottom and right are relevant
            if (s.m_tcBorders.BottomBorder != null)
            {
                // Deep copies, so the two cells do not share border elements.
                d.m_tcBorders.BottomBorder = (BottomBorder)s.m_tcBorders.BottomBorder.CloneNode(true);
            }

            if (s.m_tcBorders.RightBorder != null)
            {
                d.m_tcBorders.RightBorder = (RightBorder)s.m_tcBorders.RightBorder.CloneNode(true);
            }
        }

        private static float ParseIndentValue(TableIndentation tableIndentation)
        {
            // Missing type counts as twips and missing width as 0; only twips are converted to
            // pixels, every other unit gives 0.
            TableWidthUnitValues type = (tableIndentation.Type == null || !tableIndentation.Type.HasValue) ? TableWidthUnitValues.Dxa : tableIndentation.Type.Value;
            int unit = (tableIndentation.Width == null || !tableIndentation.Width.HasValue) ? 0 : tableIndentation.Width.Value;
            float indent = 0;

            switch (type)
            {
                case TableWidthUnitValues.Dxa:
                    indent = DrawingUtil.TwipsToPixels(unit);
                    break;
                default:
                case TableWidthUnitValues.Auto:
                case TableWidthUnitValues.Nil:
                case TableWidthUnitValues.Pct:
                    indent = 0;
                    break;
            }
            return indent;
        }

        /// <summary>
        /// Writes the floating-table position: anchors, alignment and offsets converted from twips
        /// to pixels.
        /// </summary>
        private void WriteTablePositionProperties(XmlWriter writer, TablePositionProperties properties, bool isDescendantOfAnotherTable = default(bool))
        {
            // A floating table nested in another table is positioned relative rather than
            // absolute.
            if (isDescendantOfAnotherTable == false)
            {
                writer.WriteAttributeString("pos", "absolute");
            }
            else
            {
                writer.WriteAttributeString("pos", "relative");
            }

            if (properties.HorizontalAnchor != null)
            {
                switch (properties.HorizontalAnchor.Value)
                {
                    case (HorizontalAnchorValues.Margin):
                        writer.WriteAttributeString("h-relative-to", "margin");
                        break;
                    case (HorizontalAnchorValues.Page):
                        writer.WriteAttributeString("h-relative-to", "page");
                        break;
                    // A text anchor maps to char horizontally, and to line vertically below.
                    case (HorizontalAnchorValues.Text):
                        writer.WriteAttributeString("h-relative-to", "char");
                        break;
                }
            }

            if (properties.VerticalAnchor != null)
            {
                switch (properties.VerticalAnchor.Value)
                {
                    case (VerticalAnchorValues.Margin):
                        writer.WriteAttributeString("v-relative-to", "margin");
                        break;
                    case (VerticalAnchorValues.Page):
                        writer.WriteAttributeString("v-relative-to", "page");
                        break;
                    case (VerticalAnchorValues.Text):
                        writer.WriteAttributeString("v-relative-to", "line");
                        break;
                }
            }

            if (properties.TablePositionYAlignment != null)
            {
                switch (properties.TablePositionYAlignment.Value)
                {
                    case (VerticalAlignmentValues.Bottom):
                        writer.WriteAttributeString("v-align", "bottom");
                        break;
                    case (VerticalAlignmentValues.Center):
                        writer.WriteAttributeString("v-align", "centered");
                        break;
                    case (VerticalAlignmentValues.Inline):
                        writer.WriteAttributeString("v-align", "inline");
                        break;
                    case (VerticalAlignmentValues.Inside):
                        writer.WriteAttributeString("v-align", "inside");
                        break;
                    case (VerticalAlignmentValues.Outside):
                        writer.WriteAttributeString("v-align", "outside");
                        break;
                    case (VerticalAlignmentValues.Top):
                        writer.WriteAttributeString("v-align", "top");
                        break;
                    default:
                        writer.WriteAttributeString("v-align", "absolute");
                        break;
                }
            }

            if (properties.TablePositionXAlignment != null)
            {
                switch (properties.TablePositionXAlignment.Value)
                {
                    case (HorizontalAlignmentValues.Center):
                        writer.WriteAttributeString("h-align", "centered");
                        break;
                    case (HorizontalAlignmentValues.Inside):
                        writer.WriteAttributeString("h-align", "inside");
                        break;
                    case (HorizontalAlignmentValues.Outside):
                        writer.WriteAttributeString("h-align", "outside");
                        break;
                    case (HorizontalAlignmentValues.Left):
                        writer.WriteAttributeString("h-align", "left");
                        break;
                    case (HorizontalAlignmentValues.Right):
                        writer.WriteAttributeString("h-align", "right");
                        break;
                    default:
                        writer.WriteAttributeString("h-align", "absolute");
                        break;
                }
            }

            // Missing offsets are written as 0; offsets are written even when an alignment is also
            // present.
            writer.WriteAttributeString("x", (properties.TablePositionX == null) ? "0" : (DrawingUtil.TwipsToPixels(properties.TablePositionX.Value)).ToString());
            writer.WriteAttributeString("y", (properties.TablePositionY == null) ? "0" : (DrawingUtil.TwipsToPixels(properties.TablePositionY.Value)).ToString());
        }
    }
}
