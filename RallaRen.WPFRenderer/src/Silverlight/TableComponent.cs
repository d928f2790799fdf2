/*
 * Shared grid logic for table header, body and footer sections. Cells are queued through
 * AddChildren, and UpdateRow gives each queued cell a row and column, skipping positions covered
 * by earlier spans recorded in CellSpanGroup. It also lets a non-wrapping paragraph extend into
 * empty neighbouring cells or into an extra trailing column, then anchors each cell and adds it as
 * a child. AddNewRow must come before a row's cells are placed, because it advances the row index
 * and resets the column index so the next AddNewColumn lands on column 0. AddRow and
 * AddCellToLastRow keep a separate list of TableRow records.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Table component.
    /// </summary>
    internal class TableComponent : UIElementObject
    {
        #region Private Members (x = current processing row and column; max = total rows and columns.)
        /// <summary>
        /// TableRow records built by AddRow. This list is kept apart from the grid placement done
        /// by UpdateRow.
        /// </summary>
        private List<TableRow> m_rows;
        protected Grid m_tableGrid;
        /// <summary>
        /// Records regions that span more than one row or column, so AddNewColumn can skip the
        /// positions they cover.
        /// </summary>
        private CellSpanGroup m_multiCell;

        public List<TableRow> Rows
        {
            get { return m_rows; }
        }

        /// <summary>
        /// -1 means no row or column has been started yet. The first AddNewRow makes the row index
        /// 0, and the first AddNewColumn after it makes the column index 0.
        /// </summary>
        int m_currentRowIdx = -1;
        int m_currentColumnIdx = -1;
        /// <summary>
        /// Highest row and column indexes seen so far, or -1 while the section is empty.
        /// </summary>
        int m_maxRows = -1;
        int m_maxColumns = -1;
        /// <summary>
        /// AddTableColumns replaces this with the caller's list instance, so widths appended or
        /// widened by UpdateRow also appear in that caller's list.
        /// </summary>
        List<double> m_columnWidthList = new List<double>();
        /// <summary>
        /// Set once UpdateRow has appended an overflow column. After that, further overflow widens
        /// that last column instead of adding another one.
        /// </summary>
        bool hasLeftExtent = false;
        /// <summary>
        /// Cells waiting for UpdateRow. They are not children of this component until UpdateRow
        /// places them.
        /// </summary>
        List<TableCell> m_currentRowCells = new List<TableCell>();
        #endregion

        #region Constructors
        public TableComponent()
        {
            m_tableGrid = new Grid();
            m_multiCell = new CellSpanGroup();
            m_rows = new List<TableRow>();
        }

        #endregion

        /// <summary>
        /// Properties.
        /// </summary>
        /// <returns></returns>
        public CellSpanGroup CellSpan
        {
            get { return m_multiCell; }
        }

        /// <summary>
        /// Add children.
        /// </summary>
        /// <param name="child"></param>
        public override void AddChildren(UIElementObject child)
        {
            // Only queues the cell. An object that is not a TableCell throws InvalidCastException.
            m_currentRowCells.Add((TableCell)child);
        }

        /// <summary>
        /// Construct the layout of the visual element.
        /// </summary>
        public override void LoadVisualChildren()
        {
            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren();
            }
            foreach (UIElementObject child in m_children)
            {
                m_tableGrid.Children.Add(child.VisualElement);
            }
        }
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren(front, back);
            }
            foreach (UIElementObject child in m_children)
            {
                // Absolutely positioned drawing objects with a z-index go onto the front canvas
                // when ZIndex is 0 or more and onto the back canvas otherwise. Everything else
                // goes into this section's grid.
                if (child is DrawingObject dp)
                {
                    if (dp.LayoutOptions.Position == Position.Absolute && dp.HasZIndex)
                    {
                        dp.ActualParent = this;
                        if (dp.ZIndex >= 0)
                        {
                            front.Children.Add(child.VisualElement);
                        }
                        else
                        {
                            back.Children.Add(child.VisualElement);
                        }
                    }
                    else
                    {
                        m_tableGrid.Children.Add(child.VisualElement);
                    }
                }
                else
                {
                    m_tableGrid.Children.Add(child.VisualElement);
                }
            }
        }
        #region Add Cell methods
        public void AddNewRow()
        {
            // The row definition has no height set, so it sizes to its content.
            m_tableGrid.RowDefinitions.Add(new RowDefinition());
            m_currentRowIdx++;

            // Records the widest column index of the row just finished before the column index is
            // reset.
            if (m_maxColumns < m_currentColumnIdx)
            {
                m_maxColumns = m_currentColumnIdx;
            }
            if (m_maxRows < m_currentRowIdx)
            {
                m_maxRows = m_currentRowIdx;
            }
            m_currentColumnIdx = -1;
        }

        public void AddRow(Dictionary<string, string> _attributes)
        {
            m_rows.Add(new TableRow(_attributes));
        }

        public void AddCellToLastRow(TableCell tc)
        {
            if(m_rows.Count != 0)
                m_rows[m_rows.Count - 1].AddCell(tc);
        }

        //For the first non-empty row.
        public void AddNewRow(double height)
        {
            RowDefinition rowDefinition = new RowDefinition();
            // MinHeight makes the row at least this tall while still letting it grow with its
            // content.
            rowDefinition.MinHeight = height;
            m_tableGrid.RowDefinitions.Add(rowDefinition);
            m_currentRowIdx++;

            if (m_maxColumns < m_currentColumnIdx)
            {
                m_maxColumns = m_currentColumnIdx;
            }
            if (m_maxRows < m_currentRowIdx)
            {
                m_maxRows = m_currentRowIdx;
            }
            m_currentColumnIdx = -1;
        }

        public void AddNewColumn()
        {
            m_currentColumnIdx++;
            
            // Skips columns already covered by a span. For example, if the cell at row 0, column 1
            // has a rowspan of 2, then on row 1 the call after column 0 moves from 1 on to 2.
            while (m_multiCell.IsInMulticell(m_currentRowIdx, m_currentColumnIdx))
            {
                m_currentColumnIdx++;
            }
            
            if (m_currentColumnIdx > m_maxColumns)
            {
                m_maxColumns = m_currentColumnIdx;
            }
        }
        #endregion

        #region Current row and column Methods
        public int CurrentRowIdx
        {
            get { return m_currentRowIdx; }
        }

        public int CurrentColumnIdx
        {
            get { return m_currentColumnIdx; }
        }

        public int MatrixMapRowNumber
        {
            get 
            {
                // Takes the larger of the highest plain row index and every span's row extent,
                // then adds 1 to turn an index into a count. For example, m_maxRows 2 with a span
                // reaching row 4 gives 5; an empty section gives 0.
                int max = m_maxRows;
                foreach (Cell c in this.CellSpan.CellList)
                {
                    if (c.lastRow > max)
                    {
                        max = c.lastRow;
                    }
                    if (c.firstRow > max)
                    {
                        max = c.firstRow;
                    }
                }
                return max + 1; 
            }
        }

        public int MatrixMapColumnNumber
        {
            get 
            {
                // Like the row count, but over the column extents of the spans, plus 1.
                int max = m_maxColumns;
                foreach (Cell c in this.CellSpan.CellList)
                {
                    if (c.lastColumn > max)
                    {
                        max = c.lastColumn;
                    }
                    if (c.firstColumn > max)
                    {
                        max = c.lastColumn;
                    }
                }
                return max + 1; 
            }
        }
        #endregion

        #region Add span cell
        public void AddMultiCell(int rowIdx, int columnIdx, int rowspan, int colspan)
        {
            int rowEndIdx = 0, columnEndIdx = 0;
            // A span of 0 or 1 both mean a single position. For example, rowIdx 2 with rowspan 3
            // ends at row 4, and colspan 1 ends at columnIdx.
            if (rowspan > 1)
            {
                rowEndIdx = rowIdx + rowspan - 1;
            }
            else
            {
                rowEndIdx = rowIdx;
            }
            if (colspan > 1)
            {
                columnEndIdx = columnIdx + colspan - 1;
            }
            else
            {
                columnEndIdx = columnIdx;
            }
            // Only cells that cover more than one position are recorded as spans.
            if (rowIdx != rowEndIdx || columnIdx != columnEndIdx)
            {
                m_multiCell.AddCell(rowIdx, columnIdx, rowEndIdx, columnEndIdx);
            }
        }
        #endregion

        #region Column Width Methods
        public void AddTableColumns(List<double> columnWidthList)
        {
            this.m_columnWidthList = columnWidthList;
            // Adds one column definition per width, each a fixed pixel GridLength.
            for (int i = 0; i < columnWidthList.Count; i++)
            {
                m_tableGrid.ColumnDefinitions.Add(new ColumnDefinition());
                m_tableGrid.ColumnDefinitions[i].Width = new GridLength(columnWidthList[i]);
            }
        }


        public override FrameworkElement VisualElement
        {
            get
            {
                return m_tableGrid;
            }
        }


        public List<double> ColumnWidthList
        {
            get 
            {
                return m_columnWidthList;
            }
        }

        public void UpdateRow()
        {
            // Cells are taken from the front of the queue, so they are placed in the order
            // AddChildren received them.
            while (m_currentRowCells.Count != 0)
            {
                TableCell left = m_currentRowCells[0];
                m_currentRowCells.RemoveAt(0);

                // Cells that have content and no row span may extend sideways. Empty cells and
                // row-spanning cells are placed at the next free column as they are.
                if (left.Children.Count != 0 && left.RowSpan <= 1)
                {
                    AddNewColumn();
                    left.RowIdx = m_currentRowIdx;
                    left.ColumnIdx = m_currentColumnIdx;
                    
                    // Applies only when the first child is exactly a Paragraph, not a subclass,
                    // and the cell does not wrap.
                    if (!left.Wrap && left.Children[0].GetType() == typeof(Paragraph))
                    {
                        // Repeats while the paragraph is wider than the cell's width, computed
                        // from the current column widths and the cell's column span.
                        while (((Paragraph)left.Children[0]).Width > left.GetCellWidth(m_columnWidthList))
                        {
                            // When no cells remain in the row, the overflow goes into a trailing
                            // column. For example, a paragraph 150 wide in a cell 100 wide gets a
                            // new column 50 wide and its span grows by one.
                            if (m_currentRowCells.Count == 0)
                            {
                                AddNewColumn();

                                if (hasLeftExtent)
                                {
                                    m_columnWidthList[m_columnWidthList.Count - 1] = System.Math.Max((m_columnWidthList[m_columnWidthList.Count - 1]), ((Paragraph)left.Children[0]).Width - left.GetCellWidth(m_columnWidthList));
                                    m_tableGrid.ColumnDefinitions[m_columnWidthList.Count - 1].Width = new GridLength(m_columnWidthList[m_columnWidthList.Count - 1]);
                                }
                                else
                                {
                                    m_columnWidthList.Add(((Paragraph)left.Children[0]).Width - left.GetCellWidth(m_columnWidthList));
                                    m_tableGrid.ColumnDefinitions.Add(new ColumnDefinition());
                                    m_tableGrid.ColumnDefinitions[m_columnWidthList.Count - 1].Width = new GridLength(m_columnWidthList[m_columnWidthList.Count - 1]);
                                    hasLeftExtent = true;
                                }
                                left.IncrementColumnSpan();
                                break;
                            }
                            // A following cell with content stops the extension, and the paragraph
                            // stays wider than its cell.
                            if (m_currentRowCells[0].Children.Count != 0)
                                break;
                            // A following empty cell is absorbed: the span grows and that cell is
                            // dropped from the queue, so it is never placed as a child.
                            left.IncrementColumnSpan();
                            m_currentRowCells.RemoveAt(0);
                        }
                    }

                    // Registers the span only after any widening, so the final column span is the
                    // one recorded.
                    AddMultiCell(left.RowIdx, left.ColumnIdx, left.RowSpan, left.ColumnSpan);
                    left.AnchorCellInTable();
                    base.AddChildren(left);
                    
                }

                else
                {
                    AddNewColumn();
                    left.RowIdx = m_currentRowIdx;
                    left.ColumnIdx = m_currentColumnIdx;
                    AddMultiCell(left.RowIdx, left.ColumnIdx, left.RowSpan, left.ColumnSpan);
                    left.AnchorCellInTable();
                    base.AddChildren(left);
                }
            }

            // Starts an empty queue for the next row.
            m_currentRowCells = new List<TableCell>();
        }
        #endregion
    }
}
