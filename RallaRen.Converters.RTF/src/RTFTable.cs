using System.Collections;

namespace RallaRen
{
    /// <summary>
    /// A class that represents a table in the FlowDocument structure
    /// </summary>
    class RTFTable
    {
        /// <summary>
        /// Each entry is boxed as object; callers cast entries back to RTFTableRow when indexing.
        /// </summary>
        ArrayList m_rows;
        /// <summary>
        /// Starts at zero for a top-level table; the setter accepts any value without checks.
        /// </summary>
        private int m_nestingLevel;

        /// <summary>
        /// Creates a new RTFTable object
        /// </summary>
        public RTFTable()
        {
            m_rows = new ArrayList();
            this.m_nestingLevel = 0;
        }

        /// <summary>
        /// Adds a new RTFTableRow to this RTFTable object
        /// </summary>
        /// <param name="newRow">The RTFTableRow to add</param>
        public void AddRow(RTFTableRow newRow)
        {
            m_rows.Add(newRow);
        }

        /// <summary>
        /// Gets the number of RTFTableRow objects in this RTFTable object
        /// </summary>
        public int RowCount
        {
            get { return m_rows.Count; }
        }

        /// <summary>
        /// Returns a specified RTFTableRow object in the RTFTable object
        /// </summary>
        public object this[int index]
        {
            // Returns object, so callers must cast; an index outside 0..RowCount-1 throws from the
            // ArrayList.
            get { return m_rows[index]; }
        }

        /// <summary>
        /// Depth of this table inside enclosing cells, kept by the reader rather than derived from
        /// the rows.
        /// </summary>
        public int NestingLevel
        {
            get { return m_nestingLevel; }
            set { m_nestingLevel = value; }
        }
    }
}
