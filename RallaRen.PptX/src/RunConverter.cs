/*
 * Turns one DrawingML text run into a "run" element of the output XML. The constructor keeps the
 * element only if it is a run, and Convert and Write do nothing otherwise. Convert must run before
 * Write, since Write reads the properties Convert builds. Any EndParagraphRunProperties must be
 * set before Convert to be applied.
 */
using System;
using System.Xml;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DrawingML = DocumentFormat.OpenXml.Drawing; // OpenXmlDrawing names the namespace RallaRen.OpenXmlDrawing (RallaRen.Drawing)

namespace RallaRen
{
    class RunConverter : PptXObjectConverter
    {
        private Run m_run; // OpenXML element
        private PptXRunProperties m_runProperties;
        private EndParagraphRunProperties m_endParagraphRunProperties;
        
        public RunConverter(OpenXmlElement element, IPptXObjectConverter parent)
            : base(element, parent)
        {
            if (OpenXmlUtil.GetElementType(element) != OpenXmlElementType.Run)
            {
                m_valid = false;
                return;
            }
            m_run = (Run)element;

        }
        
        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            m_runProperties = new PptXRunProperties(this);
            ExtractProperties();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            var text = m_run.Text;
            xmlWriter.WriteStartElement("run");

            m_runProperties.WriteProperties(xmlWriter);

            xmlWriter.WriteStartElement("text");
            // The xml prefix, the local name space and an empty namespace produce
            // xml:space="preserve", so leading and trailing spaces in the run text are kept.
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");

            if (m_runProperties.HyperlinkHandler != null)
            {
                // The href attribute is written here, before any text, because an XmlWriter cannot
                // add attributes to an element once content has been written into it.
                m_runProperties.HyperlinkHandler.WriteHrefAttribute(xmlWriter);
            }

            // A missing or empty text writes a single space, so the text element is never empty.
            if (text == null || string.IsNullOrEmpty(text.Text))
            {
                xmlWriter.WriteString(" ");
            }
            else
            {
                xmlWriter.WriteString(text.Text);
            }

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        public PptXRunProperties RunProperties
        {
            get
            {
                return m_runProperties;
            }
        }

        public EndParagraphRunProperties EndParagraphRunProperties
        {
            get
            {
                return m_endParagraphRunProperties;
            }
            set
            {
                m_endParagraphRunProperties = value;
            }
        }

        public void ExtractProperties()
        {
            // Three sources are applied in order: the paragraph's inherited run properties, then
            // the first rPr of the run, then the end-paragraph properties held in the field at
            // this moment.
            var paragraphConverter = GetParent<ParagraphConverter>();
            paragraphConverter.ExtractProperties(m_runProperties);
            m_runProperties.UpdateProperties(m_run.Descendants<DrawingML.RunProperties>().GetFirstElementFromEnum());
            m_runProperties.UpdateProperties(m_endParagraphRunProperties);
        }
    }
}
