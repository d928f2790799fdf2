namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for TableBody
	/// </summary>
	internal class TableBody : TableRowGroup
	{
		public TableBody()
		{
		}
	}
}
