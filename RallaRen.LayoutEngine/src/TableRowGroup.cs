/*
 * Renders a group of rows and assigns column indices to their cells through a TagCellsAlgorithm
 * sized to the parent Table's column count. BuildColumnList with an iterator stores the first row
 * in m_firstRow, and that switches to streaming, where later rows are tagged and processed one by
 * one as the iterator advances. Otherwise all rows sit in m_children and are tagged in one pass.
 * The group also intersects per-row empty-column sets for Table.SuppressEmptyColumns.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for TableRowGroup
	/// </summary>
	internal class TableRowGroup : XmlObject
	{
		private TagCellsAlgorithm m_tagCellsAlgoritm;
		private bool m_tagCellsDone = false;

        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            // 0 and int.MaxValue mean no row window. The bounds are long, so lastRowUsed + 1
            // cannot overflow.
            ProcessImpl(iter, builder, 0, int.MaxValue);
        }

        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder, SpreadSheetInfo spreadSheetInfo)
        {
            ProcessImpl(iter, builder, spreadSheetInfo.FirstRowUsed, spreadSheetInfo.LastRowUsed);
        }

		private TableRow m_firstRow;
        /// <summary>
        /// The first row is always processed. Each later row is tagged, then processed only while
        /// its count lies in firstRowUsed to lastRowUsed + 1; for example, 2 and 4 render counts 0
        /// and 2 through 5. With an iterator but no first row, nothing is processed.
        /// </summary>
        private void ProcessImpl(XmlObjectIterator iter, FixedDocumentBuilder builder, long firstRowUsed, long lastRowUsed)
        {
            TagCells();
            int rowCount = 0;
            if (m_firstRow != null)
            {
                m_firstRow.Process(null, builder);
                rowCount++;

                while (iter.MoveToNextElement())
                {
                    XmlObject child = iter.GetCurrent(true);
                    child.Parent = this;

                    m_tagCellsAlgoritm.TagCells(child);

                    if (rowCount <= (lastRowUsed + 1) && rowCount >= firstRowUsed)
                    {
                        child.Process(null, builder);
                    }
                    rowCount++;
                }
            }
            else if (iter == null)
            {
                foreach (XmlObject child in m_children)
                {
                    child.Process(null, builder);
                    rowCount++;
                }
            }
            Logger.Debug("Finished processing " + rowCount + " rows.");
        }

		public List<TableColumn> BuildColumnList(XmlObjectIterator iter, float totalWidth)
		{
			if(iter.MoveToFirstChild())
			{
				m_firstRow = (TableRow)iter.GetCurrent(true);
				m_firstRow.Parent = this;
			}
			if(m_firstRow == null)
				return new List<TableColumn>(1);

			return m_firstRow.BuildColumnList(totalWidth);
		}

		public List<TableColumn> BuildColumnList(float totalWidth)
		{
			if (m_children.Count == 0)
				return new List<TableColumn>(1);

			return ((TableRow)m_children[0]).BuildColumnList(totalWidth);
		}

		/// <summary>
		/// The parent must be a Table. In streaming mode only the first row is tagged and the done
		/// flag stays unset, so ProcessImpl tags the later rows. In memory all rows are tagged
		/// once, and repeat calls return early.
		/// </summary>
		public void TagCells()
		{
			if(m_tagCellsDone)
				return;

			m_tagCellsAlgoritm = new TagCellsAlgorithm(((Table)m_parent).ColumnCount );
			
			//Note that the usage of m_firstRow is necessary in order to parse the first row and determine the
			//column widths BEFORE.
			if(m_firstRow != null)
				m_tagCellsAlgoritm.TagCells(m_firstRow);
			else
			{
				m_tagCellsDone = true;
				foreach(XmlObject child in m_children)
					m_tagCellsAlgoritm.TagCells(child);
			}
		}

		/// <summary>
		/// Returns null when the group has no TableRow children; otherwise it returns only the
		/// columns that are empty in every row.
		/// </summary>
		public List<int> GetEmptyColumns()
		{
			List<int> emptyColumns = null;

			foreach (XmlObject child in m_children)
			{
				if (child is TableRow)
				{
					if (emptyColumns == null)
						emptyColumns = ((TableRow)child).GetEmptyColumns();
					else
					{
						var oldEmptyColumns = new List<int>(emptyColumns);
						emptyColumns.Clear();

						foreach (var currentEmptyColumn in ((TableRow)child).GetEmptyColumns())
						{
							if (oldEmptyColumns.Contains(currentEmptyColumn))
								emptyColumns.Add(currentEmptyColumn);
						}
					}
				}
			}

			return emptyColumns;
		}
	}
}
