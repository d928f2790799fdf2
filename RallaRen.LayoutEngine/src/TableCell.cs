/*
 * Lays out one cell in its own derived builder, whose page is exactly the cell's width and
 * practically unbounded in height. It keeps the measured content height for the parent TableRow,
 * which uses it to size the row. ColumnIndex is assigned only through Tag.
 */
namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for TableCell
	/// </summary>
	internal class TableCell : XmlObject
	{
		/// <summary>
		/// Requires a TableRow parent and a prior Tag call, because the width is summed from the
		/// table columns starting at ColumnIndex. The second builder argument is the negation of
		/// WrapText.
		/// </summary>
		public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
		{
			float cellWidth = ((TableRow)Parent).ComputeCellWidth(this, builder.PageWidth);
			using(var cellBuilder = builder.GetDerivedBuilder(new PageDefinition(cellWidth, float.MaxValue, 0), !m_wrapText))
			{
				cellBuilder.BeginElement(this);
				foreach(XmlObject child in m_children)
						child.Process(null, cellBuilder);
				cellBuilder.EndElement(this, false);
				cellBuilder.Finish();

				CellContentHeight = cellBuilder.ContentHeight;
			}
		}

		private bool m_borderTop = false;
		public bool BorderTop
		{
			get { return m_borderTop; }
			set { m_borderTop = value; }
		}

		private bool m_borderLeft = false;
		public bool BorderLeft
		{
			get { return m_borderLeft; }
			set { m_borderLeft = value; }
		}

		private bool m_borderRight = false;
		public bool BorderRight
		{
			get { return m_borderRight; }
			set { m_borderRight = value; }
		}

		private bool m_borderBottom = false;
		public bool BorderBottom
		{
			get { return m_borderBottom; }
			set { m_borderBottom = value; }
		}

		private int m_columnIndex = -1;
		public int ColumnIndex
		{
			get { return m_columnIndex; }
		}

		public void Tag(int _columnIndex)
		{
			m_columnIndex = _columnIndex;
		}

		private int m_columnSpan = 1;
		public int ColumnSpan
		{
			get { return m_columnSpan; }
			set { m_columnSpan = value; }
		}

		private int m_rowSpan = 1;
		public int RowSpan
		{
			get { return m_rowSpan; }
			set { m_rowSpan = value; }
		}

		private bool m_wrapText = true;
		public bool WrapText
		{
			get { return m_wrapText; }
			set { m_wrapText = value; }
		}

		private bool DoOptimizedProcessing()
		{
			return true;
		}

        public float CellContentHeight { get; private set; }
	}
}
