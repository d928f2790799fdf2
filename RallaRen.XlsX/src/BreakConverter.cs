/*
 * Turns a DrawingML line break into output markup: a run carrying the break's translated run
 * properties and a single preserved space, followed by an empty break element. Any element that is
 * not a line break is marked invalid in the constructor, and Convert and Write then return without
 * doing anything.
 */
using System.Xml;
using OpenXmlBreak = DocumentFormat.OpenXml.Drawing.Break;
using RunProperties = DocumentFormat.OpenXml.Drawing.RunProperties;
using OpenXml = DocumentFormat.OpenXml;

namespace RallaRen
{
    internal class BreakConverter : XlsXObjectConverter
    {
        public BreakConverter(OpenXml.OpenXmlElement element)
            : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.LineBreak)
            {
                m_valid = false;
                return;
            }

            m_break = (OpenXmlBreak)element;
            m_runProperties = m_break.RunProperties;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            m_runProperties = m_break.RunProperties;
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            xmlWriter.WriteStartElement("run");
            var resources = GetResources();

            // Without resources, a handler built over an empty color scheme stands in, so run
            // properties can still be translated.
            if (resources!= null)
            {
                FlowPropertyTranslator.TranslateProperty(m_runProperties, xmlWriter, resources.WorkbookResources.SchemeColorHandler);
            }
            else
            {
                var handler = new SchemeColorHandler(new OpenXml.Drawing.ColorScheme());
                FlowPropertyTranslator.TranslateProperty(m_runProperties, xmlWriter, handler);
            }

            // write a space to occupy a line
            xmlWriter.WriteStartElement("text");
            // xml:space="preserve" keeps the lone space from being treated as insignificant
            // whitespace, so the run still takes up a line.
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
            xmlWriter.WriteString(" ");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();

            // The break element is written after the run closes, as its sibling rather than inside
            // it.
            xmlWriter.WriteStartElement("break");
            xmlWriter.WriteEndElement();
        }

        private readonly OpenXmlBreak m_break;
        private RunProperties m_runProperties;
    }
}
