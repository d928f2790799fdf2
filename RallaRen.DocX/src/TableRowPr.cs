/*
 * Extends the row properties element and keeps a separate copy of its row justification, which is
 * the only value copied between instances and the only one written out.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml;

namespace RallaRen
{
    internal class TableRowPr : TableRowProperties, IPropertyCollection
    {
        private TableJustification m_jc;

        private const string trHeight = "trHeight";

        private const string gridBefore = "gridBefore";

        private const string gridAfter = "gridAfter";

        private const string jc = "jc";

        public TableRowPr()
        {
        }

        /// <summary>
        /// The base element is rebuilt from the source's outer XML, and the jc child is cloned into
        /// m_jc.
        /// </summary>
        public TableRowPr(OpenXmlElement tableRowProperties)
            : base(tableRowProperties.OuterXml)
        {
            OpenXmlElement childElement = DocXUtils.GetChildElement(tableRowProperties, jc);
            if (childElement != null)
            {
                m_jc = (TableJustification)childElement.CloneNode(true);
            }
        }

        /// <summary>
        /// Creates the target when null; other row settings are not carried over.
        /// </summary>
        public void CopyPropertyTo(ref TableRowPr destination)
        {
            if (destination == null)
            {
                destination = new TableRowPr();
            }
            TableRowPr tableRowPr = this;
            if (tableRowPr.m_jc != null)
            {
                destination.m_jc = (TableJustification)tableRowPr.m_jc.CloneNode(true);
            }
        }

        /// <summary>
        /// Writes one attribute named after the element's local name, with the justification value
        /// as text.
        /// </summary>
        public void WriteAttributes(XmlWriter pen)
        {
            if (m_jc != null)
            {
                pen.WriteAttributeString(m_jc.LocalName, (string)m_jc.Val);
            }
        }
    }
}
