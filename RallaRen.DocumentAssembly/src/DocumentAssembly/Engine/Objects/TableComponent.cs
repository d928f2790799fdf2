/*
 * Base for table header, body and footer sections. Each owns the CellSpanGroup its rows consult
 * while cells are added, and measures its own height for layout. The height is computed once from
 * the rows and then cached; a cell with a row span shares its height equally among the rows it
 * covers.
 */
using System;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableComponent : BaseObject
    {
        /// <summary>
        /// Each section starts with its own span tracker, so row spans are tracked separately per
        /// section unless MultiCell is replaced.
        /// </summary>
        private CellSpanGroup m_multiCell = new CellSpanGroup();
        public CellSpanGroup MultiCell
        {
            get
            {
                return m_multiCell;
            }
            set
            {
                m_multiCell = value;
            }
        }

        double m_ComputedHeight;
        bool m_HasComputedHeight;

        public override double GetLayoutHeight(DocumentExportContext ctx)
        {
            // After the first successful computation the cached value is returned, so rows or
            // cells added later are not counted.
            if (m_HasComputedHeight == false)
            {
                ComputeHeight(ctx);
            }
            return m_ComputedHeight;
        }

        private void ComputeHeight(DocumentExportContext ctx)
        {
            double currHeight = 0.0;
            var tableObj = GetAncestor<TableObject>();
            // Without a TableObject ancestor, the height stays 0 and the flag stays unset, so the
            // next call tries again.
            if (tableObj == null)
            {
                return;
            }
            int colCount = tableObj.NoOfColumns;

            double[] cellHeights = new double[colCount]; //array to store heights of cells spanning across multiple rows.
            int[] cellRowSpans = new int[colCount]; //array to store rowspan values of cells spanning across multiple rows.

            foreach (BaseObject taroChildObj in m_children) //rows level
            {
                TableRowObject tableRow = taroChildObj as TableRowObject;
                if (tableRow != null)
                {
                    var maxRowHeight = 0.0;
                    var tarrColCounter = 0;
                    while ((tarrColCounter < colCount) && (cellRowSpans[tarrColCounter] > 0)) //leading columns held by spans from earlier rows.
                    {
                        maxRowHeight = Math.Max(cellHeights[tarrColCounter], maxRowHeight);
                        cellRowSpans[tarrColCounter]--;
                        tarrColCounter++;
                    }
                    foreach (BaseObject tarrChildObj in tableRow.Children) //cells level
                    {
                        TableCellObject tableCell = tarrChildObj as TableCellObject;
                        // Clones stand in the columns of spans from earlier rows, which the loops
                        // over cellRowSpans count, so they are skipped here.
                        if (tableCell != null && !(tableCell.Attributes.ContainsKey("rowspan") && tableCell.Attributes["rowspan"] == TableCellObject.EXTRA_ROW_SPAN_CELL))
                        {
                            // A "columnspan" of 0, or one that does not parse, counts as one
                            // column.
                            int columnSpan = 1;
                            int cellColSpan;
                            if (tarrChildObj.Attributes.ContainsKey("columnspan") &&
                                int.TryParse(tarrChildObj.Attributes["columnspan"], out cellColSpan) && (cellColSpan != 0))
                            {
                                columnSpan = cellColSpan;
                            }
                            int rowSpan = 1;
                            int cellRowSpan;
                            if (tarrChildObj.Attributes.ContainsKey("rowspan") &&
                                int.TryParse(tarrChildObj.Attributes["rowspan"], out cellRowSpan) && (cellRowSpan != 0))
                            {
                                rowSpan = cellRowSpan;
                            }
                            // A "rowspan" that fails to parse counts as 1.
                            var avgCellHeight = tableCell.GetLayoutHeight(ctx) / rowSpan; //for cells spanning across multiple rows

                            maxRowHeight = Math.Max(avgCellHeight, maxRowHeight);
                            
                            // Each covered column remembers the average and how many later rows
                            // still share it; those rows pick it up through the leading and
                            // trailing while loops.
                            if (rowSpan > 1) 
                            {
                                for (int colCounter = tarrColCounter; colCounter != tarrColCounter + columnSpan; colCounter++)
                                {
                                    cellHeights[colCounter] = avgCellHeight;
                                    cellRowSpans[colCounter] = rowSpan-1;

                                }
                            }

                            tarrColCounter += columnSpan;

                            while ((tarrColCounter < colCount) && (cellRowSpans[tarrColCounter] > 0)) //for adding effects of a multiple vertically spanning cell till all rows is covered.
                            {
                                maxRowHeight = Math.Max(cellHeights[tarrColCounter], maxRowHeight);
                                cellRowSpans[tarrColCounter]--;
                                tarrColCounter++;
                            }
                            // Reaching the last column ends the row, so any cells past colCount
                            // are not measured.
                            if (tarrColCounter == colCount) //Exit from outer loop.
                            {
                               break;
                            }
                        }
                    }
                    // Row height is the largest share seen. With 2 columns, a first row of A
                    // (rowspan 2, height 40) and B (height 10) gives max(20, 10) = 20 and leaves
                    // column 0 holding 20 for one more row. A second row with C (height 30) gives
                    // max(20, 30) = 30, so the section measures 50.
                    currHeight += maxRowHeight;
                }
            }
            m_ComputedHeight = currHeight;
            m_HasComputedHeight = true;
        }
    }
}
