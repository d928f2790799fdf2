using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using RallaRen.DocumentConversion;
using System.IO;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    /// <summary>
    /// Represents a Word document.
    /// </summary>
    internal class WordDocument
    {
        #region Private Member Variables

        /// <summary>
        /// List of styles defined in the document
        /// </summary>
        private DocXStyleCollection m_styles;

        /// <summary>
        /// The Xml Representation of the document
        /// </summary>
        private DocumentFormat.OpenXml.Wordprocessing.Document document;

        /// <summary>
        /// Handler to parse document xml
        /// </summary>
        private DocXContentHandler m_documentHandler;

        /// <summary>
        /// Handler to handle list related elements
        /// </summary>
        private ListHandler m_listHandler;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the collection of style referenced in the document
        /// </summary>
        public DocXStyleCollection Styles
        {
            get { return m_styles; }
        }

        /// <summary>
        /// Gets the underlying document
        /// </summary>
        public DocumentFormat.OpenXml.Wordprocessing.Document Document
        {
            get { return document; }
        }

        /// <summary>
        /// Gets the list handler associated with the document.
        /// </summary>
        public ListHandler ListHandler
        {
            get { return m_listHandler; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the WordDocument object
        /// </summary>
        /// <param name="doc">WordprocessingDocument</param>
        public WordDocument(WordprocessingDocument doc)
        {
            // Everything below reads the main document part, so a package without one fails here
            // before any handler is built.
            this.document = doc.MainDocumentPart.Document;
            this.m_styles = new DocXStyleCollection(((StylesPart)doc.MainDocumentPart.StyleDefinitionsPart).Styles);

            // Null when the package has no theme or the theme has no font scheme; GetThemeFontName
            // then throws rather than returning a name.
            this._fontScheme = doc.MainDocumentPart.ThemePart?.Theme?.ThemeElements?.Descendants<DocumentFormat.OpenXml.Drawing.FontScheme>().FirstOrDefault();

            this.m_documentHandler = new DocXContentHandler(this);

            // List (Ignored during original development) should be processed before any content extraction process.
            if (doc.MainDocumentPart.NumberingDefinitionsPart != null && doc.MainDocumentPart.NumberingDefinitionsPart.Numbering != null)
            {
                // The list handler has to exist before ExtractProperties runs, since content
                // extraction may look up numbering through this document.
                this.m_listHandler = new ListHandler(this, doc.MainDocumentPart.NumberingDefinitionsPart.Numbering);
            }
            else
            {
                // An empty Numbering stands in for a missing numbering part, so ListHandler is
                // never null and callers need no null check.
                this.m_listHandler = new ListHandler(this, new Numbering());
            }

            this.m_documentHandler.ExtractProperties(document.Body);
        }


        #region Document Cleanup

        /// <summary>
        /// Removes the empty paragraphs at the end of the document body
        /// </summary>
        public void CleanupEmptyParagraphsAtTheEndOfTheDocument()
        {
            var childElems = this.Document.Body.ChildElements;
            // An empty body gives -1 here, and the indexer below then throws.
            int index = childElems.Count - 1;

            // Only remove empty paragraph if it is before last section property.
            // Otherwise if the last paragraph is removed then it will remove the section property which causes issue.
            if (childElems[index] is SectionProperties)
            {
                // Skipping the trailing section properties keeps them in place; only paragraphs in
                // front of them are candidates.
                index--;
            }

            // The loop stops above index 0, so the first body element is never removed, even when
            // it is an empty paragraph.
            for (int index1 = index; index1 > 0; index1--)
            {
                var body_ele = childElems[index1];
                var remove = false;
                // A paragraph with no text is still kept if it holds borders, shading, pictures,
                // drawings, embedded objects, section properties or a style id somewhere below it.
                if (body_ele is Paragraph &&
                    string.IsNullOrEmpty(body_ele.InnerText) && 
                    (!body_ele.HasChildren || !ParagraphContainsDisplayableChildElements(body_ele.ChildElements)))
                {
                    remove = true;
                }
                else
                {
                    // Removal stops at the first element that is not an empty paragraph, so empty
                    // paragraphs earlier in the body survive.
                    break;
                }

                if (remove)
                {
                    // Removing from the live child list is only safe because the walk goes
                    // backwards and each index is read before its removal.
                    this.Document.Body.RemoveChild(body_ele);
                }
                else
                {
                    break;
                }
            }
        }

        public bool ParagraphContainsDisplayableChildElements(OpenXmlElementList childElements)
        {
            // Types are compared exactly, so subclasses of these element types do not count as
            // displayable.
            var UISupportedTypes = new List<System.Type>(new System.Type[] {
                typeof(ParagraphBorders),
                typeof(Shading),
                typeof(Picture),
                typeof(EmbeddedObject),
                typeof(Drawing),
                typeof(SectionProperties),
                typeof(ParagraphStyleId)
            });


            foreach (var child_element in childElements)
            {
                if (UISupportedTypes.Contains(child_element.GetType()))
                {
                    return true;
                }else if (child_element.HasChildren)
                {
                    // Searches every level of descendants, so a displayable element anywhere
                    // inside the paragraph keeps it.
                    if(ParagraphContainsDisplayableChildElements(child_element.ChildElements))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #endregion
        public void RemoveListStyleLink()
        {
            Logger.Debug("Removing list style link");
            // Both list operations are skipped when the handler has no numbering instance.
            if (m_listHandler.NumberingInstance != null)
            {
                m_listHandler.RemoveListStyleLink();
            }
        }
        public void RemoveListOverride()
        {
            Logger.Debug("RemoveListOverride");
            if (m_listHandler.NumberingInstance != null)
            {
                m_listHandler.RemoveListOverride();
            }
        }
        public void ExpandStyle()
        {
            Logger.Debug("Expanding styles");
            if (document.Body != null)
            {
                m_documentHandler.ExpandStyle(document.Body);
            }
        }

        public void RemoveStyleInheritance()
        {
            Logger.Debug("Removing style inheritance");
            if (m_styles != null)
            {
                m_styles.RemoveInheritance();
            }
        }

        public void CascadeProperties()
        {
            Logger.Debug("Cascading properties");
            // Tables, then paragraphs, then runs are cascaded in that order, each starting from
            // its own fresh default.
            TablePr t = WordDocument.InitTable();
            if (document.Body != null)
            {
                m_documentHandler.CascadeTableProperties(document.Body, t);
            }

            ParagraphPr p = InitParagraph();
            if (document.Body != null)
            {
                m_documentHandler.CascadeParaProperties(document.Body, p);
            }

            RunPr r = InitRunCache();
            if (document.Body != null)
            {
                m_documentHandler.CascadeRunProperties(document.Body, r);
            }
        }

        public void ConvertDocument(XmlWriter xmlWriter)
        {
            Logger.Debug("Converting to Flow Document");

            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);

            //Removing inline styles as creating xml writer using xml writer will wite the embeded resources in a tmp stream (inside document open api code)
            //these resources want to follow the same se instead of the inline style we use for the orignal xml writer 
            //the write element will add uniqueness in terms of the id so even the style is defined once it will create duplicate element one with same param and one with default param
            //to avoid this process the flow document xml with xmlwriter with e the inline style config
            var m = new MemoryStream();
            var stl = new XmlWriterSettings();
            stl.ConformanceLevel = ConformanceLevel.Fragment;
            // The body goes into a separate fragment stream first so that WriteBody can register
            // resources, which must be written before the body content.
            var newXml_writer = XmlWriter.Create(m, stl);
            if (document.Body != null)
            {
                if (m_documentHandler.WriteBody(document.Body, newXml_writer))
                {
                    // Closes an element that WriteBody left open when it returns true.
                    newXml_writer.WriteEndElement();
                }
            }
            newXml_writer.Flush();


            // Write the resource element
            xmlWriter.WriteStartElement("resources");

            //Adding font resources in the begining
            xmlWriter.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);

            ((DocXResourceHandler)m_documentHandler.ResourcesHandler).Write(xmlWriter, m_documentHandler);
            xmlWriter.WriteEndElement();

            //Then write the content from the intermediate stream
            m.Seek(0, SeekOrigin.Begin);
            // Copies the buffered body in 5M-character blocks as raw text, so it is not escaped or
            // checked again by the outer writer.
            char[] buffer = new char[1024 * 1024 * 5];
            using (var r = new StreamReader(m))
            {
                int actual_len = 0;
                while ((actual_len = r.Read(buffer, 0, buffer.Length)) > 0)
                {
                    xmlWriter.WriteRaw(buffer, 0, actual_len);
                }
            }

            // Closes the root "document" element opened at the start.
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();


        }

        public static TablePr InitTable()
        {
            return new TablePr();
        }

        public ParagraphPr InitParagraph()
        {
            ParagraphPr p = new ParagraphPr();

            p.Justification = new Justification();
            // Paragraphs are left-justified unless the document defaults set something else, since
            // those defaults are copied over this one.
            p.Justification.Val = JustificationValues.Left;

            DocDefaults d = null;
            if (m_styles != null)
            {
                d = m_styles.DocDefault;
            }
            if (d != null)
            {
                ParagraphPr c = null;
                if (d.ParagraphPropertiesDefault != null && d.ParagraphPropertiesDefault.ParagraphPropertiesBaseStyle != null)
                {
                    c = new ParagraphPr(d.ParagraphPropertiesDefault.ParagraphPropertiesBaseStyle);
                }
                if (c != null)
                {
                    c.CopyPropertyTo(ref p);
                }
            }

            return p;
        }

        public RunPr InitRunCache()
        {
            RunPr r = new RunPr(this);

            r.RunFonts = new RunFonts();
            // Fallback run defaults of Times New Roman, size 20 and automatic color; any run
            // defaults in the document override them.
            r.RunFonts.Ascii = "Times New Roman";

            r.FontSize = new FontSize();
            // Font size is in half-points, so "20" is 10 pt.
            r.FontSize.Val = "20";

            r.Color = new Color();
            r.Color.Val = "auto";

            DocDefaults d = null;
            if (m_styles != null)
            {
                d = m_styles.DocDefault;
            }
            if (d != null)
            {
                RunPr c = null;
                if (d.RunPropertiesDefault != null && d.RunPropertiesDefault.RunPropertiesBaseStyle != null)
                {
                    c = new RunPr(d.RunPropertiesDefault.RunPropertiesBaseStyle, this);
                }
                if (c != null)
                {
                    c.CopyPropertyTo(ref r);
                }
            }

            return r;
        }

        private readonly DocumentFormat.OpenXml.Drawing.FontScheme _fontScheme;

        public string GetThemeFontName(ThemeFontValues themeFontValue)
        {
            // Throws when the document has no theme font scheme, so callers must be prepared for
            // it.
            if (_fontScheme == null)
                throw new InvalidOperationException("The document does not contain font scheme");
            DocumentFormat.OpenXml.Drawing.TextFontType f;
            switch (themeFontValue)
            {

                case ThemeFontValues.MajorHighAnsi:
                // High ANSI and ASCII both map to the Latin typeface of the same major or minor
                // font.
                case ThemeFontValues.MajorAscii:
                    f = _fontScheme.MajorFont.LatinFont;
                    break;
                case ThemeFontValues.MajorBidi:
                    f = _fontScheme.MajorFont.ComplexScriptFont;
                    break;
                case ThemeFontValues.MajorEastAsia:
                    f = _fontScheme.MajorFont.EastAsianFont;
                    break;
                case ThemeFontValues.MinorEastAsia:
                    f = _fontScheme.MinorFont.EastAsianFont;
                    break;
                case ThemeFontValues.MinorHighAnsi:
                case ThemeFontValues.MinorAscii:
                    f = _fontScheme.MinorFont.LatinFont;
                    break;
                case ThemeFontValues.MinorBidi:
                    f = _fontScheme.MinorFont.ComplexScriptFont;
                    break;
                default:
                    // Any theme font value not handled above is rejected instead of falling back
                    // to a default.
                    throw new ArgumentException("Unsupported theme font value: " + themeFontValue.ToString());
            }
            return f.Typeface;
        }
    }
}
