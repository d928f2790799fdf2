/*
 * Wraps a table cell's content in a table-cell element whose attributes come from the cell. These
 * are any spans above one, the width and colour of each border side the cell has enabled, and the
 * alignment, fill and padding. A wrap flag is written in every case. Closing the element needs
 * nothing from the lines.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class TableCellContainer : LayoutPartContainer
    {
        private readonly TableCell _cell;

        public TableCellContainer(TableCell cell)
        {
            _cell = cell;
        }

        public override void WriteContainerBegin(XmlWriter pen)
        {
            pen.WriteStartElement("table-cell");
            WriteCellProperties(pen, _cell);
        }

        /// <summary>
        /// A cell counts as merged only through its column span; a row span alone leaves this
        /// false.
        /// </summary>
        public bool IsMergedCell => _cell.ColumnSpan > 1;

        public bool IsWrapText => _cell.WrapText;

        public override void WriteContainerEnd(XmlWriter pen, List<LayoutLine> lines)
        {
            pen.WriteEndElement();
        }

        private void WriteCellProperties(XmlWriter pen, TableCell cell)
        {
            // Spans of 1 or less are left out, so a missing attribute means the cell covers a
            // single column or row.
            if (cell.ColumnSpan > 1)
                pen.WriteAttributeString("columnspan", cell.ColumnSpan.ToString());

            if (cell.RowSpan > 1)
                pen.WriteAttributeString("rowspan", cell.RowSpan.ToString());

            // A side's border width and colour are written only when that side is enabled, even if
            // the cell has values for them.
            if (cell.BorderTop)
            {
                cell.Properties.WriteProperty("border-top-width", pen);
                cell.Properties.WriteProperty("border-top-color", pen);
            }
            if (cell.BorderLeft)
            {
                cell.Properties.WriteProperty("border-left-width", pen);
                cell.Properties.WriteProperty("border-left-color", pen);
            }
            if (cell.BorderRight)
            {
                cell.Properties.WriteProperty("border-right-width", pen);
                cell.Properties.WriteProperty("border-right-color", pen);
            }
            if (cell.BorderBottom)
            {
                cell.Properties.WriteProperty("border-bottom-width", pen);
                cell.Properties.WriteProperty("border-bottom-color", pen);
            }
            cell.Properties.WriteProperty("align", pen);

            cell.Properties.WriteProperty("fill", pen);
            cell.Properties.WriteProperty("padding", pen);
            // Unlike the spans, wrap is always written, as either "true" or "false".
            if (cell.WrapText)
                pen.WriteAttributeString("wrap", "true");
            else
                pen.WriteAttributeString("wrap", "false");
        }
    }
}
