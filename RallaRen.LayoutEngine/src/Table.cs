/*
 * Lays out a table by settling its column widths first and then emitting the table, a body wrapper
 * and each row group through the FixedDocumentBuilder. Widths come from declared TableColumn
 * children, or from an even split of the page width over the first row's cells, and are scaled
 * down to the page width unless UseMinWidth is set. With LoadTablesInMemory the children are
 * loaded into m_children and walked as a list; otherwise the XmlObjectIterator is advanced in
 * place, and m_firstChild marks the first row group it reached. An absolutely positioned table is
 * first rendered into a separate builder so it can be placed as a floating drawing when it fits on
 * one page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine.Objects;

namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for Table
	/// </summary>
	internal class Table : XmlObject
	{
		public string Header { get; set; }
		
		public float HeaderHeight { get; set; }

		private bool hasAllBorders;
		public bool HasAllBorders
		{
			get { return hasAllBorders; }
		}

		/// <summary>
		/// Defaults to true when the allowOverlap property is absent, and is copied onto the
		/// floating drawing's attributes.
		/// </summary>
		public bool AllowOverlap
		{
			get { return Properties.GetPropertyAsBoolean("allowOverlap", true); }
		}

		/// <summary>
		/// The resolved column list. ColumnCount and GetColumnWidth read it, and cell widths are
		/// summed from it, so it must be filled before any row is processed.
		/// </summary>
		private List<TableColumn> m_columns = new List<TableColumn>(100);
        /// <summary>
        /// Counts the source columns seen so far in spreadsheet mode, including ones outside the
        /// used window. The window bounds below stay -1 unless the SpreadSheetInfo overload of
        /// Process sets them, and -1 in lastColId makes ParseTableColumn expand columns plainly.
        /// </summary>
        private int tempNumberOfCols;
        private int lastColId = -1;
        private int firstColId = -1;

		public Table(bool hasAllBorders)
		{
			this.hasAllBorders = hasAllBorders;
		}

		/// <summary>
		/// The first row group met by the iterator-based ComputeColumns. Streaming processing
		/// resumes from it because the iterator is already positioned there.
		/// </summary>
		private XmlObject m_firstChild;

        /// <summary>
        /// When table positioning is enabled, an absolutely positioned table is first rendered into
        /// a throwaway builder to be measured. It is then either rendered again inline, when taller
        /// than the page, or wrapped as a floating drawing built from the captured XML.
        /// </summary>
        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
		{
			if(IsAbsolutelyPositioned && builder.ProcessingOptions.EnableTablePositioning) 
			{
				Logger.Debug("An absolutely positioned table is detected. Converting it to a floating drawing.");
				using(var memoryStream = new MemoryStream( ))
				{
					// Will be used when deriving new builders from the current builder 
					var writerSettings = new XmlWriterSettings{ OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
					
					// Check whether the Table will rendered onto multiple-pages. If yes, then the render the non absolute positioned Table
					// and do not render it as a floating drawing.
					var processingOptions = builder.ProcessingOptions;
					// These options are handed to the measuring builder. With LoadTablesInMemory
					// on, ProcessImpl reads the iterator's children into m_children, and that is
					// the list the null-iterator fallback below walks.
					processingOptions.EnableTablePositioning = true;
					processingOptions.LoadTablesInMemory = true;

					// Will be evalulated in case the table is not multipage
					float contentHeight = 0;
                    using(var builderNestedCheck = new FixedDocumentBuilder(memoryStream, builder.GetCurrentPageDefinition(), true, processingOptions, writerSettings, false, new ListNumberingAlgorithm(), OutputType.Stream, SettingsScope.Manager.GlobalSettings.ShallowClone() ))
					{
						builderNestedCheck.Resources = new Resources( );
						foreach(var resource in builder.Resources.Children.Where( x => !(x is HeaderFooterResource )) )
						{
							builderNestedCheck.Resources.AddChild( resource);
						}
						
						ProcessImpl(iter, builderNestedCheck);
						builderNestedCheck.Finish();
						contentHeight = builderNestedCheck.ContentHeight;
						// The measured height is compared with the page's content height. A taller
						// table is rendered again straight into builder, and the measured XML is
						// dropped.
						if(contentHeight > builder.CurrentPageContentSize.Height)
						{
							Logger.Warn("A floating table is too big to fit a single page. Rendering the table as a non-floating table object.");
							// The columns computed during measuring are kept, because ProcessImpl
							// computes columns only while m_columns is empty.
							ProcessImpl(null, builder);
							return;
						}
                        else
                        {
                            // Fonts the measuring builder registered but the main builder lacks
                            // are added as FontResource children, so the fonts used by the copied
                            // XML are also declared in the main resources.
                            var orignalFontNames = builder.GetFontKeys();
                            var newFontNames = builderNestedCheck.GetFontKeys();
                            foreach (var fontName in newFontNames)
                            {
                                if (!orignalFontNames.Contains(fontName))
                                {
                                    var fontResource = new FontResource(fontName);
                                    fontResource.Parent = builder.Resources;
                                    builder.Resources.AddChild(fontResource);
                                }
                            }
                        }
					}

					// The drawing takes the table's x and y properties and a copy of all its
					// attributes. It is sized to the summed column widths by the measured height,
					// and its z-index is forced to 1.
					var tableDrawingObject = new DrawingObject();
					tableDrawingObject.Parent = this;
					tableDrawingObject.X = Properties.GetPropertyAsSingle("x");
					tableDrawingObject.Y = Properties.GetPropertyAsSingle("y");
					tableDrawingObject.IsAbsolutePositioned = true;
					tableDrawingObject.Attributes = new Dictionary<string, string>(Properties.GetProperties);
					tableDrawingObject.Width = ComputeTotalWidth();
					tableDrawingObject.Height = contentHeight;
					tableDrawingObject.ExtendedWidth = tableDrawingObject.Width;
					tableDrawingObject.ExtendedHeight = tableDrawingObject.Height;
					tableDrawingObject.Attributes["z-index"] = "1";

					var wrapValue = Properties.GetProperty( "wrap" );
					// wrap falls back to square when it is missing or empty. ParseAttributes runs
					// only after all overrides are set, so it sees them.
					tableDrawingObject.Attributes["wrap"] = string.IsNullOrEmpty(wrapValue) ? "square" : wrapValue;
					tableDrawingObject.Attributes["allowOverlap"] = AllowOverlap.ToString( );
					tableDrawingObject.ParseAttributes();

					// The stream is rewound before reading, since the measuring builder left the
					// position at the end of its output.
					memoryStream.Seek( 0, SeekOrigin.Begin ); 
					using(var reader = new StreamReader( memoryStream ))
						tableDrawingObject.Data = "<para><canvas><container>" + reader.ReadToEnd( ) + "</container></canvas></para>";
					
					// Add the absolutely positioned drawing
                    var paragraph = new Paragraph(0);
					// An empty paragraph with a 0.001 font size anchors the drawing while taking
					// almost no height itself.
					paragraph.Parent = Parent;
					paragraph.Properties.AddNewProperty( "font-size", "0.001" );
					builder.BeginElement(paragraph);
                    builder.HandleEmptyParagraphHeight(paragraph);
					builder.AddFloatingDrawing( tableDrawingObject );
					builder.EndElement( paragraph, false );
				}
				return;
			}

			// otherwise - fallback to default processing
			ProcessImpl(iter, builder);
		}

		/// <summary>
		/// The normal layout path, shared by the default branch, the measuring pass and the
		/// oversize fallback. It computes column widths only when none exist yet. It then opens the
		/// table and a TableBody, renders rows from m_firstChild onward via the iterator or from
		/// m_children with a null iterator, and closes both in reverse order.
		/// </summary>
		private void ProcessImpl(XmlObjectIterator iter, FixedDocumentBuilder builder)
		{
			Logger.Debug("Processing table");

			// Since docx table parsing handles this differently,
			// only re-parse the tables in non-docx case
			if(iter != null && builder.ProcessingOptions.LoadTablesInMemory) 
			{
				// Reparenting matters because TableRowGroup.TagCells casts its parent to Table,
				// and rows look up their table through Parent.
				m_children = iter.GetChildren().Children;
				foreach ( var child in m_children )
					child.Parent = this;
			}

			if(m_columns.Count == 0)
			{
				// The iterator overload reads declared columns, stops at the first row group and
				// leaves the iterator there for the rendering step below.
				if(iter == null || builder.ProcessingOptions.LoadTablesInMemory)
					ComputeColumns(builder.PageWidth, builder.ProcessingOptions.UseMinWidth);
				else
					ComputeColumns(iter, builder.PageWidth, builder.ProcessingOptions.UseMinWidth);
			}

			Logger.Debug("Detected " + ColumnCount + " columns");

			if (builder.ProcessingOptions.LoadTablesInMemory)
			{
				SuppressEmptyColumns();
			}

			builder.BeginElement(this);
			builder.BeginElement(new TableBody());

            if (iter != null && !builder.ProcessingOptions.LoadTablesInMemory)
			{
                if (m_firstChild != null)
                {
                    // m_firstChild was already consumed while computing columns. It is processed
                    // first, and the loop then takes its following siblings; if no row group was
                    // found, nothing is rendered inside the body.
                    m_firstChild.Process(iter, builder);

                    while (iter.MoveToNextElement())
                    {
                        XmlObject child = iter.GetCurrent(false);
                        child.Parent = this;
                        child.Process(iter, builder);
                    }
                }
			}
			else
			{
				foreach ( var child in m_children )
					child.Process(null, builder);
			}

			builder.EndElement(new TableBody(), false);
			builder.EndElement(this, false);

			Logger.Debug("Finished processing table");
		}

        /// <summary>
        /// This is the spreadsheet variant of ProcessImpl. It stores the used column window before
        /// computing columns because ParseTableColumn reads it, and it computes columns on every
        /// call. In streaming mode only TableBody siblings are rendered, and they receive the
        /// SpreadSheetInfo so they can limit rows. The in-memory branch processes children without
        /// it.
        /// </summary>
        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder, SpreadSheetInfo spreadSheetInfo)
        {
            Logger.Debug("Processing table");

            firstColId = spreadSheetInfo.FirstColUsed;
            lastColId = spreadSheetInfo.LastColUsed;

            // Since docx table parsing handles this differently,
            // only re-parse the tables in non-docx case
            if (iter != null && builder.ProcessingOptions.LoadTablesInMemory)
            {
                m_children = iter.GetChildren().Children;
                foreach (var child in m_children)
                    child.Parent = this;
            }

            if (iter == null || builder.ProcessingOptions.LoadTablesInMemory)
                ComputeColumns(builder.PageWidth, builder.ProcessingOptions.UseMinWidth);
            else
                ComputeColumns(iter, builder.PageWidth, builder.ProcessingOptions.UseMinWidth);

            Logger.Debug("Detected " + ColumnCount + " columns");

            if (builder.ProcessingOptions.LoadTablesInMemory)
            {
                SuppressEmptyColumns();
            }

            builder.BeginElement(this);
            builder.BeginElement(new TableBody());

            if (iter != null && !builder.ProcessingOptions.LoadTablesInMemory)
            {
                if (m_firstChild != null)
                {
                    if(m_firstChild is TableBody)
			            m_firstChild.Process(iter, builder, spreadSheetInfo);

                    while (iter.MoveToNextElement())
                    {
                        XmlObject child = iter.GetCurrent(false);
                        child.Parent = this;
                        if ((child is TableBody))
                            child.Process(iter, builder, spreadSheetInfo);
                    }
                }
            }
            else
            {
                foreach (var child in m_children)
                    child.Process(null, builder);
            }

            builder.EndElement(new TableBody(), false);
            builder.EndElement(this, false);

            Logger.Debug("Finished processing table");
        }

		/// <summary>
		/// Reads leading TableColumn elements, matched by exact type, until the first
		/// TableRowGroup, whose first row supplies a provisional even split of pageWidth. If a row
		/// group comes first, it is used alone. A first child of any other type ends the scan with
		/// nothing gathered.
		/// </summary>
		public void ComputeColumns(XmlObjectIterator iter, float pageWidth, bool useMinWidth)
		{
			if(iter == null)
				return;

			List<TableColumn> ileColumns = new List<TableColumn>(10);

			if(iter.MoveToFirstChild())
			{
				bool secondChance = true;
				XmlObject child = iter.GetCurrent(false);
				if(child.GetType() == typeof(TableColumn))
				{
					ParseTableColumn(child);
					secondChance = false;
				}
				else if(child is TableRowGroup)
				{
					m_firstChild = child;
					m_firstChild.Parent = this;
					ileColumns = ((TableRowGroup)m_firstChild).BuildColumnList(iter, pageWidth);
				}

				if(secondChance == false)
				{
					while(iter.MoveToNextElement())
					{
						child = iter.GetCurrent(false);
						if(child.GetType() == typeof(TableColumn))
							ParseTableColumn(child);
						else if(child is TableRowGroup)
						{
							m_firstChild = child;
							m_firstChild.Parent = this;
							ileColumns = ((TableRowGroup)m_firstChild).BuildColumnList(iter, pageWidth);
							break;
						}
					}
				}
			}

			// With no declared columns, the row-derived ones are used as they are. With fewer
			// declared columns, the extra ones share the amount by which the row total exceeds the
			// declared total. Example: declared 120 and 80 (200), and a first row of four cells
			// over 500 gives 125 each, so columns 3 and 4 get (500 − 200) / 2 = 150. If the
			// declared total is larger, the extras get 0.
			if(m_columns.Count == 0)
				m_columns = ileColumns;
			else if(m_columns.Count < ileColumns.Count)
			{
				float declaredWidth = ComputeTotalWidth(m_columns);
				float rowWidth = ComputeTotalWidth(ileColumns);

				int missing = ileColumns.Count - m_columns.Count;
				float remaining = Math.Max(rowWidth - declaredWidth, 0) / missing;
				for(int i = m_columns.Count; i != ileColumns.Count; ++i)
				{
					ileColumns[i].Width = remaining;
					m_columns.Add( ileColumns[i] );
				}
			}

			// Columns whose total exceeds the page are scaled proportionally. For 650 over a 500
			// page the factor is 500/650, so a 130 column becomes 100.
			if(!useMinWidth)
			{
				
				float actualWidth = ComputeTotalWidth(m_columns);
				if(actualWidth > pageWidth)
				{
					float factor = pageWidth / actualWidth;
					for(int i = 0; i != m_columns.Count; ++i)
						m_columns[i].Width *= factor;
				}
			}
		}

		/// <summary>
		/// Expands one TableColumn element by its Repeat. Without a window, the element itself is
		/// added plus Repeat − 1 copies of its width. With a window, source columns before
		/// firstColId become zero-width placeholders and those past lastColId are dropped, so list
		/// indices still match source column numbers. Example: for window 2..4, an element with
		/// Repeat 3 adds two zero columns and one real column at index 2; a following element with
		/// Repeat 5 starts at 3 and is clipped to 4 − 3 + 1 = 2.
		/// </summary>
		private void ParseTableColumn(XmlObject child)
		{
			int repeat = ((TableColumn)child).Repeat;
			child.Parent = this;

            if(lastColId != -1)
            {
                if (tempNumberOfCols < firstColId)
                    if (tempNumberOfCols + repeat >= firstColId)
                    {
                        // Placeholders are added only once, because tempNumberOfCols reaches
                        // firstColId after this run.
                        for(int i = 0; i < firstColId; i++)
                        {
                            TableColumn addColumn = new TableColumn()
                            {
                                Width = 0,
                                Parent = this
                            };

                            m_columns.Add(addColumn);
                        }
                        repeat = tempNumberOfCols + repeat - firstColId;
                    }
                    else
                        repeat = 0;

                int firstAddedCol = Math.Max(tempNumberOfCols, firstColId);
                // A start already past lastColId makes repeat zero or negative, and then nothing
                // is added.
                if (firstAddedCol + repeat > lastColId)
                    if (firstAddedCol == lastColId)
                        repeat = 1;
                    else
                        repeat = lastColId - firstAddedCol + 1;
                

                if (repeat > 0)
                {
                    float width = ((TableColumn)child).Width;
                    for (int i = 0; i < repeat; ++i)
                    {
                        TableColumn addColumn = new TableColumn()
                        {
                            Width = width,
                            Parent = this
                        };

                        m_columns.Add(addColumn);
                    }
                }

                // The counter advances by the element's full Repeat, not the clipped count, so it
                // tracks source columns.
                tempNumberOfCols += ((TableColumn)child).Repeat;
            }
            else
            {
                m_columns.Add((TableColumn)child);
                if (repeat > 0)
                {
                    float width = ((TableColumn)child).Width;
                    for (int i = 1; i < repeat; ++i)
                    {
                        TableColumn addColumn = new TableColumn()
                        {
                            Width = width,
                            Parent = this
                        };

                        m_columns.Add(addColumn);
                    }
                }
            }
		}

		/// <summary>
		/// This is the counterpart for in-memory children. Leading TableColumn children are added
		/// once each as they stand, without Repeat expansion, and the scan stops at the first row
		/// group or at any other element. The merge and page-scaling steps are the same as in the
		/// iterator overload.
		/// </summary>
		public void ComputeColumns(float pageWidth, bool useMinWidth)
		{
			List<TableColumn> ileColumns = new List<TableColumn>(10);

			foreach(XmlObject elem in m_children)
			{
				if(elem.GetType() == typeof(TableColumn))
					m_columns.Add((TableColumn)elem);
				else if(elem is TableRowGroup)
				{
					ileColumns = ((TableRowGroup)elem).BuildColumnList(pageWidth);
					break;
				}
				else
					break;
			}

			if(m_columns.Count == 0)
				m_columns = ileColumns;
			else if(m_columns.Count < ileColumns.Count)
			{
				float declaredWidth = ComputeTotalWidth(m_columns);
				float rowWidth = ComputeTotalWidth(ileColumns);

				int missing = ileColumns.Count - m_columns.Count;
				float remaining = Math.Max(rowWidth - declaredWidth, 0) / missing;
				for(int i = m_columns.Count; i != ileColumns.Count; ++i)
				{
					ileColumns[i].Width = remaining;
					m_columns.Add( ileColumns[i] );
				}
			}

			if(!useMinWidth)
			{
				float actualWidth = ComputeTotalWidth(m_columns);
				if(actualWidth > pageWidth)
				{
					float factor = pageWidth / actualWidth;
					for(int i = 0; i != m_columns.Count; ++i)
						m_columns[i].Width *= factor;
				}
			}
		}

		/// <summary>
		/// Collapses runs of adjacent columns with exactly equal widths into one entry whose Repeat
		/// is the run length. The kept entry is a column object from m_columns itself, with Repeat
		/// set on it. Example: widths 10, 10, 20 give two entries, with Repeat 2 and then Repeat 1.
		/// An empty m_columns gives an empty list.
		/// </summary>
		public List<TableColumn> ProcessColumns()
		{
			//Try to reduce the number of columns.  Identical adjacent columns can
			//be merged into a single column with a repeat attribute featured.
			List<TableColumn> returnList = new List<TableColumn>();
			int originalTotalColCount = m_columns.Count;
			TableColumn lastColCopy = null;
			var enumerator = m_columns.GetEnumerator();
			int repeat = 1;
			double refWidth = -1;

			while (originalTotalColCount > 0)
			{
				enumerator.MoveNext();
				var col = enumerator.Current;
				double currWidth = col.Width;

				//Adjacent columns of equal width
				if (currWidth == refWidth)
				{
					repeat++;
				}
				//Non-adjacent columns of equal width
				else
				{
					//Add data about recent columns to our output
					if (lastColCopy != null)
					{
						lastColCopy.Repeat = repeat;
						returnList.Add(lastColCopy);
						repeat = 1;
						refWidth = currWidth;
					//Special case: we are looking at the first row, no previous values; simply update referenceWidth so that we know which things match
					}
					else
					{
						refWidth = currWidth;
					}
				}

				//Special case: we're in the last item
				if (originalTotalColCount == 1)
				{
					// The final column is flushed here because no later width change will flush
					// it. For a run, lastColCopy is the previous column of equal width.
					if (repeat > 1)
					{
						lastColCopy.Repeat = repeat;
						returnList.Add(lastColCopy);
					}
					else
					{
						col.Repeat = repeat;
						returnList.Add(col);
					}
				}
				originalTotalColCount--;
				lastColCopy = col;
			}

			return returnList;
		}

		public float ComputeTotalWidth(List<TableColumn> columnList)
		{
			float returnValue = 0.0f;
			foreach (TableColumn col in columnList)
			{
				returnValue += col.Width;
			}

			return returnValue;
		}

		public float ComputeTotalWidth()
		{
			return ComputeTotalWidth(m_columns);
		}

        public override bool IsTopLevel
        {
            get { return true; }
        }

        public int ColumnCount { 
			get{ return m_columns.Count; } 
		}

        /// <summary>
        /// Throws when columnIndex is outside 0 to ColumnCount − 1, for example the −1 of a cell
        /// that was never tagged.
        /// </summary>
        public float GetColumnWidth(int columnIndex)
        {
            return m_columns[columnIndex].Width;
        }
	
        /// <summary>
        /// Finds the columns that are empty in every row of every row group, sets them to zero
        /// width, and spreads their combined width evenly over the other columns so the total is
        /// unchanged. Example: four columns of 100 with columns 1 and 3 empty become 200, 0, 200,
        /// 0. Nothing changes when no column is empty or when all are.
        /// </summary>
        public void SuppressEmptyColumns()
        {
            List<int> emptyColumns = null;

            foreach (XmlObject child in m_children)
            {
                // Cells are tagged first because GetEmptyColumns reads each cell's ColumnIndex.
                if (child is TableRowGroup)
                {
                    ((TableRowGroup)child).TagCells();

                    if (emptyColumns == null)
                        emptyColumns = ((TableRowGroup)child).GetEmptyColumns();
                    else
                    {
                        // Keeps only the indices empty in both the earlier groups and this one. A
                        // later group that reports null leaves the set empty.
                        var oldEmptyColumns = new List<int>(emptyColumns);
                        emptyColumns.Clear();

                        if (((TableRowGroup)child).GetEmptyColumns( ) != null)
                            foreach (var currentEmptyColumn in ((TableRowGroup)child).GetEmptyColumns())
                            {
                                if (oldEmptyColumns.Contains(currentEmptyColumn))
                                    emptyColumns.Add(currentEmptyColumn);
                            }
                    }
                }
            }

            double totalWidthForNonEmptyColumns = 0;

            if (emptyColumns != null && emptyColumns.Count > 0 && (ColumnCount != emptyColumns.Count))
            {
                foreach (int emptyColumn in emptyColumns)
                {
                    totalWidthForNonEmptyColumns += m_columns[emptyColumn].Width;
                    m_columns[emptyColumn].Width = 0;
                }

                totalWidthForNonEmptyColumns /= (ColumnCount - emptyColumns.Count);

                for (int counter = 0; counter < ColumnCount; ++counter)
                {
                    if (!emptyColumns.Contains(counter))
                    {
                        m_columns[counter].Width += (float)totalWidthForNonEmptyColumns;
                    }
                }
            }
        }

        public bool IsAbsolutelyPositioned
        {
            get{ return Properties.GetProperty( "pos" ) == "absolute"; }
        }

        public TableRow HeaderRow { get; set; }
	}
}
