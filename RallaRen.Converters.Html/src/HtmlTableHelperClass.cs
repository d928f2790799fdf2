/*
 * Buffers a table's XML in a fragment writer backed by memory, while it records each row's cell
 * widths, spans and content, so that column definitions can be computed and written ahead of the
 * rows. Callers write the rows through the XmlWriter property. They call AddTableRow for each row
 * and AddTableCellWidth and AddTableCellContent for each cell. CheckColumnContent then condenses
 * into row 0 which columns hold content and sets noCollapsingCol. WriteColumnWidths reads those
 * flags, gives empty columns' widths to their neighbours, matches widths under spanning cells,
 * writes table-column elements from row 0, and then appends the buffered XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace RallaRen
{
    class HtmlTableHelperClass
    {
        /// <summary>
        /// Set when any added cell has a rowspan other than 1. When it is set, WriteColumnWidths
        /// writes no table-column elements and only copies the buffered XML.
        /// </summary>
        private bool hasRowSpan = false;
        /// <summary>
        /// Scratch flag inside WriteColumnWidths: true when a later row has a spanning cell within
        /// a span's range, which excludes that row from width matching.
        /// </summary>
        private bool hasColSpan = false;
        /// <summary>
        /// Set by CheckColumnContent when every row-0 entry before the last has content, and it
        /// stops WriteColumnWidths from collapsing empty columns. Nothing in this class clears it
        /// again.
        /// </summary>
        private bool noCollapsingCol = false;
        /// <summary>
        /// Writer for the table body. Its output goes to m_memoryStream and is held back until
        /// WriteColumnWidths writes it after the column definitions.
        /// </summary>
        private XmlWriter m_xmlWriter;
        public XmlWriter XmlWriter
        {
            set { m_xmlWriter = value; }
            get { return m_xmlWriter; }
        }
        /// <summary>
        /// Index of the row being recorded; -1 before the first AddTableRow.
        /// </summary>
        private int m_currentTableRowIndex = 0;
        private MemoryStream m_memoryStream = new MemoryStream();
        /// <summary>
        /// Per-cell record. Width is the cell's full width and ColSpan the number of columns it
        /// covers. hasContent starts false and is set by AddTableCellContent, and in row 0 it is
        /// reused as a flag for each column.
        /// </summary>
        private struct TableCell {
            public double Width;
            public int ColSpan;
            public bool hasContent;
        }
        /// <summary>
        /// One inner list per row, with entries in cell order. Once spans occur, a cell's position
        /// in its row differs from its column, which WriteColumnWidths tracks separately in i.
        /// </summary>
        private List<List<TableCell>> m_tableCellWidths = new List<List<TableCell>>();
        
        
        /// <summary>
        /// Each instance owns one buffer and one writer; the buffer is rewound and copied at the
        /// end of WriteColumnWidths.
        /// </summary>
        public HtmlTableHelperClass()
        {
            m_currentTableRowIndex = -1; //the value gets incremented after AddTableRows so setting it to 0 is incorrect 
            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance lets the buffer hold a run of sibling row elements without a
            // single root.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            m_xmlWriter = XmlWriter.Create(m_memoryStream, settings);
        }

        #region tableCell structure described
        /*   7. Table layout
*
*   We organize table cells in a different way than one might expect.  We
*   specifically take into account that tables may lack columns defining the
*   widths of cells they contain.  This approach is consistent with the
*   latest CSS2 working draft. (26 Sep. 2000)
*
*
*   For example, the table below has 2 columns, but there are 3 cells in
*   the 3rd row.
*       _______________________
*       |      |      |       |
*       |______|______|_______|
*       |         |    |       |
*       |         |    |       |
*       |_________|____|_______|
*       |   |   |   |   |   |  |  
*       |___|___|___|___|___|__|   
*
*   Then, m_tabelCellWidths will look like this:
*       ___________________  
*       | 37.5 | 37.5 | d |
*       |______|______|___|
*       |     50      | 0 |
*       |             |   |
*       |_____________|___|
*       | 15 | 15 | 15 |60 |  
*       |____|____|___|___|
*/
        #endregion

        /// <summary>
        /// Conform col counts and calculate columns that needs to be removed for collapsing columns
        /// </summary>
        /// <param name="pen"></param>
        public void CheckColumnContent(XmlWriter pen)
        {
            #region table is not empty
            // An empty table changes nothing.
            if (m_tableCellWidths.Count != 0)
            {
                //find the first row declaring width of columns, in case there's empty cell
                int maxColumnCount = 0;
                TableCell content;

                #region find the correct size of columns
                //find max cell number in every row which shows the width of columns
                for (int i = 0; i < m_tableCellWidths.Count; i++ )
                {
                    // The first pass turns each row's entry 0 into a flag for the whole row: true
                    // when any cell in the row has content, false when none does. A row (no, yes,
                    // no) reaches j = 1, marks entry 0 true and stops; a row (no, no) reaches its
                    // last cell and marks entry 0 false. The same loop records the longest row in
                    // maxColumnCount.
                    for (int j = 0; j < m_tableCellWidths[i].Count; j++)
                    {
                        if (maxColumnCount < m_tableCellWidths[i].Count)
                        {
                            maxColumnCount = m_tableCellWidths[i].Count;
                        }

                        //if the last cell of row in tablecell doesn't have content, then its value ColSpan should be changed
                        if (!m_tableCellWidths[i][j].hasContent  )
                        {
                            if (j + 1 == m_tableCellWidths[i].Count) //find the last column which doesn't have any content
                            {
                                // The result is stored on entry 0 of the row. A row with no cells
                                // has no entry and is skipped.
                                content = m_tableCellWidths[i][0];
                                content.hasContent = false;
                                m_tableCellWidths[i][0] = content;
                            }
                        }
                        else
                        {
                            content = m_tableCellWidths[i][0];
                            content.hasContent = true;
                            m_tableCellWidths[i][0] = content;
                            break;// we have to just check the column which contains content
                        }
                    }
                }
                #endregion
                #region Confirm number of columns

                //confirm number of columns in every row
                for (int i = 0; i < maxColumnCount; i++)
                {
                    // The second pass gives row 0 one flag per column. Rows are scanned top to
                    // bottom, and the first cell with content in column i marks row0[i] true and
                    // ends the scan. If the last row's cell in that column has no content, row0[i]
                    // is marked false, and rows shorter than i are skipped. Example: rows (a, b),
                    // (c*, d), (e, f, g), with * meaning content, give column 0 true at row 1,
                    // column 1 false at row 2, and column 2 appended to row 0 as empty.
                    for (int j = 0; j < m_tableCellWidths.Count; j++)
                    {
                        if (i < m_tableCellWidths[j].Count)
                        {
                            TableCell temptableCell = m_tableCellWidths[j][i];

                            if (!temptableCell.Equals(null) && !m_tableCellWidths[j][i].hasContent)
                            {
                                //Correct the missing width of last column based on first row
                                if (j == m_tableCellWidths.Count - 1)
                                {
                                    // When the last row is longer than row 0, row 0 gets a new
                                    // empty entry for that column, with ColSpan 1 and the widest
                                    // single-column width in that column.
                                    if (i >= m_tableCellWidths[0].Count)
                                    {
                                        temptableCell.ColSpan = 1;
                                        temptableCell.hasContent = false; //it is for rows which have no width of last column
                                        temptableCell.Width = MaxColumnWidth(i, 0);
                                        m_tableCellWidths[0].Add(temptableCell);
                                    }
                                    else
                                    {
                                        // Otherwise the existing row-0 entry for the column is
                                        // marked empty.
                                        content = m_tableCellWidths[0][i];
                                        content.hasContent = false;
                                        m_tableCellWidths[0][i] = content;
                                    }
                                }

                            }
                            else
                            {
                                if (i < m_tableCellWidths[0].Count)
                                {
                                    // A cell with content marks its column in row 0. For column 0
                                    // this overwrites the row flag from the first pass.
                                    content = m_tableCellWidths[0][i];
                                    content.hasContent = true;
                                    m_tableCellWidths[0][i] = content;
                                    break;// we have to just check the column which contains content
                                }

                            }
                        }
                    }
                }
                #endregion
                #region Check any content in the first column of tableCell to avoid collapsing it
                //because fitting width in dom creation may generate width of a column as 0px, it can not be removed
                for (int i = 0; i < m_tableCellWidths[0].Count; i++)
                {
                    // The third pass sets noCollapsingCol only if the scan reaches the last row-0
                    // entry, which happens only when every earlier entry has content. Flags (yes,
                    // yes, no) set it; with (yes, no, yes) the loop stops at index 1 and the field
                    // keeps its value.
                    TableCell tempCell = m_tableCellWidths[0][i];
                    //if the last column is empty, then it generates collapsing column, do not remove it.
                    if (i + 1 == m_tableCellWidths[0].Count )
                    {
                        noCollapsingCol = true;
                    }
                    if (!tempCell.hasContent)
                    {
                        break; //an empty column was found, so columns may still be collapsed
                    }
                } 
                #endregion
            } 
            #endregion
        }
        public void AddTableRow()
        {
            // A list's Capacity is zero only before its first row list is added, so this reset
            // runs on the first call of an instance.
            if (m_currentTableRowIndex == -1 && m_tableCellWidths.Capacity == 0)
            {
                this.hasRowSpan = false; //we assume that there is no rowspan in the table and check it in AddTableWidths()
            }
            // The row index and row count advance together, so each call appends exactly one new
            // row list below.
            m_currentTableRowIndex++;
            //we need to write colgroup in the Xml before any row, so we have to wait to see some table cells then find out
            //the the maximum width for each table individually. Then we will write colgroup before first row of each table
            if (m_tableCellWidths.Count <= m_currentTableRowIndex)
            {
                //new table
                m_tableCellWidths.Add(new List<TableCell>());
            }
        }
        /// <summary>
        /// keep track of new cell to realize whether the cell is empty or not
        /// </summary>
        /// <returns></returns>
        public bool AddTableCellContent()
        {
            //don't change first row content
            if (m_currentTableRowIndex > 0 && m_currentTableRowIndex < m_tableCellWidths.Count && m_tableCellWidths[m_currentTableRowIndex].Count != 0)
            {
                // Marks whichever cell was added last in the current row. Row 0 is never marked
                // here, so its flags come only from CheckColumnContent, and false is returned when
                // nothing was marked.
                TableCell tablecell = m_tableCellWidths[m_currentTableRowIndex][m_tableCellWidths[m_currentTableRowIndex].Count - 1];
                tablecell.hasContent = true;
                m_tableCellWidths[m_currentTableRowIndex][m_tableCellWidths[m_currentTableRowIndex].Count - 1] = tablecell;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Records a cell in the current row, or records nothing and returns false before the first
        /// AddTableRow.
        /// </summary>
        public bool AddTableCellWidth(double width, int colSpan, int rowSpan)
        {
            // The rowspan check comes first, so a rowspan turns off column-width output for the
            // whole table even when the cell is not recorded.
            if (rowSpan != 1)
            {
                hasRowSpan = true;
            }
            if (m_currentTableRowIndex >= 0)
            {
                m_tableCellWidths[m_currentTableRowIndex].Add(new TableCell() { ColSpan = colSpan, Width = width });
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reads the hasContent and noCollapsingCol state left by CheckColumnContent.
        /// </summary>
        public void WriteColumnWidths(XmlWriter pen)
        {
            // Flush pushes the writer's pending output into m_memoryStream before the stream is
            // rewound and copied at the end.
            m_xmlWriter.Flush();

            if (m_tableCellWidths.Count != 0)
            {
                TableCell content;
                double thatColumnsMaxWidth = 0;
                // i is the column of cell k in row j; it advances by each cell's span, while k is
                // only the cell's position in the row.
                int i = 0;
                // When a rowspan is present, widths are not changed and no table-column elements
                // are written.
                if (!hasRowSpan)
                {
                    int index = 0;

                    #region write table colgroup

                    //it handles rowspan and colspan
                    for (int j = 0; j < m_tableCellWidths.Count; j++)
                    {
                        // startrow begins at the current row, and the span handling moves it to
                        // the next row first.
                        int startrow = j;
                        // The column counter restarts for every row.
                        i = 0;
                        for (int k = 0; k < m_tableCellWidths[j].Count; k++)
                        {
                            #region it checks the last column if it has no content and clears it
                            // Column collapsing. A column whose row-0 flag shows no content, while
                            // noCollapsingCol is unset, gives its width to neighbouring columns.
                            // That width is the widest single-column cell in the column. The
                            // column is then set to width 0 and span 1 in every row, with
                            // hasContent kept, and zero-width columns are left out of the
                            // table-column output.
                            if (k < m_tableCellWidths[0].Count)
                            {
                                #region empty last cell's width detection
                                if (!m_tableCellWidths[0][k].hasContent)
                                {
                                    if (!noCollapsingCol)
                                    {
                                        // tempindex1 starts at k and is moved by the neighbour
                                        // searches. A middle column splits its width in half
                                        // between the nearest non-zero columns on each side: row-0
                                        // widths 100, 40, 60 with the middle column empty become
                                        // 120, 0, 80.
                                        int tempindex1 = k;
                                        TableCell tableCell;
                                        //in the middle column should be empty and others should have
                                        if (k > 0 && k < m_tableCellWidths[0].Count - 1)
                                        {
                                            tableCell = m_tableCellWidths[0][k - 1];

                                            if (!tableCell.Equals(null))
                                            {
                                                tableCell = m_tableCellWidths[0][k + 1];
                                                if (!tableCell.Equals(null))
                                                {
                                                    #region
                                                    content = m_tableCellWidths[0][tempindex1 - 1];
                                                    // Walks left past zero-width columns, so tempindex1
                                                    // - 1 ends at the nearest non-zero column unless the
                                                    // walk reaches the first column.
                                                    while (content.Width == 0)
                                                    {
                                                        tempindex1--; //because we want to find the last cell which is not empty
                                                        if (tempindex1 < 1)
                                                        {
                                                            break;
                                                        }
                                                        content = m_tableCellWidths[0][tempindex1 - 1];
                                                    }
                                                    if (tempindex1 >= 1)
                                                    {
                                                        content.Width = content.Width + (MaxColumnWidth(k, 0) / 2);
                                                        m_tableCellWidths[0][tempindex1 - 1] = content;
                                                    }
                                                    else
                                                    {
                                                        // With no non-zero column on the left, the whole
                                                        // width goes to the right neighbour and the column
                                                        // is zeroed at once.
                                                        content = m_tableCellWidths[0][k + 1];
                                                        content.Width = content.Width + MaxColumnWidth(k, 0);
                                                        m_tableCellWidths[0][k + 1] = content;
                                                        for (int m = 0; m < m_tableCellWidths.Count; m++)
                                                        {
                                                            if (k < m_tableCellWidths[m].Count)
                                                            {
                                                                content = m_tableCellWidths[m][k];
                                                                content.Width = 0;
                                                                content.ColSpan = 1;
                                                                content.hasContent = m_tableCellWidths[m][k].hasContent;
                                                                m_tableCellWidths[m][k] = content;
                                                            }
                                                        }
                                                    }

                                                    content = m_tableCellWidths[0][tempindex1 + 1];
                                                    // The right-hand walk starts from where the left
                                                    // walk ended and moves right past zero-width
                                                    // columns.
                                                    while (content.Width == 0)
                                                    {
                                                        tempindex1++; //because we want to find the last cell which is not empty
                                                        if (tempindex1 + 1 == m_tableCellWidths[0].Count)
                                                        {
                                                            break;
                                                        }
                                                        content = m_tableCellWidths[0][tempindex1 + 1];
                                                    }
                                                    if (tempindex1 + 1 != m_tableCellWidths[0].Count)
                                                    {
                                                        content.Width = content.Width + (MaxColumnWidth(k, 0) / 2);
                                                        m_tableCellWidths[0][tempindex1 + 1] = content;
                                                    }
                                                    else
                                                    {
                                                        // With no non-zero column on the right, the half
                                                        // width is added to the nearest non-zero column at
                                                        // or left of k.
                                                        for (int m = k; m >= 0; m--)
                                                        {
                                                            if (m_tableCellWidths[0][m].Width != 0)
                                                            {
                                                                content = m_tableCellWidths[0][m];
                                                                content.Width = content.Width + MaxColumnWidth(k, 0);
                                                                m_tableCellWidths[0][m] = content;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    // Column k is then zeroed in every row long enough
                                                    // to reach it.
                                                    for (int m = 0; m < m_tableCellWidths.Count; m++)
                                                    {
                                                        if (k < m_tableCellWidths[m].Count)
                                                        {
                                                            content = m_tableCellWidths[m][k];
                                                            content.Width = 0;
                                                            content.ColSpan = 1;
                                                            content.hasContent = m_tableCellWidths[m][k].hasContent;
                                                            m_tableCellWidths[m][k] = content;
                                                        }
                                                    }
                                                    #endregion
                                                }
                                            }
                                        }
                                        // A struct never equals null, so this case applies only
                                        // when k is the last row-0 entry. Its whole width goes to
                                        // the nearest non-zero column on the left: widths 50, 70,
                                        // 30 with the last column empty become 50, 100, 0.
                                        bool hasRightNeighbour = false;
                                        if (k + 1 != m_tableCellWidths[0].Count)
                                        {
                                            tableCell = m_tableCellWidths[0][k + 1];
                                            hasRightNeighbour = !tableCell.Equals(null);
                                        }
                                        if (!hasRightNeighbour)
                                        {
                                            content = m_tableCellWidths[0][tempindex1 - 1];
                                            while (content.Width == 0)
                                            {
                                                tempindex1--; //because we want to find the last cell which is not empty
                                                if (tempindex1 < 1)
                                                {
                                                    break;
                                                }
                                                content = m_tableCellWidths[0][tempindex1 - 1];
                                            }
                                            if (tempindex1 >= 1)
                                            {
                                                content.Width = content.Width + MaxColumnWidth(k, 0);
                                                m_tableCellWidths[0][tempindex1 - 1] = content;
                                                for (int m = 0; m < m_tableCellWidths.Count; m++)
                                                {
                                                    if (k < m_tableCellWidths[m].Count)
                                                    {
                                                        content = m_tableCellWidths[m][k];
                                                        content.Width = 0;
                                                        content.ColSpan = 1;
                                                        content.hasContent = m_tableCellWidths[m][k].hasContent;
                                                        m_tableCellWidths[m][k] = content;
                                                    }
                                                }
                                            }
                                        }
                                        // Likewise this case applies only to column 0, whose whole
                                        // width goes to the first non-zero column on its right:
                                        // widths 30, 70, 50 with column 0 empty become 0, 100, 50.
                                        bool hasLeftNeighbour = false;
                                        if (k != 0)
                                        {
                                            tableCell = m_tableCellWidths[0][k - 1];
                                            hasLeftNeighbour = !tableCell.Equals(null);
                                        }
                                        if (!hasLeftNeighbour)
                                        {
                                            content = m_tableCellWidths[0][tempindex1 + 1];
                                            while (content.Width == 0)
                                            {
                                                tempindex1++; //because we want to find the last cell which is not empty
                                                if (tempindex1 + 1 == m_tableCellWidths[0].Count)
                                                {
                                                    break;
                                                }
                                                content = m_tableCellWidths[0][tempindex1 + 1];
                                            }
                                            if (tempindex1 + 1 != m_tableCellWidths[0].Count)
                                            {
                                                content.Width = content.Width + MaxColumnWidth(k, 0);
                                                m_tableCellWidths[0][tempindex1 + 1] = content;
                                                for (int m = 0; m < m_tableCellWidths.Count; m++)
                                                {
                                                    if (k < m_tableCellWidths[m].Count)
                                                    {
                                                        content = m_tableCellWidths[m][k];
                                                        content.Width = 0;
                                                        content.ColSpan = 1;
                                                        content.hasContent = m_tableCellWidths[m][k].hasContent;
                                                        m_tableCellWidths[m][k] = content;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                #endregion
                            }
                            #endregion

                            #region the cell had ColSpan not equal 1
                            //look for spans exceeds to next column[s]
                            if (m_tableCellWidths[j][k].ColSpan != 1)
                            {
                                // Each later row is compared with the spanning cell over the same
                                // range of positions, starting at k.
                                startrow++;

                                for (; startrow < m_tableCellWidths.Count; startrow++)
                                {
                                    thatColumnsMaxWidth = 0;

                                    #region calculate total width of colspan group in below rows

                                    index = 0;
                                    hasColSpan = false;
                                    // A later row is skipped when any of its cells from position k
                                    // up to and including k + span has a span of its own, because
                                    // the span check comes before the end check.
                                    foreach (TableCell var in m_tableCellWidths[startrow])
                                    {
                                        if (index >= k)
                                        {
                                            if (var.ColSpan != 1)
                                            {
                                                hasColSpan = true;
                                                break;
                                            }
                                            if (index == k + m_tableCellWidths[j][k].ColSpan)
                                            {
                                                break;
                                            }
                                        }
                                        index++;
                                    }
                                    if (!hasColSpan)
                                    {
                                        // Sums the widths of the later row's cells under the span;
                                        // positions past the row's end add nothing.
                                        for (index = k; index < k + m_tableCellWidths[j][k].ColSpan; index++)
                                        {
                                            if (index < m_tableCellWidths[startrow].Count)
                                            {
                                                thatColumnsMaxWidth += m_tableCellWidths[startrow][index].Width;
                                            }
                                        }
                                    #endregion
                                        #region changing width of that colspan group in those rows to have a same width with that row whose colspan declared
                                        // If the later cells fit within the span, they are scaled
                                        // so their widths add up to the spanning cell's width. A
                                        // 200-wide span over later cells of 60 and 90 (sum 150)
                                        // gives 80 and 120.
                                        if (thatColumnsMaxWidth > 0 && thatColumnsMaxWidth <= m_tableCellWidths[j][k].Width)
                                        {
                                            for (index = k; index < k + m_tableCellWidths[j][k].ColSpan; index++)
                                            {
                                                if (index < m_tableCellWidths[startrow].Count)
                                                {
                                                    content = m_tableCellWidths[startrow][index];
                                                    content.Width = content.Width * m_tableCellWidths[j][k].Width / thatColumnsMaxWidth;
                                                    m_tableCellWidths[startrow][index] = content;
                                                }
                                            }
                                        }
                                        else //it means the column width should be increased
                                        {
                                            //the cols whose maxualcolumnwidth declared accidentally is smaller than real width, should be increased
                                            //m_tableCelsl may have at least 1 cols size mismatch, for that reason we correct width of cols in temptablecel
                                            //Row column span is also may have mismatch, but it affects first column of temptable  not temptablecell

                                            if (thatColumnsMaxWidth > 0)
                                            {
                                                // When the later cells are wider, the spanning cell
                                                // takes their total and the pass restarts. k is
                                                // pushed past the row's end and j becomes -1, so
                                                // after the break and the j++ the loop begins again
                                                // at row 0. Cells of 120 and 130 under a 200-wide
                                                // span make it 250, and on the next pass the factor
                                                // is 1. A zero sum changes nothing.
                                                content = m_tableCellWidths[j][k];
                                                content.Width = thatColumnsMaxWidth;
                                                m_tableCellWidths[j][k] = content;
                                                k = m_tableCellWidths[j].Count;
                                                j = -1;
                                                break;
                                            }
                                        }
                                        #endregion
                                    }
                                }
                                // j is -1 only when a restart was requested, and leaving the k
                                // loop here lets the outer loop begin again.
                                if (j == -1)
                                {
                                    break;
                                }
                                else
                                {
                                    // The i++ below then moves past the last spanned column.
                                    i = i + m_tableCellWidths[j][k].ColSpan - 1;
                                }

                            }
                            #endregion
                            #region other cells which don't have colspan context
                            else
                            {
                                // A single-column cell takes the widest ColSpan-1 width at
                                // position i, its column, in its own row and every later recorded
                                // row. Rows above are therefore widened to match rows below, but
                                // not the reverse: widths 50, 80, 70 in rows 0 to 2 become 80, 80,
                                // 70.
                                if (MaxColumnWidth(i, j) >= 0)
                                {
                                    content = m_tableCellWidths[j][k];
                                    content.Width = MaxColumnWidth(i, j);
                                    m_tableCellWidths[j][k] = content;
                                }
                            }
                            i++;
                            #endregion
                        }
                    }
                    #endregion

                    #region write column colgroup
                    // Only row 0 is written. Each entry with a non-zero width becomes one
                    // table-column element, its width divided evenly across its span: width 200
                    // with ColSpan 2 gives width 100, repeat 2.
                    int l = 0;
                    foreach (TableCell tableCell in m_tableCellWidths[l])
                    {
                        if (tableCell.Width > 0)
                        {
                            pen.WriteStartElement("table-column");
                            pen.WriteAttributeString("width", Convert.ToString(tableCell.Width / tableCell.ColSpan));
                            pen.WriteAttributeString("repeat", tableCell.ColSpan.ToString());
                            pen.WriteEndElement();
                        }
                    } 
                    #endregion

                }


            }
            #region write table colgroup in the final xml
            // The buffered rows are appended after any column definitions in every case, including
            // an empty table or one with rowspans.
            m_memoryStream.Seek(0, SeekOrigin.Begin);
            StreamReader streamReader = new StreamReader(m_memoryStream);
            pen.WriteRaw(streamReader.ReadToEnd());
            #endregion
            
        }

        /// <summary>
        /// Scans rows from i through the last recorded row and returns the largest width among
        /// cells at position column with ColSpan 1. It returns 0 when none qualify, and rows too
        /// short to reach the position are skipped.
        /// </summary>
        private double MaxColumnWidth(int column, int i)
        {
            double maxColumnWidth = 0;

            for (; i <= m_currentTableRowIndex; i++)
            {
                if (m_tableCellWidths[i].Count > column && m_tableCellWidths[i][column].ColSpan == 1)
                {
                    maxColumnWidth = Math.Max(maxColumnWidth, m_tableCellWidths[i][column].Width);
                }
            }
            return maxColumnWidth;
        }
    }
}
