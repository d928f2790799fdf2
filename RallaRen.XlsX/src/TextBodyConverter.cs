/*
 * Renders a shape's text body as a pre-laid-out fixed document placed inside a canvas container.
 * Convert collects the body's child elements and its body properties. Write serializes those
 * children into a separate section fragment and runs it through FlowDocumentProcessor on a page
 * sized from LayoutArea. It then records the reported fonts in the workbook resources and writes
 * the resulting text raw into the container. The body's vertical anchor sets the container's
 * alignment, and a vertical flip on the enclosing shape adds flip and layout attributes;
 * LayoutArea must be set before Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;
using OpenXml = DocumentFormat.OpenXml;
using DrawingML = DocumentFormat.OpenXml.Drawing; // OpenXmlDrawing names the namespace RallaRen.OpenXmlDrawing (RallaRen.Drawing)
using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace RallaRen
{
    internal class TextBodyConverter : XlsXObjectConverter
    {
        public TextBodyConverter(OpenXml.OpenXmlElement element)
            : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.TextBody)
            {
                m_valid = false;
                return;
            }

            m_textBody = (OpenXmlSpreadsheet.TextBody)element;
            if (m_textBody.BodyProperties != null)
            {
                m_bodyProperties = m_textBody.BodyProperties;
            }
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            // Re-read at conversion time; BodyAlign later reads it in Write without a null check.
            m_bodyProperties = m_textBody.GetFirstChild<DrawingML.BodyProperties>();

            foreach (var element in m_textBody.Elements())
            {
                AddChildren(element);
            }

            base.Convert();
        }

        /// <summary>
        /// Returns true only when some paragraph anywhere in the body has non-empty text, so a body
        /// holding only empty paragraphs counts as having no children.
        /// </summary>
        public bool HasChildren()
        {
            if (m_textBody.HasChildren)
            {
                var hasChild = false;
                foreach (var paragraph in m_textBody.Descendants<DrawingML.Paragraph>())
                {
                    if (paragraph.InnerText != null && paragraph.InnerText.Length > 0)
                    {
                        hasChild = true;
                        break;
                    }
                }

                return hasChild;
            }
            return false;
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // Use canvas to draw text, otherwise, the alignment will be screwed up
            xmlWriter.WriteStartElement("para");
            xmlWriter.WriteStartElement("canvas");
            xmlWriter.WriteStartElement("container");
            xmlWriter.WriteAttributeString("align", BodyAlign(m_bodyProperties));

            // Fragment conformance lets this writer hold a lone section element without a
            // document-level declaration.
            var settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
            };
            Stream stream = new MemoryStream();
            var fragWriter = XmlWriter.Create(stream, settings);

            // Set transformation
            var now = OpenXmlElementBase;
            // Climbs from this converter's element to the nearest Shape ancestor. If there is
            // none, the walk stops at the topmost element, and that element's ShapeProperties are
            // checked instead.
            while (now.Parent != null && now.GetType() != typeof(OpenXmlSpreadsheet.Shape))
            {
                now = now.Parent;
            }

            var prop = now?.GetFirstChild<OpenXmlSpreadsheet.ShapeProperties>();
            var transform = prop?.GetFirstChild<DrawingML.Transform2D>();
            if (transform != null)
            {
                if (transform.VerticalFlip != null && transform.VerticalFlip.HasValue && transform.VerticalFlip.Value)
                {
                    // These attributes land on the container element, whose start tag is still
                    // open; the layout area is written only for flipped text.
                    xmlWriter.WriteAttributeString("flip-v", "true");
                    xmlWriter.WriteAttributeString("width", m_layoutArea.Width.ToString());
                    xmlWriter.WriteAttributeString("height", m_layoutArea.Height.ToString());
                    xmlWriter.WriteAttributeString("x", m_layoutArea.X.ToString());
                    xmlWriter.WriteAttributeString("y", m_layoutArea.Y.ToString());
                }
            }

            fragWriter.WriteStartElement("section");

            // Children go to the fragment writer rather than xmlWriter, so they reach the output
            // only after layout.
            base.Write(fragWriter);

            fragWriter.WriteEndElement();

            // The fragment must be flushed and rewound before the processor reads the stream from
            // its start.
            fragWriter.Flush();
            stream.Seek(0, SeekOrigin.Begin);
            var processor = new FlowDocumentProcessor
            {
                SettingsScope = null
            };
            List<string> fonts;
            // The page takes its width, height and margin from the layout area, so the text is
            // laid out within that box.
            processor.ConvertFragment2FixedDocument(stream, m_fixedDocument, new PageDefinition(m_layoutArea.Width, m_layoutArea.Height, m_layoutArea.Margin),
                FlowDocumentProcessor.PredefinedProcessingOptions.SpreadSheet, out fonts, true);

            // The cast expects Parent to be an XlsXContentHandler; any other parent throws
            // InvalidCastException.
            var resources = ((XlsXContentHandler)Parent).Resources.WorkbookResources;
            // add font used in this textbody
            foreach (var font in fonts)
            {
                resources.AddFont(font);
            }

            // write contents
            m_fixedDocument.Seek(0, SeekOrigin.Begin);
            var outputText = new StreamReader(m_fixedDocument).ReadToEnd();
            xmlWriter.WriteRaw(outputText);

            // Closes the container, canvas and para elements, in that order.
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Maps the body's vertical anchor to an alignment name. AnchorCenter set to true, or a
        /// Center anchor, gives center, and a Bottom anchor gives bottom. Every other case,
        /// including a missing anchor, gives top. AnchorCenter is checked first, so it wins even
        /// over a Bottom anchor.
        /// </summary>
        public string BodyAlign(DrawingML.BodyProperties bodyProperties)
        {
            if (bodyProperties.AnchorCenter != null && bodyProperties.AnchorCenter.Value ||
                bodyProperties.Anchor != null && bodyProperties.Anchor.Value ==
                DrawingML.TextAnchoringTypeValues.Center)
            {
                return "center";
            }

            if (bodyProperties.Anchor != null &&
                bodyProperties.Anchor.Value == DrawingML.TextAnchoringTypeValues.Bottom)
            {
                return "bottom";
            }

            if (bodyProperties.Anchor != null &&
                bodyProperties.Anchor.Value == DrawingML.TextAnchoringTypeValues.Top)
            {
                return "top";
            }

            return "top";
        }

        /// <summary>
        /// Gives the page size and margin used for layout and, for flipped text, the attributes
        /// written on the container.
        /// </summary>
        public LayoutArea LayoutArea
        {
            get { return m_layoutArea; }
            set { m_layoutArea = value; }
        }

        private readonly OpenXmlSpreadsheet.TextBody m_textBody;
        private DrawingML.BodyProperties m_bodyProperties;
        private LayoutArea m_layoutArea;

        /// <summary>
        /// Holds the processor's output; it is created once per converter and rewound on each
        /// Write.
        /// </summary>
        private Stream m_fixedDocument = new MemoryStream();
    }

    /// <summary>
    /// A plain value holder for the text box's position, size and margin.
    /// </summary>
    internal struct LayoutArea
    {
        public LayoutArea(float x, float y, float width, float height, float margin)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Margin = margin;
        }

        public float X;
        public float Y;
        public float Width;
        public float Height;
        public float Margin;
    }
}
