namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Summary description for TableColumn
	/// </summary>
	internal class TableColumn : XmlObject
	{
		public float Width;
		public int Repeat = 1;

		public TableColumn()
		{
		}
	}
}
