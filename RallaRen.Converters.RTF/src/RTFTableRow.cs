using System.Collections;

namespace RallaRen
{
    /// <summary>
    /// A class that represents a row in an RTFTable
    /// </summary>
    class RTFTableRow
    {
        /// <summary>
        /// Cells are kept in insertion order, which callers treat as left-to-right column order.
        /// </summary>
        ArrayList m_cells;
        private int m_rowHeight;

        /// <summary>
        /// Creates a new RTFTableRow object
        /// </summary>
        public RTFTableRow()
        {
            m_cells = new ArrayList();
            m_rowHeight = 0;
        }

        /// <summary>
        /// Adds a new RTFTableCell object to this RTFTableRow object
        /// </summary>
        /// <param name="newCell">The RTFTableCell object to add</param>
        public void AddCell(RTFTableCell newCell)
        {
            m_cells.Add(newCell);
        }

        /// <summary>
        /// Gets the number of RTFTableCell objects in this RTFTableRow object
        /// </summary>
        public int CellCount
        {
            get { return m_cells.Count; }
        }

        /// <summary>
        /// Returns a specified RTFTableCell object in the RTFTableRow
        /// </summary>
        public object this[int index]
        {
            get { return m_cells[index]; }
            // Lets a cell be replaced in place, for example when merged cells are rebuilt; the
            // index must already exist.
            set { m_cells[index] = value; }
        }

        /// <summary>
        /// Zero means no explicit height was set; the setter does not validate the value.
        /// </summary>
        public int Height
        {
            get { return m_rowHeight; }
            set { m_rowHeight = value; }
        }
    }
}
