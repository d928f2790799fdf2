namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for TableHeader
	/// </summary>
	internal class TableHeader : TableRowGroup
	{
		public TableHeader()
		{		}
	}
}
