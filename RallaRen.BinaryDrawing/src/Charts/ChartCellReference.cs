namespace RallaRen
{
    /// <summary>
    /// A sheet cell that a chart refers to: its 0-based position and its shown value.
    /// </summary>
    public class ChartCellReference
    {
        public ChartCellReference(ushort rowIndex, ushort columnIndex, string value, bool isNumber)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
            Value = value;
            IsNumber = isNumber;
        }

        public ushort RowIndex { get; private set; }

        public ushort ColumnIndex { get; private set; }

        public string Value { get; private set; }

        public bool IsNumber { get; private set; }
    }
}
