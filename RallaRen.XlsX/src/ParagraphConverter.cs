/*
 * Converts a DrawingML paragraph into a para element. Convert stores the paragraph properties and
 * adds every child element as a child before handing over to the base Convert. Write translates
 * those properties onto the para element and lets the base Write emit the content between its
 * tags.
 */
using System.Linq;
using System.Xml;
using OpenXml = DocumentFormat.OpenXml;
using DrawingML = DocumentFormat.OpenXml.Drawing; // OpenXmlDrawing names the namespace RallaRen.OpenXmlDrawing (RallaRen.Drawing)

namespace RallaRen
{
    internal class ParagraphConverter : XlsXObjectConverter
    {
        public ParagraphConverter(OpenXml.OpenXmlElement element)
            : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.Paragraph)
            {
                m_valid = false;
                return;
            }

            m_paragraph = (DrawingML.Paragraph)element;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            // Read here rather than in the constructor; this is null when the paragraph has no
            // properties element.
            m_paragraphProperties = m_paragraph.GetFirstChild<DrawingML.ParagraphProperties>();

            // That means the we have a empty run, then the text will be "" in all.
            if (m_paragraph.Elements().Count() == 2 &&
                m_paragraph.ElementAt(0) is DrawingML.ParagraphProperties &&
                m_paragraph.ElementAt(1) is DrawingML.EndParagraphRunProperties)
            {
                // Marking the paragraph invalid makes Write emit nothing for it, not even an empty
                // para element.
                m_valid = false;
                return;
            }

            // Every child, including the properties elements, is passed to AddChildren, and
            // base.Convert runs only after all of them are added.
            foreach (var element in m_paragraph.Elements())
            {
                AddChildren(element);
            }

            base.Convert();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            xmlWriter.WriteStartElement("para");
            FlowPropertyTranslator.TranslateProperty(m_paragraphProperties, xmlWriter);

            base.Write(xmlWriter);

            xmlWriter.WriteEndElement();
        }

        private readonly DrawingML.Paragraph m_paragraph;
        private DrawingML.ParagraphProperties m_paragraphProperties;
    }
}
