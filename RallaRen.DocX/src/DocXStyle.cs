/*
 * Wraps one Word style element and resolves its table, row, cell, paragraph and run property sets,
 * plus its conditional table formatting, into helper objects. Construction reads each section of
 * the style element. When a section is present, it first copies the parent style's matching set
 * and then the style's own set on top. The parent is found through the owning collection by the
 * basedOn id, so at that point only styles already registered there can be found.
 * RemoveInheritance later flattens the whole chain (document defaults, then the parent, then the
 * style itself) and marks the style so this happens once.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Linq;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    internal class DocXStyle
    {
        /// <summary>
        /// Owning collection, used to look up the parent style by id.
        /// </summary>
        private DocXStyleCollection m_documentStyles;

        /// <summary>
        /// The basedOn child of the style element, or null; cleared once inheritance is removed,
        /// after which GetParentStyle returns null.
        /// </summary>
        private OpenXmlElement m_basedOn;

        private RunPr m_runProperties;

        private TablePr m_tableProperties;

        /// <summary>
        /// Row and cell sets start null and are created only when a trPr or tcPr section is read or
        /// a copy targets them.
        /// </summary>
        private TableRowPr m_rowProperties;

        private TableCellPr m_cellProperties;

        private ParagraphPr m_paragraphProperties;

        /// <summary>
        /// Document defaults, applied only when RemoveInheritance flattens the style.
        /// </summary>
        private readonly DocDefaults _defaultStyle;

        private Style m_style;

        /// <summary>
        /// Set before the parent is flattened, so a cycle of basedOn links stops when it comes back
        /// to a style already being processed.
        /// </summary>
        private bool _isInheritanceRemoved;

        /// <summary>
        /// Conditional formatting entries (tblStylePr) of this style, one object per entry read.
        /// </summary>
        private TableStylePropertiesList m_tableStyles = new TableStylePropertiesList();

        public ParagraphPr ParagraphProperties
        {
            get
            {
                return m_paragraphProperties;
            }
        }

        public RunPr RunProperties
        {
            get
            {
                return m_runProperties;
            }
        }

        public TablePr TableProperties
        {
            get
            {
                return m_tableProperties;
            }
        }

        public TableRowPr TableRowProperties
        {
            get
            {
                return m_rowProperties;
            }
        }

        public TableCellPr TableCellProperties
        {
            get
            {
                return m_cellProperties;
            }
        }

        public TableStylePropertiesList TableStylePropertiesList
        {
            get
            {
                return m_tableStyles;
            }
        }

        /// <summary>
        /// Gives back the underlying Style element itself.
        /// </summary>
        public static implicit operator Style(DocXStyle style)
        {
            return style.StyleElement;
        }

        /// <summary>
        /// Creates empty paragraph, run and table sets but leaves the row and cell sets null; used
        /// directly only as the scratch target when flattening.
        /// </summary>
        private DocXStyle(DocXStyleCollection documentStyles)
        {
            m_documentStyles = documentStyles;
            m_paragraphProperties = new ParagraphPr();
            m_runProperties = new RunPr();
            m_tableProperties = new TablePr();
        }

        /// <summary>
        /// Keeps the defaults for later and reads the style element at once, so a parent style is
        /// inherited here only if it is already in the collection.
        /// </summary>
        public DocXStyle(Style styleTemp, DocDefaults defaultStyle, DocXStyleCollection documentStyles)
            : this(documentStyles)
        {
            _defaultStyle = defaultStyle;
            InitStyles(styleTemp);
        }

        /// <summary>
        /// Seeds the sets with document defaults. Only line spacing is taken from the paragraph
        /// defaults, and only font size, complex-script size, languages and fonts from the run
        /// defaults, each as a clone so the defaults themselves stay untouched. Missing defaults or
        /// parts are skipped.
        /// </summary>
        private void InitDefaultStyles(DocDefaults defaultStyle)
        {
            if (defaultStyle == null)
            {
                return;
            }
            if (defaultStyle.ParagraphPropertiesDefault != null)
            {
                ParagraphPropertiesBaseStyle paragraphPropertiesBaseStyle = defaultStyle.ParagraphPropertiesDefault.ParagraphPropertiesBaseStyle;
                if (paragraphPropertiesBaseStyle != null && paragraphPropertiesBaseStyle.SpacingBetweenLines != null)
                {
                    m_paragraphProperties.SpacingBetweenLines = (SpacingBetweenLines)paragraphPropertiesBaseStyle.SpacingBetweenLines.Clone();
                }
            }
            if (defaultStyle.RunPropertiesDefault != null)
            {
                RunPropertiesBaseStyle runPropertiesBaseStyle = defaultStyle.RunPropertiesDefault.RunPropertiesBaseStyle;
                if (runPropertiesBaseStyle != null)
                {
                    if (runPropertiesBaseStyle.FontSize != null)
                    {
                        m_runProperties.FontSize = (FontSize)runPropertiesBaseStyle.FontSize.Clone();
                    }
                    if (runPropertiesBaseStyle.FontSizeComplexScript != null)
                    {
                        m_runProperties.FontSizeComplexScript = (FontSizeComplexScript)runPropertiesBaseStyle.FontSizeComplexScript.Clone();
                    }
                    if (runPropertiesBaseStyle.Languages != null)
                    {
                        m_runProperties.Languages = (Languages)runPropertiesBaseStyle.Languages.Clone();
                    }
                    if (runPropertiesBaseStyle.RunFonts != null)
                    {
                        m_runProperties.RunFonts = (RunFonts)runPropertiesBaseStyle.RunFonts.Clone();
                    }
                }
            }
        }

        private void InitStyles(Style styleTemp)
        {
            m_style = styleTemp;
            // Must be read before GetParentStyle, which depends on it.
            m_basedOn = GetElement(styleTemp, "basedOn");
            DocXStyle parentStyle = GetParentStyle();
            OpenXmlElement element = GetElement(styleTemp, "trPr");
            if (element != null)
            {
                // The parent's set is copied first and the style's own set second, so own values
                // are applied last; when the style has no trPr, the parent's row set is not taken
                // at this stage.
                if (parentStyle != null && parentStyle.TableRowProperties != null)
                {
                    TableRowPr parentRowProperties = new TableRowPr((OpenXmlElement)parentStyle.TableRowProperties);
                    parentRowProperties.CopyPropertyTo(ref m_rowProperties);
                }
                TableRowPr rowProperties = new TableRowPr(element);
                rowProperties.CopyPropertyTo(ref m_rowProperties);
            }
            element = GetElement(styleTemp, "tblPr");
            if (element != null)
            {
                if (parentStyle != null && parentStyle.TableProperties != null)
                {
                    TablePr parentTableProperties = new TablePr((OpenXmlElement)parentStyle.TableProperties);
                    parentTableProperties.CopyPropertyTo(ref m_tableProperties);
                }
                TablePr tableProperties = new TablePr(element);
                tableProperties.CopyPropertyTo(ref m_tableProperties);
            }
            element = GetElement(styleTemp, "tcPr");
            if (element != null)
            {
                if (parentStyle != null && parentStyle.TableCellProperties != null)
                {
                    TableCellPr parentCellProperties = new TableCellPr((OpenXmlElement)parentStyle.TableCellProperties);
                    parentCellProperties.CopyPropertyTo(ref m_cellProperties);
                }
                TableCellPr cellProperties = new TableCellPr(element);
                cellProperties.CopyPropertyTo(ref m_cellProperties);
            }
            element = GetElement(styleTemp, "pPr");
            if (element != null)
            {
                if (parentStyle != null && parentStyle.ParagraphProperties != null)
                {
                    ParagraphPr parentParagraphProperties = new ParagraphPr((OpenXmlElement)parentStyle.ParagraphProperties);
                    parentParagraphProperties.CopyPropertyTo(ref m_paragraphProperties);
                }
                ParagraphPr paragraphProperties = new ParagraphPr(element);
                paragraphProperties.CopyPropertyTo(ref m_paragraphProperties);
            }
            element = GetElement(styleTemp, "rPr");
            if (element != null)
            {
                if (parentStyle != null && parentStyle.RunProperties != null)
                {
                    RunPr parentRunProperties = new RunPr(parentStyle.RunProperties);
                    parentRunProperties.CopyPropertyTo(ref m_runProperties);
                }
                // The font names on the source rPr are passed through Utils.Sanitize and written
                // back, so the document's own style element is changed in place.
                if (element.GetFirstChild<RunFonts>() != null)
                {
                    RunFonts runFonts = element.GetFirstChild<RunFonts>();
                    if (runFonts.EastAsia != null)
                    {
                        runFonts.EastAsia.Value = Utils.Sanitize(runFonts.EastAsia.Value, InputFormat.OOXML, Utils.SanitizeType.XmlText);
                    }
                    if (runFonts.Ascii != null)
                    {
                        runFonts.Ascii.Value = Utils.Sanitize(runFonts.Ascii.Value, InputFormat.OOXML, Utils.SanitizeType.XmlText);
                    }
                    if (runFonts.HighAnsi != null)
                    {
                        runFonts.HighAnsi.Value = Utils.Sanitize(runFonts.HighAnsi.Value, InputFormat.OOXML, Utils.SanitizeType.XmlText);
                    }
                }
                // A complex-script size in the style replaces the inherited one and clears the
                // inherited plain font size before the style's own run set is copied over.
                if (element.GetFirstChild<FontSizeComplexScript>() != null)
                {
                    FontSizeComplexScript fontSizeComplexScript = element.GetFirstChild<FontSizeComplexScript>();
                    m_runProperties.FontSizeComplexScript = (FontSizeComplexScript)fontSizeComplexScript.Clone();
                    m_runProperties.FontSize = null;
                }
                RunPr runProperties = new RunPr(element);
                runProperties.CopyPropertyTo(ref m_runProperties);
            }
            // Every tblStylePr child is wrapped and added; no merging with the parent's entries
            // happens here.
            if (styleTemp.ChildElements.OfType<TableStyleProperties>() != null)
            {
                foreach (TableStyleProperties item in styleTemp.ChildElements.OfType<TableStyleProperties>())
                {
                    m_tableStyles.Add(new TableStylePr(item));
                }
            }
        }

        private Style StyleElement
        {
            get
            {
                return m_style;
            }
            set
            {
                m_style = value;
            }
        }

        /// <summary>
        /// Flattens this style so its sets hold the combined result of defaults, parent chain and
        /// its own values, and detaches it from its parent.
        /// </summary>
        public void RemoveInheritance()
        {
            if (!_isInheritanceRemoved)
            {
                // Read before m_basedOn is cleared, because afterwards GetParentStyle would return
                // null.
                DocXStyle parentStyle = GetParentStyle();
                _isInheritanceRemoved = true;
                m_basedOn = null;
                // Scratch style that collects the merge: defaults first, then the already
                // flattened parent, then this style's own sets, each later copy going onto the
                // result of the earlier ones.
                DocXStyle docXStyle = new DocXStyle(m_documentStyles);
                docXStyle.InitDefaultStyles(_defaultStyle);
                if (parentStyle != null)
                {
                    // The parent is flattened first so its sets already include its own ancestors
                    // and the defaults. Example: for A based on B based on C, A flattens B, which
                    // flattens C, before B is copied.
                    parentStyle.RemoveInheritance();
                    Logger.Debug("Removing inheritance for style " + m_style.StyleId.ToString() + " and parent " + parentStyle.m_style.StyleId.ToString());
                    parentStyle.CopyPropertiesTo(docXStyle);
                }
                CopyPropertiesTo(docXStyle);
                // The merged result is copied back into this style's own sets.
                docXStyle.CopyPropertiesTo(this);
            }
        }

        /// <summary>
        /// Returns the first direct child whose local name matches, ignoring the namespace, or
        /// null.
        /// </summary>
        private OpenXmlElement GetElement(Style style, string elementName)
        {
            foreach (OpenXmlElement item in style.ChildElements)
            {
                if (item.LocalName == elementName)
                {
                    return item;
                }
            }
            return null;
        }

        public string GetID()
        {
            return m_style.StyleId;
        }

        public string GetName()
        {
            // Null when the style has no name element or no value.
            return m_style.StyleName?.Val?.Value;
        }

        public OpenXmlElement GetBasedOn()
        {
            return m_basedOn;
        }

        public DocXStyle GetParentStyle()
        {
            if (m_basedOn == null)
            {
                return null;
            }
            // Reads the val attribute in basedOn's namespace; a missing attribute gives a null id
            // and so no parent.
            string value = m_basedOn.GetAttribute("val", m_basedOn.NamespaceUri).Value;
            return m_documentStyles.GetStyleByID(value);
        }

        /// <summary>
        /// Copies each non-null set into the destination through its CopyPropertyTo, which creates
        /// the destination set when it is null; conditional entries are merged by type.
        /// </summary>
        private void CopyPropertiesTo(DocXStyle destination)
        {
            if (m_paragraphProperties != null)
            {
                m_paragraphProperties.CopyPropertyTo(ref destination.m_paragraphProperties);
            }
            if (m_runProperties != null)
            {
                m_runProperties.CopyPropertyTo(ref destination.m_runProperties);
            }
            if (m_tableProperties != null)
            {
                m_tableProperties.CopyPropertyTo(ref destination.m_tableProperties);
            }
            if (m_rowProperties != null)
            {
                m_rowProperties.CopyPropertyTo(ref destination.m_rowProperties);
            }
            if (m_cellProperties != null)
            {
                m_cellProperties.CopyPropertyTo(ref destination.m_cellProperties);
            }
            if (m_tableStyles != null && m_tableStyles.Count != 0)
            {
                m_tableStyles.CopyPropertiesTo(destination.m_tableStyles);
            }
        }
    }
}
