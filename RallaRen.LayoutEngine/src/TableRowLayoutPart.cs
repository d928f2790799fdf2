/*
 * Inline part for one table row whose cell markup is already built as a string. Writing it emits a
 * table-row element, with the row's height when that height is positive, and inserts the markup
 * unchanged.
 */
using System.Drawing;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class TableRowLayoutPart : InlineLayoutPart
    {
        private string _rowContent;
        private bool _hasSpannedCells;

        public TableRowLayoutPart(TableRow tableRow, string rowContent, bool hasSpannedCells, InlineMetrics inlineMetrics, SizeF size, LayoutPartContainer container)
            : base(inlineMetrics, size, container)
        {
            GeneratingObject = tableRow;
            _rowContent = rowContent;
            _hasSpannedCells = hasSpannedCells;
        }

        public override void WriteXml(XmlWriter pen, Resources res)
        {
            var tableRow = (TableRow) GeneratingObject;

            pen.WriteStartElement("table-row");

            if (tableRow.Height > 0)
            {
                pen.WriteAttributeString("height", tableRow.Height.ToString());
            }

            // WriteRaw inserts the string without escaping or checking it, so the string must
            // already be well-formed XML that belongs inside table-row.
            pen.WriteRaw(_rowContent);
            pen.WriteEndElement();
        }

        public bool HasSpannedells
        {
            get
            {
                return _hasSpannedCells;
            }
        }
    }
}
