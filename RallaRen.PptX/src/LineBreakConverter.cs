/*
 * Converts a line-break element into output: an empty break element followed by a run holding one
 * space. That run is styled with the paragraph's run properties, overridden by the break's own.
 * Convert creates those properties and must run before Write, and both do nothing when the element
 * is not a line break.
 */
using System;

using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml;
using System.Xml;

namespace RallaRen
{
    internal class LineBreakConverter : PptXObjectConverter
    {
        private A.Break m_break;
        private PptXRunProperties m_runProperties;

        public LineBreakConverter(OpenXmlElement element, IPptXObjectConverter parent)
            : base(element, parent)
        {
            if (OpenXmlUtil.GetElementType(element) != OpenXmlElementType.LineBreak)
            {
                m_valid = false;
                return;
            }

            m_break = (A.Break)element;
        }

        public override void Convert()
        {
            if (!m_valid)
                return;

            m_runProperties = new PptXRunProperties(this);
            ExtractProperties();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
                return;

            xmlWriter.WriteStartElement("break");
            xmlWriter.WriteEndElement();
            
            // The run after the break gives the new line a run with the break's formatting, even
            // when no text follows it.
            xmlWriter.WriteStartElement("run");
            m_runProperties.WriteProperties(xmlWriter);
            xmlWriter.WriteStartElement("text");
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
            xmlWriter.WriteString(" ");
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        public PptXRunProperties RunProperties
        {
            get { return m_runProperties; }
        }

        public void ExtractProperties()
        {
            ParagraphConverter parent = GetParent<ParagraphConverter>();
            // Paragraph properties come first and the break's first run-properties element
            // overrides them, the same order FieldConverter uses.
            parent.ExtractProperties(m_runProperties);
            A.RunProperties runProperties = OpenXmlUtil.GetFirstElementFromEnum<A.RunProperties>(m_break.Descendants<A.RunProperties>());


            m_runProperties.UpdateProperties(runProperties);
        }
    }
}
