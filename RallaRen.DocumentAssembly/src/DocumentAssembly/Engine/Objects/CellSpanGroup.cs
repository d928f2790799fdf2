/*
 * Tracks, by column index, the table cells whose row span still reaches into rows not yet built,
 * plus the largest such index. TableRowObject registers a cell with AddSpanCell, asks
 * NextFreeColIdx and OnlySpanCells where the next real cell goes, and calls DecreaseSpan once for
 * each later row a span fills. DecreaseSpan drops the entry when its count reaches zero. Column
 * stepping reads the head cell's "columnspan" attribute, so one entry can cover several columns.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class CellSpanGroup
    {
        /// <summary>
        /// Pairs the head cell of a span with a remaining count; TableRowObject stores rowspan
        /// minus one in ColSpan, and each later row takes one off.
        /// </summary>
        private class SpanCell
        {
            private int m_colSpan;
            private TableCellObject m_headOfSpan;
            
            public SpanCell(int colSpan, TableCellObject tblCell)
            {
                m_colSpan = colSpan;
                m_headOfSpan = tblCell;
            }

            public int ColSpan
            { 
                get { return m_colSpan; }
                set { m_colSpan = value; }
            }

            public TableCellObject TableCell
            {
                get { return m_headOfSpan; }
                set { m_headOfSpan = value; }
            }
        }

        private Dictionary<int, SpanCell> m_activeSpans;
        /// <summary>
        /// Largest column index registered by AddSpanCell; it only grows there, and it is
        /// recomputed in DecreaseSpan when that entry is removed.
        /// </summary>
        private int m_colSpanMax;

        public CellSpanGroup()
        {
            m_activeSpans = new Dictionary<int, SpanCell>();
            m_colSpanMax = 0;
        }

        public int ColSpanMax
        {
            get
            { 
                return m_colSpanMax;
            }
            set
            {
                m_colSpanMax = value;
            }
        }

        public void AddSpanCell(int colIdx, int colSpan, TableCellObject tblCell)
        {
            // A second span at the same column replaces the first rather than adding to it.
            m_activeSpans[colIdx] = new SpanCell(colSpan, tblCell);
            if (colIdx > m_colSpanMax)
            {
                m_colSpanMax = colIdx;
            }
        }

        public void RemoveSpanCell(int colIdx)
        {
            m_activeSpans.Remove(colIdx);
        }

        public void DecreaseSpan(int colIdx)
        {
            // Throws KeyNotFoundException when no span is active at colIdx, as GetSpanCell does.
            m_activeSpans[colIdx].ColSpan -= 1;
            if (m_activeSpans[colIdx].ColSpan == 0)
            {
                m_activeSpans.Remove(colIdx);
                //Check and recalculate m_colSpanMax
                if (colIdx == m_colSpanMax)
                {
                    // With no spans left the maximum stays 0; otherwise it becomes the largest
                    // remaining key.
                    m_colSpanMax = 0;
                    foreach (int idx in m_activeSpans.Keys)
                    {
                        if (idx > m_colSpanMax)
                        {
                            m_colSpanMax = idx;
                        }
                    }
                }
            }
        }

        public TableCellObject GetSpanCell(int colIdx)
        {
            return m_activeSpans[colIdx].TableCell;
        }

        public int LargestNonSpan()
        {
            // Scans down from just below m_colSpanMax: with spans at 1 and 3 and a maximum of 3,
            // it checks 2 and returns it. Returns -1 when every lower column is held or the
            // maximum is 0.
            for (int c = m_colSpanMax - 1; c >= 0; c--)
            {
                if (!m_activeSpans.ContainsKey(c))
                {
                    return c;
                }
            }
            return -1;
        }

        public bool OnlySpanCells(int startIdx, int noOfCols)
        {
            int c = startIdx;
            // Returns true when every column from startIdx up to noOfCols is held, and also when
            // startIdx is already at or past noOfCols; the first free column returns false.
            while (c < noOfCols)
            {
                if (m_activeSpans.ContainsKey(c))
                {
                    if (m_activeSpans[c].TableCell.Attributes.ContainsKey("columnspan"))
                    {
                        c += Convert.ToInt32(m_activeSpans[c].TableCell.Attributes["columnspan"]);
                    }
                    else
                    {
                        c += 1;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        public bool ActiveSpansEmpty()
        {
            return m_activeSpans.Keys.Count == 0;
        }

        public int NextFreeColIdx(int startIdx)
        {
            // Skips held columns by each head cell's "columnspan": a span at 0 with columnspan 2
            // jumps straight to 2, and 2 is returned if nothing is active there.
            while (m_activeSpans.ContainsKey(startIdx))
            {
                if (m_activeSpans[startIdx].TableCell.Attributes.ContainsKey("columnspan"))
                {
                    startIdx += Convert.ToInt32(m_activeSpans[startIdx].TableCell.Attributes["columnspan"]);
                }
                else
                {
                    startIdx += 1;
                }
            }
            return startIdx;
        }

        public List<int> FreeColIndexes(int noOfCols)
        {
            List<int> freeColIdx = new List<int>();
            for (int c = 0; c < noOfCols; c++)
            {
                if (!m_activeSpans.ContainsKey(c))
                {
                    freeColIdx.Add(c);
                }
            }
            return freeColIdx;
        }
    }
}
