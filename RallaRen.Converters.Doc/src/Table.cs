/*
 * Holds the rows of one table in insertion order along with its nesting depth, which is 1 unless
 * the int constructor sets it. Rows can be appended singly or in bulk, read or replaced by index,
 * or swapped wholesale through Rows.
 */
using System.Collections.Generic;

namespace RallaRen
{
    internal class Table
    {
        private List<TableRow> m_rows;
        private int m_nestingLevel = 1;
        public int RowsCount { get { return m_rows.Count; } }

        public List<TableRow> Rows
        {
            get { return m_rows; }
            set { m_rows = value; }
        }

        /// <summary>
        /// An out-of-range index throws, as with List&lt;T&gt;.
        /// </summary>
        public TableRow this[int index]
        {
            get
            {
                return m_rows[index];
            }
            set
            {
                m_rows[index] = value;
            }
        }
        public int NestingLevel 
        {
            set
            {
                m_nestingLevel = value;
            }
        
            get
            {
                return m_nestingLevel;
            }

        }

        public Table()
        {
            m_rows = new List<TableRow>(10);
            m_nestingLevel = 1;
        }

        public Table(int i)
        {
            m_rows = new List<TableRow>(10);
            m_nestingLevel = i;
        }

        public void AddRow(TableRow row)
        {
            m_rows.Add(row);
        }

        public void AddRows(List<TableRow> newRows)
        {
            foreach (TableRow r in newRows)
            {
                m_rows.Add(r);
            }
        }
    }
}
