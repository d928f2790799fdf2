/*
 * Holds one table cell: its start and end character positions, column and row spans, width,
 * offset, a vertical-merge flag, and the objects it contains. Content objects are kept in a
 * SortedList keyed by the paragraph start passed to AddObject, so enumerating Content yields them
 * in ascending position order.
 */
using RallaRen.DocumentConversion.Output;

using System.Collections;

namespace RallaRen {
    class TableCell {
        private int m_cp;
        private int m_cpCellEnd;
        private bool m_isVMerged;
        private int m_colSpan;
        private int m_rowSpan;
        private int m_width;
        private int m_offset;
        /// <summary>
        /// Keys are paragraph start positions, and entries stay sorted by key.
        /// </summary>
        private SortedList m_content;

        public int Offset {
            get { return m_offset; }
            set { m_offset = value; }
        }

        public int CpCellEnd {
            get { return m_cpCellEnd; }
            set { m_cpCellEnd = value; }
        }

        public int Cp {
            get { return m_cp; }
            set { m_cp = value; }
        }

        public bool VMerge {
            get { return m_isVMerged; }
            set { m_isVMerged = value; }
        }
        public int ColSpan {
            get { return m_colSpan; }
            set { m_colSpan = value; }
        }
        public int RowSpan {
            get { return m_rowSpan; }
            set { m_rowSpan = value; }
        }
        public int Width {
            get {
                return m_width;
            }
            set {
                m_width = value;
            }
        }
        /// <summary>
        /// The int is used as a SortedList key, not a position: get returns null when no entry has
        /// that key, and set replaces an existing entry or adds a new one.
        /// </summary>
        public object this[int index] {
            get {
                return m_content[index];
            }
            set {
                m_content[index] = value;
            }
        }

        public int Count {
            get {
                return m_content.Count;
            }
        }

        public SortedList Content {
            get {
                return m_content;
            }
        }

        /// <summary>
        /// A new cell spans one column and one row, with positions, width and offset at zero.
        /// </summary>
        public TableCell() {
            m_cp = 0;
            m_cpCellEnd = 0;
            m_isVMerged = false;
            m_colSpan = 1;
            m_rowSpan = 1;
            m_width = 0;
            m_content = new SortedList();
        }

        /// <summary>
        /// SortedList.Add throws ArgumentException if an object already sits at the same paraStart;
        /// the indexer replaces instead.
        /// </summary>
        public void AddObject(int paraStart, object obj) {
            m_content.Add(paraStart, obj);

        }

    }
}
