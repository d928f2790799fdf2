/*
 * Turns one spreadsheet cell into a flow-document table-cell. It finds the cell's XF format
 * record, either from its own index or from the column's info, and builds the shown text from the
 * shared string table or from number formatting. Write emits padding, spans, borders, fill,
 * alignment and the text lines as runs. In a merged range only the first cell is written, and it
 * takes its borders from the range's first and last cells. CreateChartCellReference gives charts
 * the cell's place and value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// One cell of a sheet: its place, format (XF index), type and value, written as a table-cell
    /// of the flow document.
    /// </summary>
    internal class XlsCell
    {
        private ushort m_xfIndex;
        /// <summary>
        /// False only for a cell made with the parameterless constructor; GetXf then takes the XF
        /// index from the sheet's column info instead of m_xfIndex.
        /// </summary>
        private bool m_hasXf;

        /// <summary>A cell with no record of its own; it takes the column's format.</summary>
        public XlsCell()
        {
            // A blank cell has no text, so Write emits only an empty table-cell with borders and
            // fill.
            CellType = CellType.Blank;
        }

        public XlsCell(ushort xfIndex, CellType cellType, ushort rowIndex, ushort columnIndex)
        {
            m_xfIndex = xfIndex;
            m_hasXf = true;
            CellType = cellType;
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public ushort RowIndex { get; set; }

        public ushort ColumnIndex { get; set; }

        public CellType CellType { get; set; }

        /// <summary>The number of a numeric cell (double, or int for an integer RK).</summary>
        public object Value { get; set; }

        /// <summary>Index of a string cell's text in the shared string table.</summary>
        public uint SstIndex { get; set; }

        public bool IsInMergecells { get; set; }

        public bool IsFirstInMergecells { get; set; }

        public bool IsLastInMergecells { get; set; }

        public int RowSpan { get; set; }

        public int ColSpan { get; set; }

        /// <summary>The cell as a chart sees it: its place and its shown text.</summary>
        public ChartCellReference CreateChartCellReference(XlsDocument xlsDocument)
        {
            // Numbers go to charts in round-trip "R" form with the invariant culture, so 0.1 gives
            // "0.1" whatever the cell's display format; other types get their shown text.
            bool isNumber = CellType == CellType.Double || CellType == CellType.Integer;
            string value = isNumber
                ? System.Convert.ToDouble(Value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)
                : GetText(xlsDocument, null);
            return new ChartCellReference(RowIndex, ColumnIndex, value, isNumber);
        }

        public void Write(XmlWriter xmlWriter, XlsSheet xlsSheet, XlsDocument xlsDocument)
        {
            // The cells covered by a merged range are written by its first cell as spans.
            if (IsInMergecells && !IsFirstInMergecells)
                return;

            XF xf = GetXf(xlsSheet, xlsDocument, this);
            bool isNumber = CellType == CellType.Double || CellType == CellType.Integer;
            string text = GetText(xlsDocument, xf);

            xmlWriter.WriteStartElement("table-cell");
            xmlWriter.WriteAttributeString("padding", isNumber ? "0,2,0,0" : "0,2,0,2");
            XF lastXf = xf;
            if (IsFirstInMergecells)
            {
                if (ColSpan > 1)
                    xmlWriter.WriteAttributeString("columnspan", ColSpan.ToString());
                if (RowSpan > 1)
                    xmlWriter.WriteAttributeString("rowspan", RowSpan.ToString());
                // The bottom-right cell of the range: a first cell at row 3, column 2 with RowSpan
                // 2 and ColSpan 3 looks up row 4, column 4. It is searched only in the sheet's
                // current row group, and when it is not found lastXf stays xf.
                XlsCell lastCell = GetCell(xlsSheet, RowIndex + RowSpan - 1, ColumnIndex + ColSpan - 1);
                if (lastCell != null)
                    lastXf = GetXf(xlsSheet, xlsDocument, lastCell) ?? xf;
            }
            // A last cell with its own XF makes the borders come from two formats; otherwise,
            // including when xf is null, one format gives all borders.
            if (xf != null && lastXf != xf)
                BorderConverter.WriteBorders(xf, lastXf, xlsDocument, xmlWriter);
            else
                BorderConverter.WriteBorders(xf, xlsDocument, xmlWriter);
            FillConverter.WriteFill(xf, xlsDocument, xmlWriter);

            // With empty text no para is written, so the cell keeps only its borders and fill.
            if (!string.IsNullOrEmpty(text))
            {
                xmlWriter.WriteStartElement("para");
                if (Util.IsArabicOrHebrew(text))
                    xmlWriter.WriteAttributeString("bidi", "true");
                string align = GetAlignment(xf, isNumber);
                if (align != null)
                    xmlWriter.WriteAttributeString("text-align", align);
                xmlWriter.WriteStartElement("run");
                // Each '\n' starts a new text element after a break element: "a\nb" gives text
                // "a", break, text "b", each with the font written again.
                string[] lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                    {
                        xmlWriter.WriteStartElement("break");
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteStartElement("text");
                    // xml:space="preserve" keeps leading and trailing spaces of each line.
                    xmlWriter.WriteAttributeString("xml", "space", null, "preserve");
                    FontConverter.WriteFont(xf, xlsDocument, xmlWriter);
                    xmlWriter.WriteString(lines[i]);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// The shown text: the shared string, or the number in the cell's custom format, else
        /// rounded to the shown precision.
        /// </summary>
        private string GetText(XlsDocument xlsDocument, XF xf)
        {
            switch (CellType)
            {
                case CellType.String:
                    List<string> strings = xlsDocument.DocumentSST != null ? xlsDocument.DocumentSST.StringList : null;
                    // With no string table, or an index past its end, the cell shows an empty
                    // string instead of failing.
                    return strings != null && SstIndex < strings.Count ? strings[(int)SstIndex] : string.Empty;
                case CellType.Double:
                case CellType.Integer:
                    double number = System.Convert.ToDouble(Value, CultureInfo.InvariantCulture);
                    FORMAT format;
                    // Only formats present in FormatDataMap under the XF's Ifmt are applied; any
                    // other number, or one with no XF, is shown through RoundPrecision of its
                    // default string.
                    if (xf != null && xlsDocument.FormatDataMap.TryGetValue(xf.Ifmt, out format))
                        return Util.GetCustomCellFormat(number, format.FormatString);
                    return Util.RoundPrecision(number.ToString());
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Horizontal alignment codes 1, 2 and 6, 3 and 5 map to left, center, right and justify.
        /// Any other code, or a null XF, right-aligns numbers and gives text no attribute.
        /// </summary>
        private static string GetAlignment(XF xf, bool isNumber)
        {
            switch (xf != null ? xf.HorizontalAlignment : 0)
            {
                case 1: return "left";
                case 2:
                case 6: return "center";
                case 3: return "right";
                case 5: return "justify";
                default: return isNumber ? "right" : null;
            }
        }

        private static XF GetXf(XlsSheet xlsSheet, XlsDocument xlsDocument, XlsCell cell)
        {
            int xfIndex = cell.m_hasXf ? cell.m_xfIndex : Util.GetXfIndex(xlsSheet.GetColinfoList(), cell.ColumnIndex);
            // An index past the document's XF list gives null, which the border, fill and font
            // converters then receive.
            return xfIndex < xlsDocument.DocumentCellXfList.Count ? xlsDocument.DocumentCellXfList[xfIndex] : null;
        }

        private static XlsCell GetCell(XlsSheet xlsSheet, int row, int col)
        {
            List<XlsCell> cells;
            if (xlsSheet.CurrentXlsRowGroup == null || !xlsSheet.CurrentXlsRowGroup.Cells.TryGetValue(row, out cells))
                return null;
            // The row's list is indexed by column; a column past its end gives null.
            return col < cells.Count ? cells[col] : null;
        }
    }
}
