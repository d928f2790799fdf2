namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for TableFooter
	/// </summary>
	internal class TableFooter : TableRowGroup
	{
		public TableFooter()
		{ }

	}
}
