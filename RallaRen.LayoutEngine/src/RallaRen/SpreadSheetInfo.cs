/*
 * Holds page margins and the used row and column range of a spreadsheet, which are passed into
 * spreadsheet layout. Every constructor first sets all four bounds to -1, and margins start at 0
 * until set through their properties.
 */
namespace RallaRen
{
	public class SpreadSheetInfo
	{
		private float marginLeft;

		private float marginRight;

		private float marginTop;

		private float marginBottom;

		private int firstColUsed;

		private int lastColUsed;

		private int firstRowUsed;

		private int lastRowUsed;

		public float MarginLeft
		{
			get
			{
				return this.marginLeft;
			}
			set
			{
				this.marginLeft = value;
			}
		}

		public float MarginRight
		{
			get
			{
				return this.marginRight;
			}
			set
			{
				this.marginRight = value;
			}
		}

		public float MarginTop
		{
			get
			{
				return this.marginTop;
			}
			set
			{
				this.marginTop = value;
			}
		}

		public float MarginBottom
		{
			get
			{
				return this.marginBottom;
			}
			set
			{
				this.marginBottom = value;
			}
		}

		public int FirstColUsed
		{
			get
			{
				return this.firstColUsed;
			}
			set
			{
				this.firstColUsed = value;
			}
		}

		public int LastColUsed
		{
			get
			{
				return this.lastColUsed;
			}
			set
			{
				this.lastColUsed = value;
			}
		}

		public int FirstRowUsed
		{
			get
			{
				return this.firstRowUsed;
			}
			set
			{
				this.firstRowUsed = value;
			}
		}

		public int LastRowUsed
		{
			get
			{
				return this.lastRowUsed;
			}
			set
			{
				this.lastRowUsed = value;
			}
		}

		/// <summary>
		/// Only the last row and column come from the arguments; the first row and column stay at
		/// -1. For example, (10, 5) gives rows -1..10 and columns -1..5.
		/// </summary>
		public SpreadSheetInfo(int rows, int columns)
		{
			this.firstColUsed = -1;
			this.lastColUsed = -1;
			this.firstRowUsed = -1;
			this.lastRowUsed = -1;
			this.lastRowUsed = rows;
			this.lastColUsed = columns;
		}

		/// <summary>
		/// The -1 values are overwritten at once, so all four bounds come straight from the
		/// arguments. Nothing checks that a first bound is not greater than its last.
		/// </summary>
		public SpreadSheetInfo(int firstRow, int lastRow, int firstCol, int lastCol)
		{
			this.firstColUsed = -1;
			this.lastColUsed = -1;
			this.firstRowUsed = -1;
			this.lastRowUsed = -1;
			this.firstRowUsed = firstRow;
			this.lastRowUsed = lastRow;
			this.firstColUsed = firstCol;
			this.lastColUsed = lastCol;
		}

		/// <summary>
		/// Leaves all four bounds at -1 and all margins at 0.
		/// </summary>
		public SpreadSheetInfo()
		{
			this.firstColUsed = -1;
			this.lastColUsed = -1;
			this.firstRowUsed = -1;
			this.lastRowUsed = -1;
		}
	}
}
