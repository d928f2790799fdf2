/*
 * Fills the last worksheet of an .xlsx template with a DataTable and returns the resulting
 * workbook bytes. The template is copied into a writable stream and the sheet is pre-filled with
 * cells so GetCell can insert in order. Column titles then go in row 3, data rows below them, and
 * a generation-time line three rows after the last data row.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen.Longitude.Common.OpenXml
{
    public class ExcelHelper
    {
        /// <summary>
        /// With 5 data rows the header is in row 3, data fills rows 4 to 8, the footer is in row 11
        /// (5 + 3 + 3), and EnsureRange covers rows 1 to 12.
        /// </summary>
        const int StartRow = 3;
        const int StartColumn = 1;
        const int RowShift = 3;

        public static byte[] ExportToTemplate(DataTable dataToExport, byte[] templateBody) 
        {
            // An expandable MemoryStream is used because the package is opened for editing and may
            // grow when it is saved.
            var data = new MemoryStream();
            data.Write(templateBody, 0, templateBody.Length);
            data.Seek(0, SeekOrigin.Begin);

            SpreadsheetDocument document = SpreadsheetDocument.Open(data, true);

            var worksheetPart = document.WorkbookPart.WorksheetParts.Last();

            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            sheetData.EnsureRange(
                (uint)(StartRow + dataToExport.Rows.Count + RowShift + 1), //1 additional line for "saved date" label
                (uint)(StartColumn + dataToExport.Columns.Count));

            for (int j = 0; j < dataToExport.Columns.Count; ++j)
            {
                var cell = sheetData.GetCell(StartRow, (uint)(j + StartColumn));

                cell.DataType = CellValues.InlineString;

                cell.InlineString = new InlineString(new Text()
                {
                    Text = string.IsNullOrEmpty(dataToExport.Columns[j].Caption) ? dataToExport.Columns[j].ColumnName : dataToExport.Columns[j].Caption
                });
            }

            for (int i = 0; i < dataToExport.Rows.Count; ++i)
            {
                for (int j = 0; j < dataToExport.Columns.Count; ++j)
                {
                    // Null values are skipped, so those cells keep whatever the template held
                    // there.
                    if (!dataToExport.Rows[i].IsNull(j))
                    {
                        var cell = sheetData.GetCell(rowIndex: (uint)(i + StartRow + 1), cellIndex: (uint)(j + StartColumn));
                        cell.DataType = CellValues.InlineString;

                        // Every value is written as inline text via ToString, so numbers and dates
                        // appear as strings formatted with the current culture.
                        cell.InlineString = new InlineString(new Text(dataToExport.Rows[i][j].ToString()));
                    }
                }
            }

            {
                var cell = sheetData.GetCell(rowIndex: (uint)(dataToExport.Rows.Count + StartRow + RowShift), cellIndex: (uint)StartColumn);
                cell.DataType = CellValues.InlineString;

                cell.InlineString = new InlineString(new Text(string.Format("The file was generated at {0}", DateTime.Now.ToLocalTime())));
            }

            worksheetPart.Worksheet.Save();
            // Closing writes the package into the stream, so the bytes must be read only after
            // this.
            document.Close();

            data.Seek(0, SeekOrigin.Begin);
            byte[] result = new byte[data.Length];
            data.Read(result, 0, result.Length);
            return result;
        }
    }
}
