/*
 * Holds one worksheet's layout data: default row height and column width, custom widths and
 * heights by index, merged ranges and the sheet's used range. Concrete subclasses fill these
 * protected fields through the four abstract ExtractResources overloads, one for each sheet
 * element (columns, dimension, merged cells and sheet data), and callers read them through the
 * getters. Ranges are Rectangles whose X and Y are the 1-based first column and row and whose
 * Width and Height are the spans, so Right and Bottom give the last column and row.
 */
using System;
using System.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;

namespace RallaRen
{
	public abstract class IWorksheetResources
	{
		private const float WIDTH_AS_NR_OF_CHARS = 8.674764f;
		/// <summary>
		/// EMUs per pixel at 96 DPI.
		/// </summary>
		public const float EMU_TO_PX = 9525f;
		/// <summary>
		/// Pixels per point at 96 DPI, that is 4/3.
		/// </summary>
		public const float POINT_TO_PX = 1.3333334f;
		public const float MAXIMUM_DIGIT_WIDTH = 7.41f;
		public const int DEFAULT_NR_OF_CHARS = 8;

		public const float DEFAULT_COLUMN_WIDTH = 64.78f;

		protected string m_id;
		protected float m_defaultRowHeight = 20;
		protected float m_defaultColumnWidth = 64;
		protected List<Rectangle> m_mergedCells = new List<Rectangle>();
		protected Rectangle m_sheetDimension = new Rectangle(0, 0, 0, 0);
		/// <summary>
		/// Keyed by column or row index; the getters return these same instances, so entries added
		/// by callers are shared.
		/// </summary>
		protected Dictionary<int, double> m_customColumnWidth = new Dictionary<int, double>(100);
		protected Dictionary<int, double> m_customRowHeight = new Dictionary<int, double>(100);

		public string Id
		{
			get { return m_id; }
		}

		public Rectangle SheetDimension
		{
			get { return m_sheetDimension; }
		}

		public float DefaultRowHeight
		{
			get { return m_defaultRowHeight; }
		}

		public float DefaultColumnWidth
		{
			get { return m_defaultColumnWidth; }
		}

		public Dictionary<int, double> CustomColumnWidth
		{
			get { return m_customColumnWidth; }
		}

		public Dictionary<int, double> CustomRowHeight
		{
			get { return m_customRowHeight; }
		}

		public List<Rectangle> MergedCells
		{
			get { return m_mergedCells; }
		}

		/// <summary>
		/// Negative means not yet computed: the first get caches SheetDimension.Right, and setting
		/// a negative value makes the next get compute it again.
		/// </summary>
		private int _columnNumber = -1;
		public int ColumnNumber
		{
			get
			{
				if(_columnNumber < 0)
				{
					_columnNumber = SheetDimension.Right;
				}
				return _columnNumber;
			}
			set { _columnNumber = value; }
		}

		public int RowNumber
		{
			get { return SheetDimension.Bottom; }
		}

		/// <summary>
		/// Reads letters as a base-26 column with A=1 and digits as a decimal row, switching to the
		/// end cell after ':'; other characters such as '$' are skipped. Example: "B3:D7" gives
		/// (2,3,2,4), and "AB1" gives column 1*26+2=28, so (28,1,0,0).
		/// </summary>
		public static Rectangle ParseCellRange(string reference)
		{
            int origRow = 0;
            int origCol = 0;

            int endRow = 0;
            int endCol = 0;
            
            bool isRange = false;

			foreach(char c in reference)
			{
				if(!isRange)
				{
                    if (char.IsLetter(c))
                    {
                        int chSym = char.ToUpper(c) - 'A' + 1;
                        origCol *= 26;
                        origCol += chSym;
                    } 
                    else if (char.IsDigit(c))
                    {
                        int num = int.Parse(new string(c,1));
                        origRow *= 10;
                        origRow += num;
                    }
                    else if( c == ':')
                    {
                        isRange = true;
                    }
				}
                else
                {
                    if(char.IsLetter(c))
                    {
                        int chSym = char.ToUpper(c) - 'A' + 1;
                        endCol *= 26;
                        endCol += chSym;
                    }
                    else if(char.IsDigit(c))
                    {
                        int num = int.Parse(new string(c, 1));
                        endRow *= 10;
                        endRow += num;
                    }
                }
			}

            // A single cell becomes a zero-size rectangle at that cell.
            if(!isRange)
            {
                endCol = origCol;
                endRow = origRow;
            }

			return new Rectangle(origCol, origRow, endCol - origCol, endRow - origRow);
		}



		protected abstract void ExtractResources(Columns columns, int maxCol = -1);
		protected abstract void ExtractResources(SheetDimension sheetDimension);
		protected abstract void ExtractResources(MergeCells mergeCells);
		protected abstract void ExtractResources(SheetData sheetData);
	}
}
