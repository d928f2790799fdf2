/*
 * Converts a DrawingML text run into a run element that carries the run's translated properties
 * and a text child holding the run's text with whitespace preserved. Non-run elements are marked
 * invalid and produce nothing.
 */
using System.Xml;
using OpenXml = DocumentFormat.OpenXml;
using DrawingML = DocumentFormat.OpenXml.Drawing; // OpenXmlDrawing names the namespace RallaRen.OpenXmlDrawing (RallaRen.Drawing)

namespace RallaRen
{
    internal class RunConverter : XlsXObjectConverter
    {
        public RunConverter(OpenXml.OpenXmlElement element)
            : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.Run)
            {
                m_valid = false;
                return;
            }
            m_run = (DrawingML.Run)element;
            m_runProperties = m_run.RunProperties;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            m_runProperties = m_run.RunProperties;
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // The run's text element is required here, because its Text value is written below
            // without a null check.
            var text = m_run.Text;
            xmlWriter.WriteStartElement("run");
            var resources = GetResources();

            // Without resources, a handler built over an empty color scheme stands in, so the
            // properties can still be translated.
            if (resources != null)
            {
                FlowPropertyTranslator.TranslateProperty(m_runProperties, xmlWriter, resources.WorkbookResources.SchemeColorHandler);
            }
            else
            {
                var handler = new SchemeColorHandler(new DrawingML.ColorScheme());
                FlowPropertyTranslator.TranslateProperty(m_runProperties, xmlWriter, handler);
            }

            xmlWriter.WriteStartElement("text");
            // xml:space="preserve" keeps leading, trailing and repeated spaces in the run text.
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
            xmlWriter.WriteString(text.Text);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }

        private readonly DrawingML.Run m_run;
        private DrawingML.RunProperties m_runProperties;
    }
}
