/*
 * Builds a table row's cells so that every column is filled. It inserts placeholder clones where
 * row spans from earlier rows reach into this row, and registers new row spans with the section's
 * CellSpanGroup. Rows with no cells added this way are skipped when the context is DocXExport or
 * PptXExport.
 */
using DocumentFormat.OpenXml;
using System;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableRowObject : BaseObject
    {
        /// <summary>
        /// Next column to fill in this row, advanced past each added cell's columnspan.
        /// </summary>
        private int m_cellIdx;

        public override void AddChildren(BaseObject child)
        {
            // The row must already sit under a TableComponent inside a TableObject when cells are
            // added, since both ancestors are looked up here.
            CellSpanGroup multiCell = GetAncestor<TableComponent>().MultiCell;

            int nextIdx = multiCell.NextFreeColIdx(m_cellIdx);

            int colCount = GetAncestor<TableObject>().NoOfColumns;
            int colIdx = m_cellIdx;
            // Fills the held columns before the new cell with clones, one DecreaseSpan per clone,
            // stepping by the head cell's columnspan.
            while (colIdx < nextIdx)
            {
                TableCellObject c = multiCell.GetSpanCell(colIdx).SpanClone();
                c.Parent = this;
                m_children.Add(c);
                var prevIdx = colIdx;
                if (multiCell.GetSpanCell(colIdx).Attributes.ContainsKey("columnspan"))
                {
                    colIdx += Convert.ToInt32(multiCell.GetSpanCell(colIdx).Attributes["columnspan"]);
                }
                else
                {
                    colIdx += 1;
                }
                multiCell.DecreaseSpan(prevIdx);
            }

            m_cellIdx = nextIdx;

            if (child.Attributes.ContainsKey("rowspan") && Convert.ToInt32(child.Attributes["rowspan"]) > 1)
            {
                // The span is registered with rowspan-1, the rows left after this one. A rowspan
                // of 1 spans no later rows, so nothing is registered for it.
                multiCell.AddSpanCell(m_cellIdx, Convert.ToInt32(child.Attributes["rowspan"]) - 1, (TableCellObject)child);
            }

            child.Parent = this;
            m_children.Add(child);
            m_cellIdx += (child.Attributes.ContainsKey("columnspan")) ? Convert.ToInt32(child.Attributes["columnspan"]) : 1;

            // When only held columns remain, their clones are added now; ColSpanMax is reread on
            // each pass because DecreaseSpan may lower it. With 2 columns and B at column 1
            // spanning 2 rows, adding C at column 0 in the next row appends B's clone at 1.
            if (multiCell.OnlySpanCells(m_cellIdx, colCount))
            {
                int trailingColIdx = m_cellIdx;
                while (trailingColIdx <= multiCell.ColSpanMax)
                {
                    TableCellObject c = multiCell.GetSpanCell(trailingColIdx).SpanClone();
                    c.Parent = this;
                    m_children.Add(c);
                    var prevIdx = trailingColIdx;
                    if (multiCell.GetSpanCell(trailingColIdx).Attributes.ContainsKey("columnspan"))
                    {
                        trailingColIdx += Convert.ToInt32(multiCell.GetSpanCell(trailingColIdx).Attributes["columnspan"]);
                    }
                    else
                    {
                        trailingColIdx += 1;
                    }
                    multiCell.DecreaseSpan(prevIdx);
                }
            }
        }

        public override void Write(DocumentExportContext ctx, OpenXmlElement elem)
        {
            // m_cellIdx stays 0 only if AddChildren never ran.
            if (m_cellIdx == 0)
            {
                if (ctx is DocXExport || ctx is PptXExport)
                    return;
            }

            OpenXmlElement row = ctx.Write(this, elem);
            foreach (BaseObject child in Children)
            {
                child.Write(ctx, row);
            }
            ctx.EndTableRow(row);
        }
    }
}
