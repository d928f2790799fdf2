using RallaRen.Objects;

namespace RallaRen
{
    /// <summary>
    /// A class that represents a cell in an RTFTableRow
    /// </summary>
    class RTFTableCell
    {
        /// <summary>
        /// Holds the last ParagraphObj added, not the first; later paragraphs overwrite it.
        /// </summary>
        ParagraphObj m_para;
        /// <summary>
        /// Holds paragraphs, tables and nested rows in document order, mixed as plain objects.
        /// </summary>
        System.Collections.ArrayList m_objects;
        int m_rowSpan;
        int m_colSpan;
        bool m_vMerged;
        bool m_hMerged;
        int m_width;
        int m_offset;
        int m_cellx;

        /// <summary>
        /// Property used to get and set the relative x position of the cell at a right boundary
        /// </summary>
        public int Cellx
        {
            get { return this.m_cellx; }
            set { this.m_cellx = value; }
        }

        /// <summary>
        /// Creates a new RTFTableCell object
        /// </summary>
        public RTFTableCell()
        {
            m_objects = new System.Collections.ArrayList();
            // Spans start at one so an unmerged cell covers exactly its own row and column.
            m_rowSpan = 1;
            m_colSpan = 1;
            m_vMerged = false;
            m_hMerged = false;
            m_width = 0;
            m_offset = 0;
            m_cellx = 0;
            // Stays null until the first paragraph is added, so a cell holding only tables has no
            // attributes.
            this.Attributes = null;
        }

        internal BaseObj Attributes { get; private set; }

        /// <summary>
        /// Adds a new object (ParagraphObj, TableObj, or NestedRowObj) to this RTFTableCell object
        /// </summary>
        /// <param name="para">The object to add</param>
        public void AddObject(RTFReader rtfReader, object para)
        {
            // Every object is stored, but only paragraphs refresh the cell attributes below.
            m_objects.Add(para);
            if (para is ParagraphObj)
            {
                m_para = para as ParagraphObj;
                // Attributes are recomputed on each paragraph, so the value reflects the reader
                // state at the last paragraph added.
                Attributes = rtfReader.GetCellAttributes(this);
            }
        }

        /// <summary>
        /// Counts every stored object, not only paragraphs, despite its name.
        /// </summary>
        public int paragraphsCount
        {
            get { return m_objects.Count; }
        }

        /// <summary>
        /// Indexes an RTFTableObj from this RTFTableCell object
        /// </summary>
        public object this[int index]
        {
            // Entries may be ParagraphObj, TableObj or NestedRowObj, so callers must check the
            // type before casting.
            get { return m_objects[index]; }
        }

        /// <summary>
        /// Gets the number of vertically merged rows this cell spans
        /// </summary>
        public int RowSpan
        {
            get { return m_rowSpan; }
            set { m_rowSpan = value; }
        }

        /// <summary>
        /// Gets the number of horizontally merged cells this cell spans
        /// </summary>
        public int ColSpan
        {
            get { return m_colSpan; }
            set { m_colSpan = value; }
        }

        /// <summary>
        /// Gets or sets whether this cell is horizontally merged with the previous cell.
        /// This relates to the clmgf word token above
        /// </summary>
        public bool IsHMerged
        {
            get { return m_hMerged; }
            set { m_hMerged = value; }
        }

        /// <summary>
        /// Gets or sets wether this cell is vertically merged with the cell above.
        /// This relates to the clvmgf word token above
        /// </summary>
        public bool IsVMerged
        {
            get { return m_vMerged; }
            set { m_vMerged = value; }
        }

        /// <summary>
        /// Gets or sets the width of this cell
        /// </summary>
        public int CellWidth
        {
            get { return m_width; }
            set { m_width = value; }
        }

        /// <summary>
        /// Gets or sets the amount of space between this cell boundary and the next
        /// This relates to the clspaht word token above
        /// </summary>
        public int Offset
        {
            // Stored as given; no unit conversion happens here.
            get { return m_offset; }
            set { m_offset = value; }
        }
    }
}
