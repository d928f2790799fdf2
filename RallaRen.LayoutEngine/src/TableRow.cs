/*
 * Renders a table row by processing each cell into its own builder, all writing to one shared
 * memory stream. It then hands that stream and the tallest cell height to the main builder's
 * AddTableRow. It also serves column layout: it sums a cell's width from the parent Table's
 * columns, proposes an even column split, and lists the columns that no cell with content covers.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Xml;
using RallaRen.DocumentConversion;

namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for TableRow
	/// </summary>
	internal class TableRow : XmlObject
	{
        /// <summary>
        /// Each cell builder shares the main builder's resources and page number. Row height is the
        /// largest cell content height plus LayoutInfo.CellBorderExtraHeight, and non-cell children
        /// count as 0.
        /// </summary>
        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            using (Stream memoryStream = new MemoryStream())
            {
                // Will be used when deriving new builders from the current builder 
                var writerSettings = new XmlWriterSettings() { OmitXmlDeclaration = true };
                var pageDefinition = new PageDefinition(builder.PageWidth, builder.PageHeight, 0);

                float biggestContentHeightFound = 0;

                foreach (XmlObject child in m_children)
                {
                    using (var cellBuilder = new FixedDocumentBuilder(memoryStream, pageDefinition, true, builder.ProcessingOptions, writerSettings, false, builder.ListHandler, OutputType.Stream, builder.SettingsScope))
                    {
                        cellBuilder.Resources = builder.Resources;
                        cellBuilder.CurrentPageNumber = builder.CurrentPageNumber;
                        child.Process(iter, cellBuilder);

                        var newContentHeight = 0f;
                        if (child is TableCell)
                            newContentHeight = ((TableCell)child).CellContentHeight + LayoutInfo.CellBorderExtraHeight;
                        
                        biggestContentHeightFound = Math.Max(biggestContentHeightFound, newContentHeight);
                    }
                }

                var totalNumberOfCols = this.GetParentTable().ColumnCount;
                
                var colCount = 0;
                // This loop casts every child to TableCell. mustFillMissing is set when the summed
                // spans differ from the table's column count.
                foreach (TableCell cell in m_children)
                {
                    colCount += cell.ColumnSpan;
                }
                var mustFillMissing = (totalNumberOfCols != colCount);


                // Set the height of this row to be the height of the largest cell
                builder.AddTableRow(this, biggestContentHeightFound, memoryStream, mustFillMissing);
            }
        }

		/// <summary>
		/// Walks up Parent links to the nearest object whose exact type is Table, and returns null
		/// when there is none.
		/// </summary>
		public Table GetParentTable()
		{
			XmlObject parent = Parent;
			while(parent != null && parent.GetType() != typeof(Table))
				parent = parent.Parent;
			return (Table)parent;
		}

		/// <summary>
		/// Example: ColumnIndex 1 with span 2 over widths 100, 150, 50 gives 200.
		/// </summary>
		public float ComputeCellWidth(TableCell cell, float totalWidth)
		{
			int colIndex = cell.ColumnIndex;
			float cellWidth = 0.0f;
			int lastIndex = colIndex + cell.ColumnSpan;
			Table table = GetParentTable();
			while(colIndex != lastIndex)
			{
				cellWidth += table.GetColumnWidth(colIndex++);
			}
			return cellWidth;
		}

		/// <summary>
		/// Splits totalWidth evenly over the summed spans, so spans 1, 2, 1 over 500 make four
		/// columns of 125. A row without cells yields an empty list.
		/// </summary>
		public List<TableColumn> BuildColumnList(float totalWidth)
		{
			int numCols = 0;
			foreach(XmlObject child in m_children)
			{
				numCols += ((TableCell)child).ColumnSpan;
			}

			float width = totalWidth / numCols;

			List<TableColumn> cols = new List<TableColumn>(numCols);
			for(int i = 0; i != numCols; i++)
			{
				TableColumn col = new TableColumn();
				col.Width = width;
				cols.Add(col);
			}
			return cols;
		}

		/// <summary>
		/// Starts from every column index of the parent table and removes each index covered by a
		/// cell with inline content. With four columns and a filled cell at index 1 spanning 2, the
		/// result is 0 and 3. A row without children returns an empty list.
		/// </summary>
		public List<int> GetEmptyColumns()
		{
			if (m_children.Count == 0)
				return new List<int>();

			var emptyColumns = new List<int>();

			for (int i = 0; i < GetParentTable().ColumnCount; i++)
			{
				emptyColumns.Add(i);
			}

			foreach (XmlObject child in m_children)
			{
				if (child is TableCell && child.HasInlineContent())
				{
					for (int counter = 1; counter <= ((TableCell)child).ColumnSpan; ++counter)
					{
						emptyColumns.Remove(((TableCell)child).ColumnIndex + counter - 1);
					}
				}
			}

			return emptyColumns;
		}

        private float height;
        public float Height
        {
            get { return height; }
            set { height = value; }
        }

        public bool IsHeader { get; set; }
    }
}
