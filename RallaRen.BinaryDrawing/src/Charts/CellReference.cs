namespace RallaRen
{
    /// <summary>
    /// A cell position of a chart range: RowIdx is 1-based (as written, "A1" is row 1), ColIdx 0-based.
    /// </summary>
    public class AreaPoint
    {
        public AreaPoint(int rowIdx, int colIdx)
        {
            RowIdx = rowIdx;
            ColIdx = colIdx;
        }

        public int RowIdx { get; private set; }

        public int ColIdx { get; private set; }
    }

    /// <summary>
    /// A range of one sheet that a chart series refers to, e.g. Sheet1!$B$2:$B$4.
    /// </summary>
    public class CellReference
    {
        public CellReference(string sheetName, AreaPoint firstPoint, AreaPoint lastPoint)
        {
            SheetName = sheetName;
            FirstPoint = firstPoint;
            LastPoint = lastPoint;
        }

        public string SheetName { get; private set; }

        public AreaPoint FirstPoint { get; private set; }

        public AreaPoint LastPoint { get; private set; }

        public override string ToString()
        {
            string range = ColumnName(FirstPoint.ColIdx) + "$" + FirstPoint.RowIdx;
            if (LastPoint.RowIdx != FirstPoint.RowIdx || LastPoint.ColIdx != FirstPoint.ColIdx)
                range += ":" + ColumnName(LastPoint.ColIdx) + "$" + LastPoint.RowIdx;
            return (SheetName.Length > 0 ? "'" + SheetName + "'!" : string.Empty) + range;
        }

        private static string ColumnName(int colIdx)
        {
            string name = string.Empty;
            for (int n = colIdx + 1; n > 0; n = (n - 1) / 26)
                name = (char)('A' + (n - 1) % 26) + name;
            return "$" + name;
        }
    }
}
