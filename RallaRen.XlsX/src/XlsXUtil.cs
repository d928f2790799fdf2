using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelNumberFormat;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace RallaRen
{
    /// <summary>
    /// The spreadsheet elements that have a converter.
    /// </summary>
    enum OpenXmlElementType
    {
        Unknown,
        Workbook,
        Worksheet,
        SheetData,
        Row,
        Cell,
        OneCellAnchor,
        TwoCellAnchor,
        OleObj,
        TextBody,
        Paragraph,
        Run,
        LineBreak
    }

    /// <summary>
    /// How a cell font is underlined; written by name.
    /// </summary>
    enum UnderlineType
    {
        Single,
        Double
    }

    /// <summary>
    /// Element, cell-reference and value helpers of the spreadsheet converters.
    /// </summary>
    static class XlsXUtil
    {
        public static OpenXmlElementType GetElementType(OpenXmlElement element)
        {
            if (element is Workbook) return OpenXmlElementType.Workbook;
            if (element is Worksheet) return OpenXmlElementType.Worksheet;
            if (element is SheetData) return OpenXmlElementType.SheetData;
            if (element is Row) return OpenXmlElementType.Row;
            if (element is Cell) return OpenXmlElementType.Cell;
            if (element is Xdr.OneCellAnchor) return OpenXmlElementType.OneCellAnchor;
            if (element is Xdr.TwoCellAnchor) return OpenXmlElementType.TwoCellAnchor;
            if (element is OleObject) return OpenXmlElementType.OleObj;
            if (element is Xdr.TextBody) return OpenXmlElementType.TextBody;
            if (element is A.Paragraph) return OpenXmlElementType.Paragraph;
            if (element is A.Run) return OpenXmlElementType.Run;
            if (element is A.Break) return OpenXmlElementType.LineBreak;
            return OpenXmlElementType.Unknown;
        }

        /// <summary>
        /// The nearest ancestor of exactly the given type, or null.
        /// </summary>
        public static OpenXmlElement GetParentByType(Type parentType, OpenXmlElement element)
        {
            for (OpenXmlElement node = element == null ? null : element.Parent; node != null; node = node.Parent)
            {
                if (node.GetType() == parentType)
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Column letters of a 1-based column number: 1 is A, 27 is AA.
        /// </summary>
        public static string CellColumnNumberAsLetters(int column)
        {
            string letters = string.Empty;
            for (; column > 0; column = (column - 1) / 26)
                letters = (char)('A' + (column - 1) % 26) + letters;
            return letters;
        }

        /// <summary>
        /// The cells an anchored drawing covers, 1-based like IWorksheetResources.ParseCellRange:
        /// X and Y are its first column and row, Width and Height count its columns and rows.
        /// </summary>
        public static Rectangle GetDrawingRange(OpenXmlElement anchor)
        {
            Xdr.FromMarker from = anchor == null ? null : anchor.GetFirstChild<Xdr.FromMarker>();
            if (from == null)
                return Rectangle.Empty;
            int fromColumn = int.Parse(from.ColumnId.Text), fromRow = int.Parse(from.RowId.Text);
            Xdr.ToMarker to = anchor.GetFirstChild<Xdr.ToMarker>();
            int toColumn = to == null ? fromColumn : int.Parse(to.ColumnId.Text);
            int toRow = to == null ? fromRow : int.Parse(to.RowId.Text);
            return new Rectangle(fromColumn + 1, fromRow + 1, toColumn - fromColumn + 1, toRow - fromRow + 1);
        }

        /// <summary>
        /// Finds the merged range that holds the cell, if any.
        /// </summary>
        public static void IsInMergeGroup(IWorksheetResources resources, Cell cell, ref Rectangle mergeGroup, ref bool isInMergeGroup, ref bool isFirstInMergeGroup)
        {
            Rectangle position = IWorksheetResources.ParseCellRange(cell.CellReference.Value);
            foreach (Rectangle merged in resources.MergedCells)
            {
                if (position.X >= merged.X && position.X <= merged.Right && position.Y >= merged.Y && position.Y <= merged.Bottom)
                {
                    mergeGroup = merged;
                    isInMergeGroup = true;
                    isFirstInMergeGroup = position.X == merged.X && position.Y == merged.Y;
                    return;
                }
            }
        }

        /// <summary>
        /// The reference of the bottom-right cell of a merged range (as ParseCellRange gives it).
        /// </summary>
        public static string GetLastCellIdFromMergeGroup(Rectangle mergeGroup)
        {
            return CellColumnNumberAsLetters(mergeGroup.Right) + mergeGroup.Bottom.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The sheet's id is its part's file name: /xl/worksheets/sheet2.xml gives sheet2.
        /// </summary>
        public static string GetSheetIdFromUri(string uri)
        {
            return string.IsNullOrEmpty(uri) ? string.Empty : Path.GetFileNameWithoutExtension(uri);
        }

        /// <summary>
        /// A reference without the quotes around sheet names and the absolute markers ('Q 1'!$A$1 gives Q 1!A1).
        /// </summary>
        public static string SanitizeHyperlinkRef(string reference)
        {
            return reference == null ? null : reference.Replace("'", string.Empty).Replace("$", string.Empty);
        }

        static readonly Dictionary<uint, string> BuiltInFormats = new Dictionary<uint, string>
        {
            { 1, "0" }, { 2, "0.00" }, { 3, "#,##0" }, { 4, "#,##0.00" }, { 9, "0%" }, { 10, "0.00%" },
            { 11, "0.00E+00" }, { 12, "# ?/?" }, { 13, "# ??/??" }, { 14, "m/d/yyyy" }, { 15, "d-mmm-yy" },
            { 16, "d-mmm" }, { 17, "mmm-yy" }, { 18, "h:mm AM/PM" }, { 19, "h:mm:ss AM/PM" }, { 20, "h:mm" },
            { 21, "h:mm:ss" }, { 22, "m/d/yyyy h:mm" }, { 37, "#,##0 ;(#,##0)" }, { 38, "#,##0 ;[Red](#,##0)" },
            { 39, "#,##0.00;(#,##0.00)" }, { 40, "#,##0.00;[Red](#,##0.00)" }, { 45, "mm:ss" }, { 46, "[h]:mm:ss" },
            { 47, "mmss.0" }, { 48, "##0.0E+0" }, { 49, "@" }
        };

        /// <summary>
        /// A numeric cell value in the number format of its cell format (built-in or the workbook's
        /// own); General, text and values that are no numbers stay as they are.
        /// </summary>
        public static string FormatValue(string value, CellFormat cellFormat, WorkbookResources resources)
        {
            double number;
            if (cellFormat == null || cellFormat.NumberFormatId == null || !cellFormat.NumberFormatId.HasValue
                || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return value;

            uint id = cellFormat.NumberFormatId.Value;
            string formatCode = null;
            foreach (NumberingFormat format in resources.NumberFormatList)
            {
                if (format.NumberFormatId != null && format.NumberFormatId.Value == id && format.FormatCode != null)
                    formatCode = format.FormatCode.Value;
            }
            if (formatCode == null && !BuiltInFormats.TryGetValue(id, out formatCode))
                return value;

            NumberFormat numberFormat = new NumberFormat(formatCode);
            return numberFormat.IsValid ? numberFormat.Format(number, CultureInfo.InvariantCulture) : value;
        }
    }
}
