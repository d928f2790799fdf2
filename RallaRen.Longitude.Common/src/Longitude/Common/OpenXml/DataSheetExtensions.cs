/*
 * Looks up or creates cells in an OpenXml SheetData by 1-based row and column numbers. GetCell
 * inserts a missing row or cell at the position its number implies. EnsureRange calls GetCell over
 * a block in ascending order, so earlier positions already exist when later ones are inserted.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen.Longitude.Common.OpenXml
{
    public static class DataSheetExtensions
    {
        private const string ExcelColumnReferenceAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Subtracting 1 before each division makes 26 map to Z and 27 to AA. For 28: DivRem(27,
        /// 26) gives 1 remainder 1 ('B'), then DivRem(0, 26) gives 0 remainder 0 ('A'), so the
        /// result is 'AB'. The value must be 1 or more.
        /// </summary>
        private static string ConvertToExcelColumnReference(int value)
        {
            var s = new StringBuilder();

            do
            {
                value = Math.DivRem(value - 1, ExcelColumnReferenceAlphabet.Length, out int reminder);
                s.Insert(0, ExcelColumnReferenceAlphabet[reminder]);
            }
            while (value > 0);

            return s.ToString();
        }

        public static string GetCellReference(uint rowIndex, uint cellIndex)
        {
            return ConvertToExcelColumnReference((int)cellIndex) + rowIndex.ToString(CultureInfo.InvariantCulture);
        }

        public static Cell GetCell(this SheetData sheetData, uint rowIndex, uint cellIndex)
        {
            var rows = sheetData.Descendants<Row>().Where(r => r.RowIndex == rowIndex).ToList();
            if (rows.Count == 0)
            {
                var r = new Row
                {
                    RowIndex = rowIndex
                };

                // Index rowIndex - 1 is the matching slot only when rows 1 to rowIndex - 1 are
                // already children of sheetData.
                sheetData.InsertAt(r, (int)rowIndex - 1);

                rows.Add(r);
            }

            var row = rows[0];

            var cellReference = GetCellReference(rowIndex, cellIndex);
            // References are compared ignoring case, so 'a1' and 'A1' count as the same cell.
            var cells = row.Descendants<Cell>().Where(c => string.Compare(c.CellReference.Value, cellReference, true) == 0).ToList();
            if (cells.Count == 0)
            {
                var c = new Cell
                {
                    CellReference = cellReference
                };

                row.InsertAt(c, (int)cellIndex - 1);

                cells.Add(c);
            }

            return cells[0];
        }

        /// <summary>
        /// For example (2, 3) ensures A1, B1, C1, A2, B2, C2 in that order, reusing any that exist.
        /// </summary>
        public static void EnsureRange(this SheetData sheetData, uint numberOfRows, uint numberOfColumns)
        {
            for(uint row = 1; row <= numberOfRows; row++)
            {
                for(uint col = 1; col <= numberOfColumns; col++)
                {
                    sheetData.GetCell(row, col);
                }
            }
        }
    }
}
