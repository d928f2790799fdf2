/*
 * Converts a text field element into an output run that uses the paragraph's run properties,
 * overridden by the field's own. It writes the field's text or, for a slide-number field, the
 * number of the slide being written. Convert must run before Write, because Write uses the run
 * properties that Convert creates.
 */
using System;
using DocumentFormat.OpenXml;
using System.Xml;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using Ap = DocumentFormat.OpenXml.ExtendedProperties;

namespace RallaRen
{

    internal class FieldConverter : PptXObjectConverter
    {
        private A.Field m_field;
        private PptXRunProperties m_runProperties;

        public FieldConverter(OpenXmlElement element, IPptXObjectConverter parent)
            : base(element, parent)
        {
            // Only an element of exactly type A.Field is accepted; anything else marks the
            // converter invalid and leaves m_field null.
            if (element.GetType() != typeof(A.Field))
            {
                m_valid = false;
                return;
            }

            m_field = (A.Field)element;
        }

        public override void Convert()
        {
            m_runProperties = new PptXRunProperties(this);
            ExtractProperties();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            A.Text fieldText = m_field.Text;
            xmlWriter.WriteStartElement("run");
            m_runProperties.WriteProperties(xmlWriter);
            xmlWriter.WriteStartElement("text");
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
            // A slide-number field is resolved at write time from the nearest
            // PresentationConverter ancestor, whose counter reads 1 on the first slide. Any other
            // field writes its cached text, and a field without text writes an empty text element.
            if (m_field.Type != null && (m_field.Type).ToString() == "slidenum")
            {
                xmlWriter.WriteString(GetParent<PresentationConverter>().SlideNumber.ToString());
            }
            else if (fieldText != null && fieldText.Text != null)
            {
                xmlWriter.WriteString(fieldText.Text);
            }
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
            // Paragraph properties are applied first so that the field's own first run-properties
            // element, applied next, overrides them.
            parent.ExtractProperties(m_runProperties);
            A.RunProperties runProperties = OpenXmlUtil.GetFirstElementFromEnum<A.RunProperties>(m_field.Descendants<A.RunProperties>());
                

            m_runProperties.UpdateProperties(runProperties);
        }
    }
}
