/*
 * Turns a table, stored as a group of shape containers, into a page fragment. Parse sorts the
 * group's shapes into cells and border shapes, builds a grid from the distinct cell positions to
 * give each cell a row, a column and spans, attaches borders to cell edges, and derives column
 * widths and row heights. Write uses what Parse derived: it lays the table out as a flow fragment,
 * converts it to fixed layout with FlowDocumentProcessor, registers the fonts that the conversion
 * reports, and copies the result into a positioned container.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Globalization;

namespace RallaRen
{
	/*
	 * 
	 * Tables are stored as a group of object in PPT.
	 * Objects are divided into 3 parts:
	 * - Container for the Entire table 
	 * - Container for the cell
	 * - Shapes for the borders
	 * 
	 * e.g.
	 * EntireTableContainer
	 * 	  -CellContainer1
	 *    -CellContainer2
	 *    -...
	 *	  -ShapeForOneBorder1
	 *    -ShapeForOneBorder2
	 *    -...
	 * 
	 * */

    internal class PptTableObject : DrawingObject
	{
		#region Members
		
		// Table Attributes
        private PptObjectAnchor m_anchor;
        /// <summary>
        /// Position and size come from the table's anchor and stay 0 when the first ShapeContainer
        /// has neither anchor record.
        /// </summary>
        private float m_x;
        private float m_y;
        private float m_width;
        private float m_height;
        private GroupContainer m_groupContainer;
		private List<float> m_rowHeightList = new List<float>(5);
		private List<float> m_columnWidthList = new List<float>(5);
		
		//Cells
		private List<PptCellObject> m_cells = new List<PptCellObject>(25);
		
		//Borders
		private List<PptTableBorder> m_borders = new List<PptTableBorder>(25);

        #endregion

        #region Constructor

        public PptTableObject(GroupContainer groupContainer)
        {
            m_groupContainer = groupContainer;
        }

        #endregion

        #region Overridden Methods

        /// <summary>
		/// Parse include all the cell resides in this table and all the borders.
		/// </summary>
        public override void Parse()
        {
            ShapeContainer tableShapeContainer = m_groupContainer.GetChild<ShapeContainer>();
            ClientAnchorRecord clientAnchorRecord = tableShapeContainer.GetChild<ClientAnchorRecord>();
            ChildAnchorRecord childAnchorRecord = tableShapeContainer.GetChild<ChildAnchorRecord>();

            if (clientAnchorRecord != null)
            {
                m_anchor = new PptObjectAnchor(clientAnchorRecord);
            }

            // A child anchor, when present, replaces a client anchor read above.
            if (childAnchorRecord != null)
            {
                m_anchor = new PptObjectAnchor(childAnchorRecord);
            }

            if (m_anchor != null)
            {
                m_x = m_anchor.X;
                m_y = m_anchor.Y;
                m_width = m_anchor.Width;
                m_height = m_anchor.Height;
            }
						
			// Child 0 is skipped; the other ShapeContainer children are split by IsCell into cells
			// and border shapes.
			for (short i = 1; i < m_groupContainer.Children.Count; i++ )
            {
                if(m_groupContainer.Children[i] is ShapeContainer)
				{
					ShapeContainer lShapeContainer = (ShapeContainer) m_groupContainer.Children[i];
					
					//Cell
					if (IsCell(lShapeContainer))
					{
						PptCellObject cellObject = new PptCellObject(lShapeContainer);
						cellObject.Parent = this;
						
						cellObject.Parse();
						m_cells.Add(cellObject);
					}
					else
					//Border Shape
					{
						PptTableBorder tableBorder = new PptTableBorder();
						tableBorder.Parse(lShapeContainer);
						
						m_borders.Add(tableBorder);
					}
				}
            }
			
			// Grid lines are the distinct left and top cell edges, truncated to int and sorted, so
			// the index of a cell's edge is its column or row.
			List<int> rows = new List<int>(m_cells.Count);
			List<int> cols = new List<int>(m_cells.Count);

			foreach(PptCellObject cell in m_cells)
			{
				if(!cols.Contains((int)cell.Anchor.X))
				{
					cols.Add((int)cell.Anchor.X);
				}
				
				if(!rows.Contains((int)cell.Anchor.Y))
				{
					rows.Add((int)cell.Anchor.Y);
				}
			}
			
			cols.Sort();
			rows.Sort();

			foreach(PptCellObject cell in m_cells)
			{
				cell.RowId = rows.IndexOf((int)cell.Anchor.Y);
				cell.ColId = cols.IndexOf((int)cell.Anchor.X);

				int tempCoordinate = 0;

				// The end edge is looked up at Y+Height, then one below, then one above, to absorb
				// rounding: with rows 0, 100, 200 and a cell at Y 100 with height 99.6, 199 and
				// 198 miss and 200 is index 2, so RowSpan is 2 − 1 = 1.
				tempCoordinate = rows.IndexOf((int)(cell.Anchor.Y + cell.Anchor.Height));
				tempCoordinate = (tempCoordinate == -1) ? rows.IndexOf((int)(cell.Anchor.Y + cell.Anchor.Height) - 1) : tempCoordinate;
				tempCoordinate = (tempCoordinate == -1) ? rows.IndexOf((int)(cell.Anchor.Y + cell.Anchor.Height) + 1) : tempCoordinate;
				
				// No grid line at the end means the cell reaches the table's last edge, so it
				// spans all remaining rows; a cell at Y 200 in the rows above gets 3 − 2 = 1.
				if (tempCoordinate == -1)
				{
					cell.RowSpan = rows.Count - cell.RowId;
				}
				else
				{
					cell.RowSpan = tempCoordinate - cell.RowId;
				}
				
				// Columns use the same three lookups and the same fallback, on X and Width.
				tempCoordinate = cols.IndexOf((int)(cell.Anchor.X + cell.Anchor.Width));
				tempCoordinate = (tempCoordinate == -1) ? cols.IndexOf((int)(cell.Anchor.X + cell.Anchor.Width) - 1) : tempCoordinate;
				tempCoordinate = (tempCoordinate == -1) ? cols.IndexOf((int)(cell.Anchor.X + cell.Anchor.Width) + 1) : tempCoordinate;
				
				if (tempCoordinate == -1)
				{
					cell.ColSpan = cols.Count - cell.ColId;
				}
				else
				{
					cell.ColSpan = tempCoordinate - cell.ColId;
				}
			}
			
			foreach(PptCellObject cell in m_cells)
			{
				foreach(PptTableBorder border in m_borders)
				{
					// A border edge that is not on a grid line maps to the count, which is where
					// the outer bottom or right edge falls: a border at Y 300 with rows 0, 100,
					// 200 gets index 3, matching RowId 2 + RowSpan 1 of a last-row cell.
					int top = rows.IndexOf((int)border.Anchor.Top);
					
					if (top == -1)
					{
						top = rows.Count;
					}
					
					int bottom = rows.IndexOf((int)border.Anchor.Bottom);
					
					if (bottom == -1)
					{
						bottom = rows.Count;
					}
					
					int left = cols.IndexOf((int)border.Anchor.Left);
					if (left == -1)
					{
						left = cols.Count;
					}
					
					int right = cols.IndexOf((int)border.Anchor.Right);
					if (right == -1)
					{
						right = cols.Count;
					}

					// Equal top and bottom indices mean a horizontal border: it becomes the top of
					// a cell starting on that line or the bottom of a cell ending there, if the
					// cell's column lies between left and right inclusive. A later matching border
					// replaces an earlier one.
					if (top == bottom)
					{
						if ((cell.RowId == top) && (cell.ColId >= left) && (cell.ColId <= right ) )
						{
				
							cell.TopBorder = border;
						}
						
						if ( (cell.RowId + cell.RowSpan == top) && (cell.ColId >= left) && (cell.ColId <= right ) )
						{
							cell.BottomBorder = border;
						}
					}

					// Equal left and right indices mean a vertical border, matched the same way
					// against rows.
					if (left == right)
					{
						if ( (cell.ColId == left ) && (cell.RowId >= top ) && (cell.RowId <= bottom ))
						{
							cell.LeftBorder = border;
						}
						
						if ( (cell.ColId + cell.ColSpan == right ) && ( cell.RowId >= top )  && ( cell.RowId <= bottom ) )
						{
							cell.RightBorder = border;
						}
					}
				}
			}
	
			// The grid is rebuilt from each cell's PlaceHolder position to size the columns and
			// rows.
			cols.Clear();
			rows.Clear();

			foreach(PptCellObject lCellObj in m_cells)
			{
				PlaceHolder lPlaceHolder = PlaceHolder.GetPlaceHolder(lCellObj);
				if(!cols.Contains((int)(lPlaceHolder.X)))
				{
					cols.Add((int)(lPlaceHolder.X));
				}

				if(!rows.Contains((int)lPlaceHolder.Y))
				{
					rows.Add((int)(lPlaceHolder.Y));
				}
			}
			
			cols.Sort();
			rows.Sort();
			
			for(int i = 0; i < cols.Count; i++)
			{
				if (i == cols.Count - 1)
				{
					m_columnWidthList.Add(cols[0] + this.m_width - cols[i]);
				}
				else
				{
					m_columnWidthList.Add(cols[i + 1] -  cols[i] );
				}
			}

			for(int i = 0; i < rows.Count; i++)
			{
				if (i == rows.Count - 1)
				{
					m_rowHeightList.Add(rows[0] + this.m_height - rows[i]);
				}
				else
				{
					m_rowHeightList.Add(rows[i + 1] -  rows[i]);
				}
			}
        }
		
		public override void Write(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("para");
			xmlWriter.WriteStartElement("canvas");
			xmlWriter.WriteStartElement("container");
			xmlWriter.WriteAttributeString("preventClipping", "true");
            // Invariant culture keeps a decimal point in the coordinates whatever the current
            // culture is.
            xmlWriter.WriteAttributeString("x", Convert.ToString(m_x, CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("y", Convert.ToString(m_y, CultureInfo.InvariantCulture));
			
			Stream resultStream = new MemoryStream();
			
			XmlWriter tableWriter = XmlWriter.Create(resultStream);
			tableWriter.WriteStartElement("section");
			
			tableWriter.WriteStartElement("table");
			
			foreach(float lWidth in m_columnWidthList)
			{
				tableWriter.WriteStartElement("table-column");
				tableWriter.WriteAttributeString("width",Convert.ToString(lWidth, CultureInfo.InvariantCulture));
				tableWriter.WriteEndElement();
			}
			tableWriter.WriteStartElement("table-body");

			// TableProperties can replace the row heights Parse derived, so it runs before the
			// rows are written; the column elements already written do not depend on it.
			this.TableProperties(m_groupContainer.GetChild<ShapeContainer>());
			for(int i = 0; i < m_rowHeightList.Count; i++)
			{
				tableWriter.WriteStartElement("table-row");
				tableWriter.WriteAttributeString("height", Convert.ToString(m_rowHeightList[i], CultureInfo.InvariantCulture));
				
				List<PptCellObject> lCellList = GetCellFromRow(i);
				
				// Only the first cell starting in each column is written; a column covered by
				// another cell's span has no cell starting there and writes nothing.
				for(int j = 0; j < m_columnWidthList.Count; j++)
				{
					PptCellObject lCellFromAxisX = GetCellByCol(j, lCellList);
					if(lCellFromAxisX != null)
					{
						lCellFromAxisX.Write(tableWriter); 
					}
				}

				tableWriter.WriteEndElement();	//<</table-row>>
			}
			

			tableWriter.WriteEndElement();	//<</table-body>>
			
			tableWriter.WriteEndElement();	//<</table>>
			tableWriter.WriteEndElement();	//<</section>>
			
			// Flush pushes buffered output into the stream, and the seek below rewinds it so the
			// conversion reads from the start.
			tableWriter.Flush();

			Stream xmlStream = new MemoryStream();

			resultStream.Seek(0,SeekOrigin.Begin);
			
			FlowDocumentProcessor fdp = new FlowDocumentProcessor();
			fdp.SettingsScope = RallaRen.DocumentConversion.SettingsScope.Manager.GlobalSettings.ShallowClone();
			// The page is the table's own width and height; each font the conversion reports is
			// added to the document's resources, where duplicates by key are dropped.
			fdp.ConvertFragment2FixedDocument(resultStream, xmlStream, new LayoutEngine.PageDefinition(m_width, m_height, 0f), FlowDocumentProcessor.PredefinedProcessingOptions.Fixed, 
											out List<string> fonts, true);

			PptDocument document = GetParent<PptDocument>();
			foreach (string font in fonts)
			{
				document.PptResources.AddFontResource(new FontResource(font));
			}

			xmlStream.Seek(0, SeekOrigin.Begin);
			string xmlString = new StreamReader(xmlStream).ReadToEnd();
			xmlWriter.WriteRaw(xmlString);
			xmlWriter.WriteEndElement();	//<</container>>
			xmlWriter.WriteEndElement();	//<</canvas>>
			xmlWriter.WriteEndElement();	//<</para>>
		}
        #endregion  // Overridden Methods
		
		#region Private Methods

		/// <summary>
		/// Get a list of cell from a certain row Idx.
		/// </summary>
		private List<PptCellObject> GetCellFromRow(int rowIdx)
		{
			List<PptCellObject> cellsFromThisRow = new List<PptCellObject>(m_cells.Count / 2);
			foreach(PptCellObject cellObj in m_cells)
			{
				if(cellObj.RowId == rowIdx)
				{
					cellsFromThisRow.Add(cellObj);
				}
			}
			
			return cellsFromThisRow;
		}

		/// <summary>
		/// Get a cell from certain col Idx
		/// </summary>
		/// <remarks>
		/// As Horizontal Merge may happen. This function aims to return the first cell whose col Id matches the given value
		/// Other cells with matched Id of col are ignored
		/// </remarks>
		private PptCellObject GetCellByCol(int colIdx, List<PptCellObject> cellList)
		{
			foreach(PptCellObject cellObj in cellList)
			{
				if(cellObj.ColId == colIdx)
				{
					return cellObj;
				}
			}
			
			return null;
		}
		#endregion		// Private Methods

		#region Public Methods
		public static bool IsCell(ShapeContainer shapeContainer)
		{
			if (shapeContainer.GetChild<ChildAnchorRecord>() != null &&
				shapeContainer.GetChild<ClientTextBoxRecord>() != null )
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private void TableProperties(ShapeContainer shapeContainer)
		{
			foreach(ShapeProperties shapeProperties in shapeContainer.GetChildren<ShapeProperties>())
			{
				foreach (ShapeProperty property in shapeProperties.Properties)
				{
					if ((int)property.pid == 928)
					{
						// The property's complex data holds a UInt16 row count, two Int16 values
						// that are skipped, then one Int32 height per row, each scaled by 96 over
						// PptDocument.MasterCoordinates; this list replaces the heights Parse
						// derived.
						InternalFileReader tableReader = new InternalFileReader(new MemoryStream(property.opComplex));
                       
						UInt16 numberOfRows = tableReader.ReadUInt16();     
						tableReader.ReadInt16();
						tableReader.ReadInt16();
						m_rowHeightList = new List<float>(numberOfRows);
						for(UInt16 i = 0; i < numberOfRows; i++)
						{
							m_rowHeightList.Add((float)tableReader.ReadInt32() / (float)PptDocument.MasterCoordinates * 96f);
						}
					}
				}
			}
		}
		#endregion // Public Methods
		#region Accessors

        public override PptObjectAnchor Anchor
        {
            get{ return m_anchor; }
            set { m_anchor = value;}
        }

		#endregion
	}
}
