using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace RallaRen.Longitude.Administration.ReportGenerator
{
    /// <summary>
    /// Wraps one open SpreadsheetDocument and keeps a current worksheet and chart, so most methods
    /// need Document and CurrentWorksheetPart set first. CellStyles is static, so InitCellStyles on
    /// one instance changes the styles every instance and the static formula methods use.
    /// </summary>
    public class ExcelStatisticsReportHelper
    {
        //  Estimated limitations for Excel 2010 are listed below. 
        //  Please note that there are additional factors such as total available memory that may further limit these dimensions:
        //  Feature 	                                                    Maximum Limit 
        //  Rows per worksheet 	                                            1,048,576 
        //  Columns per worksheet 	                                        16,384 (XFD) 
        //  Arguments in a function 	                                    255 
        //  Specifying columns in one formula in Excel 2010                 16,384 

        public DocumentStatus CurrentDocumentStatus { get; set; }
        public SpreadsheetDocument Document { get; set; }
        public WorksheetPart CurrentWorksheetPart
        {
            get;
            private set;
        }
        public C.Chart CurrentChart
        {
            get;
            private set;
        }

        /// <summary>
        /// Row limit of a worksheet. GetNewCell refuses row indexes at or above it and marks the
        /// document as Overflow instead of throwing.
        /// </summary>
        public const int ExcelRowsConstraint = 1048576;

        private const string ExceptionMessage = "Excel statistics report generation exception:\n";
        /// <summary>
        /// Produces an absolute, quoted reference, e.g. sheet "Data", A, 2, C, 10 gives
        /// 'Data'!$A$2:$C$10. Quotes let sheet names with spaces work.
        /// </summary>
        private const string NamedRangeTemplate = "'{0}'!${1}${2}:${3}${4}";
        #region -----  Cell styles  -----

        public const string StyleBold = "bold";
        public const string StyleBoldRed = "bold+red";
        public const string StyleDate = "date";
        public const string StylePercentage = "percentage";
        public const string StylePercentage2Dec = "percentage+2dec";
        public const string StylePercentageBold = "percentage+bold";
        public const string StylePercentageBold2Dec = "percentage+bold+2dec";
        public const string StyleNumber = "number";
        public const string StyleNumberBold = "number+bold";
        public const string StyleDateTime = "date+time";

        public static Dictionary<string, UInt32> CellStyles
        {
            get;
            private set;
        }

        /// <summary>
        /// Order matters: InitCellStyles reads the style of cell B1 for the first name, B2 for the
        /// second and so on, so the styles worksheet rows must follow this same order.
        /// </summary>
        readonly string[] m_StylesNames = new string[]
		{
            StyleBold,
            StyleBoldRed,
            StyleDate,    
            StylePercentage,
            StylePercentage2Dec,
            StylePercentageBold,
            StylePercentageBold2Dec,
            StyleNumber,
            StyleNumberBold,
            StyleDateTime
		};
        #endregion


        #region -----  Document methods  -----

        /// <summary>
        /// Gets the current worksheet part id value
        /// </summary>
        /// <returns></returns>
        public string GetCurrentWorksheetPartId()
        {
            if (Document == null)
            {
                throw new Exception(ExceptionMessage + "Document is not specified.");
            }
            // Throws if CurrentWorksheetPart was never set, since there is no part to look up.
            return Document.WorkbookPart.GetIdOfPart(CurrentWorksheetPart);
        }

        /// <summary>
        /// Sets the CurrentWorksheetPart property with worksheetPartReference instance based on name.
        /// </summary>
        /// <param name="name"></param>
        public WorksheetPart SetCurrentWorksheetPartByName(string name)
        {
            CurrentWorksheetPart = GetWorksheetPartByName(name);
            return CurrentWorksheetPart;
        }

        /// <summary>
        /// Gets worksheetPartReference instance from document based on name specified.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public WorksheetPart GetWorksheetPartByName(string name)
        {
            if (Document == null)
            {
                throw new Exception(ExceptionMessage + "Document is not specified.");
            }

            WorkbookPart workbookPart = Document.WorkbookPart;

            // Only the first sheet with a matching name is used; names are compared exactly, with
            // case.
            Sheet[] sheets = workbookPart.Workbook.GetFirstChild<Sheets>()
                .Elements<Sheet>().Where(sheet => sheet.Name == name).ToArray();

            if (sheets.Count() == 0)
            {
                throw new Exception(ExceptionMessage + "Worksheet with name '" + name + "' not found!");
            }

            string relationshipId = sheets.First().Id.Value;
            return (WorksheetPart)workbookPart.GetPartById(relationshipId);
        }

        /// <summary>
        /// Sets the CurrentChart property with chart instance based on index.
        /// </summary>
        /// <param name="index"></param>
        public C.Chart SetCurrentChartByIndex(int index)
        {
            ChartPart[] chartParts;
            try
            {
                // DrawingsPart is null when the worksheet has no drawing, so the resulting
                // NullReferenceException is turned into the "no charts" message.
                chartParts = CurrentWorksheetPart.DrawingsPart.GetPartsOfType<ChartPart>().ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception(ExceptionMessage + "Current worksheet doesn't contain charts!\n" + ex);
            }
           
            if (chartParts == null || chartParts.Length == 0)
            {
                throw new Exception(ExceptionMessage + "Current worksheet doesn't contain charts!");
            }
            // A negative index is not checked here and surfaces as an IndexOutOfRangeException
            // from the array access.
            if (index >= chartParts.Length)
            {
                throw new Exception(ExceptionMessage + "Specified chart index is out of range!");
            }
            // First() throws on a chart space without a chart element, so the null check after it
            // does not catch that case.
            C.Chart resultChart = chartParts[index].ChartSpace.Elements<C.Chart>().First();

            if (resultChart == null)
            {
                throw new Exception(ExceptionMessage + "Chart with index '" + index + "' not found!");
            }
            CurrentChart = resultChart;
            return CurrentChart;
        }

        /// <summary>
        /// Gets the current chart series based on type specified. 
        /// Type must be derived from base Series type e.g. C.LineChartSeries.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetCurrentChartSeries<T>() where T : OpenXmlElement
        {
            try
            {
                var series = CurrentChart.Descendants<T>();
                // Returns only the first series of type T, searched at any depth of the chart; an
                // empty result throws and is rewrapped with the type name.
                return series.First();
            }
            catch (Exception ex)
            {
                throw new Exception(ExceptionMessage + "Current chart doesn't contain series with type '" + typeof(T).Name + "'!\n" + ex);
            }
        }

        /// <summary>
        /// Gets openXml Row class instance by row index
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public Row GetRow(UInt32 row)
        {
            Row[] rows = CurrentWorksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().ToArray();
            if (rows.Count() == 0)
            {
                return null;
            }
            // Linear scan over all rows on each call, so looking up many cells costs time
            // proportional to the sheet size.
            Row[] foundRows = rows.Where(r => r.RowIndex == row).ToArray();
            if (foundRows.Count() > 0)
            {
                return foundRows.First();
            }
            return null;
        }

        /// <summary>
        /// Gets openXml Cell class instance by cell reference (e.g. A4), based on cell reference and current worksheet part.
        /// </summary>
        /// <param name="column"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        public Cell GetCellByReference(string column, UInt32 row)
        {
            Row rowInstance = GetRow(row);

            if(rowInstance == null)
            {
                return null;
            }

            Cell[] cells = rowInstance.Elements<Cell>().ToArray();

            if (cells.Count() == 0)
            {
                return null;
            }

            // Matches on the literal reference text, so the column must be given in the same case
            // as stored, e.g. "B" with row 4 matches only "B4". A cell without a CellReference
            // attribute makes this throw.
            Cell[] foundCells = cells.Where(c => c.CellReference.Value.Equals(column + row)).ToArray();
            if (foundCells.Count() > 0)
            {
                return foundCells.First();
            }
            return null;
        }

        /// <summary>
        /// Get a new cell class instance
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public Cell GetNewCell(string columnIndex, UInt32 rowIndex, string value)
        {
            // Returns null rather than a cell, so callers that append the result must check for
            // null; the overloads below pass the null through.
            if (rowIndex >= ExcelRowsConstraint)
            {
                CurrentDocumentStatus = DocumentStatus.Overflow;
                return null;
            }
            Cell cell = new Cell();
            // The value is stored as given; without a DataType, Excel reads it as a number.
            cell.CellValue = new CellValue(value);
            cell.CellReference = columnIndex + rowIndex;
            return cell;
        }

        /// <summary>
        /// Get a new cell class instance with dataType attribute
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="value"></param>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public Cell GetNewCell(string columnIndex, UInt32 rowIndex, string value, CellValues dataType)
        {
            Cell cell = GetNewCell(columnIndex,rowIndex,value);
            if (cell == null)
            {
                return null;
            }
            cell.DataType = new EnumValue<CellValues>(dataType);
            return cell;
        }

        /// <summary>
        /// Gets a new cell class instance with style attribute
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="value"></param>
        /// <param name="style"></param>
        /// <returns></returns>
        public Cell GetNewCell(string columnIndex, UInt32 rowIndex, string value,string style)
        {
            Cell cell = GetNewCell(columnIndex, rowIndex, value);
            if (cell == null)
            {
                return null;
            }
            cell.StyleIndex = GetCellStyleIndex(style);
            return cell;
        }

        /// <summary>
        /// Gets a new class instance with dataType and style attribute
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <param name="rowIndex"></param>
        /// <param name="value"></param>
        /// <param name="dataType"></param>
        /// <param name="style"></param>
        /// <returns></returns>
        public Cell GetNewCell(string columnIndex, UInt32 rowIndex, string value, CellValues dataType, string style)
        {
            Cell cell = GetNewCell(columnIndex, rowIndex, value, dataType);
            if (cell == null)
            {
                return null;
            }
            cell.StyleIndex = GetCellStyleIndex(style);
            return cell;
        }

        /// <summary>
        /// Sets formula for cell based on type specified.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="startCol"></param>
        /// <param name="startRow"></param>
        /// <param name="endCol"></param>
        /// <param name="endRow"></param>
        public static void SetFormulaForCellSum(Cell cell, string startCol, UInt32 startRow, string endCol, UInt32 endRow)
        {
            cell.CellFormula = new CellFormula
            {
                CalculateCell = true,
                Text = "SUM(" + startCol + startRow + ":" + endCol + endRow + ")"
            };
        }

        /// <summary>
        /// Sets formula for a cell with value from formula spanning another worksheet.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="worksheetName"></param>
        /// <param name="startCol"></param>
        /// <param name="startRow"></param>
        /// <param name="endCol"></param>
        /// <param name="endRow"></param>
        public static void SetFormulaForCellSum(Cell cell, string worksheetName, string startCol, UInt32 startRow, string endCol, UInt32 endRow)
        {
            cell.CellFormula = new CellFormula
            {
                CalculateCell = true,
                Text = "SUM('" + worksheetName + "'!" + startCol + startRow + ":" + endCol + endRow + ")"
            };
        }

        /// <summary>
        /// Sets formula for cell for percentage calculation based on type specified
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="divisorCol"></param>
        /// <param name="divisorRow"></param>
        /// <param name="dividentCol"></param>
        /// <param name="dividentRow"></param>
        public static void SetFormulaForCellPercentCalc(Cell cell, string divisorCol, UInt32 divisorRow, string dividentCol, UInt32 dividentRow)
        {
            // Precision 0 selects the plain percentage style.
            SetFormulaForCellPercentCalc(cell, divisorCol, divisorRow, dividentCol, dividentRow, 0);
        }

        /// <summary>
        /// Sets formula for cell for percentage calculation based on type specified
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="divisorCol"></param>
        /// <param name="divisorRow"></param>
        /// <param name="dividentCol"></param>
        /// <param name="dividentRow"></param>
        /// <param name="precision"></param>
        public static void SetFormulaForCellPercentCalc(Cell cell, string divisorCol, UInt32 divisorRow, string dividentCol, UInt32 dividentRow, int precision)
        {
            cell.CellFormula = new CellFormula
            {
                CalculateCell = true,
                Text = dividentCol + dividentRow + "/" + divisorCol + divisorRow
            };

            // Only 2 selects the two-decimal style; any other precision falls back to the plain
            // percentage style. Needs InitCellStyles to have run, or the dictionary lookup throws.
            if (precision == 2)
            {
                cell.StyleIndex = CellStyles[StylePercentage2Dec];
            } else
            {
                cell.StyleIndex = CellStyles[StylePercentage];
            }
        }

        /// <summary>
        /// Sets formula for cell for logarithm calculation
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="targetCol"></param>
        /// <param name="targetRow"></param>
        /// <param name="logBase"></param>
        /// <param name="precision"></param>
        public static void SetFormulaForCellLog(Cell cell, string targetCol, UInt32 targetRow, int logBase, int precision)
        {
            cell.CellFormula = new CellFormula
            {
                CalculateCell = true,
                Text = "ROUND(LOG(" + targetCol + targetRow + "," + logBase.ToString() + ")," + precision.ToString() + ")"
            };
        }

        /// <summary>
        /// Sets formula for cell for logarithm calculation. 
        /// Target value is retrieved from another worksheet by formula.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="worksheetName"></param>
        /// <param name="targetCol"></param>
        /// <param name="targetRow"></param>
        /// <param name="logBase"></param>
        /// <param name="precision"></param>
        public static void SetFormulaForCellLog(Cell cell, string worksheetName, string targetCol, UInt32 targetRow, int logBase, int precision)
        {
            cell.CellFormula = new CellFormula
            {
                CalculateCell = true,
                Text = "ROUND(LOG('" + worksheetName + "'!" + targetCol + targetRow + "," + logBase.ToString() + ")," + precision.ToString() + ")"
            };
        }

        /// <summary>
        /// Sets formula for cell for power calculation
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="number"></param>
        /// <param name="power"></param>
        public static void SetFormulaForCellPower(Cell cell, string number, string power)
        {
            cell.CellFormula = new CellFormula
            {
                CalculateCell = true,
                Text = "POWER(" + number + "," + power + ")"
            };

        }

        /// <summary>
        /// Sets formula for cell for power calculation (second operand cell is on another worksheet)
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="worksheetName"></param>
        /// <param name="number"></param>
        /// <param name="powerCol"></param>
        /// <param name="powerRow"></param>
        public static void SetFormulaForCellPower(Cell cell, string worksheetName, string number, string powerCol, UInt32 powerRow)
        {
            // E.g. sheet "Data", number "2", B, 3 gives POWER(2,'Data'!B3).
            SetFormulaForCellPower(cell, number, "'" + worksheetName + "'!" + powerCol + powerRow);
        }

        #endregion

        /// <summary>
        /// Sets the named range value of the specified name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="worksheetName"></param>
        /// <param name="startCol"></param>
        /// <param name="startRow"></param>
        /// <param name="endCol"></param>
        /// <param name="endRow"></param>
        public void SetNamedRangeByName(string name, string worksheetName, string startCol, UInt32 startRow, string endCol, UInt32 endRow)
        {
            if (Document == null)
            {
                throw new Exception(ExceptionMessage + "Document is not specified.");
            }

            DefinedNames definedNames = Document.WorkbookPart.Workbook.DefinedNames;

            // DefinedNames is null when the workbook has no named ranges, so this check throws a
            // NullReferenceException rather than the message below.
            if (definedNames.Count() == 0)
            {
                throw new Exception(ExceptionMessage + "Named ranges not found in document.");
            }

            DefinedName[] namedRanges = definedNames.Cast<DefinedName>()
                .Where(nr => nr.Name.Value == name).ToArray();

            if (namedRanges.Count() == 0)
            {
                throw new Exception(ExceptionMessage + "Named range with name '" + name + "' not found in document.");
            }

            // Only the first definition with the name is changed, so a name also defined per sheet
            // keeps its other copies.
            namedRanges.First().Text = String.Format(NamedRangeTemplate, worksheetName, startCol, startRow, endCol, endRow);
        }

        /// <summary>
        /// Write a date value to defined cell located in current worksheet.
        /// </summary>
        /// <param name="column"></param>
        /// <param name="row"></param>
        /// <param name="date"></param>
        public void WriteDateToCell(string column, UInt32 row, DateTime date)
        {
            Cell cell = GetCellByReference(column, row);
            if (cell == null)
            {
                // The date is only written to an existing cell; a missing cell is skipped without
                // any error.
                return;
            }

            // Excel stores dates as OLE Automation serial numbers, and the date style makes it
            // display as a date. ToString uses the invariant culture, so a time part is always
            // written with a decimal point.
            cell.CellValue = new CellValue(date.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture));
            cell.DataType = new EnumValue<CellValues>(CellValues.Number);
            cell.StyleIndex = GetCellStyleIndex(StyleDate);
        }

        /// <summary>
        /// Initializes cell styles property.
        /// </summary>
        /// <param name="stylesWorksheet"></param>
        public void InitCellStyles(string stylesWorksheet)
        {
            // Side effect: this makes the styles worksheet the current worksheet, so callers must
            // select their target sheet again afterwards.
            Row[] rows = SetCurrentWorksheetPartByName(stylesWorksheet).Worksheet.GetFirstChild<SheetData>().Elements<Row>().ToArray();
            UInt32 rowsCount = (UInt32)rows.Count();
            
            if(rowsCount == 0)
            {
                throw new Exception(ExceptionMessage + "Styles worksheet doesn't contain rows.");
            }

            // Counts rows, not cells; a row that exists but has no B cell, or whose B cell has no
            // style, fails in the loop below.
            if (rows.Count() < m_StylesNames.Count())
            {
                throw new Exception(ExceptionMessage + "Styles worksheet contains less styles count (" + rows.Count() + ") than specified ("+ m_StylesNames.Count() + ").");
            }

            CellStyles = new Dictionary<string, UInt32>();

            try
            {
                // Row numbers start at 1, hence the offset into the zero-based names array.
                for (uint i = 1; i <= m_StylesNames.Length; i++)
                {
                    string styleName = m_StylesNames[i - 1];
                    // Reuses the style index already applied to the template cell, so styles are
                    // set up in the template, not in code.
                    UInt32 stylesIndex = GetCellByReference("B", i).StyleIndex.Value;

                    CellStyles.Add(styleName, stylesIndex);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ExceptionMessage + "Styles worksheet contains incorrect data.\n" + ex);
            }
        }

        /// <summary>
        /// Gets the index of the defined cell style.
        /// </summary>
        /// <param name="styleName"></param>
        /// <returns></returns>
        public UInt32 GetCellStyleIndex(string styleName)
        {
            // Throws a NullReferenceException if InitCellStyles has not run, since CellStyles is
            // then null.
            if (!CellStyles.ContainsKey(styleName))
            {
                throw new Exception(ExceptionMessage + "Style with name '" + styleName + "' not found.");
            }
            return CellStyles[styleName];
        }

        /// <summary>
        /// Writes warning message to the specified cell of current worksheet.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="row"></param>
        /// <param name="message"></param>
        public void WriteWarning(string col,UInt32 row, string message)
        {

            Cell cell = GetCellByReference(col, row);
            if (cell == null)
            {
                Row rowInstance = GetRow(row);
                if (rowInstance == null)
                {
                    rowInstance = new Row() { RowIndex = row };
                    // The new row is appended at the end, so a row index lower than existing ones
                    // leaves rows out of order in the sheet data.
                    CurrentWorksheetPart.Worksheet.Elements<SheetData>().First().AppendChild(rowInstance);
                }

                cell = GetNewCell(col, row, message, CellValues.String, StyleBoldRed);
                // The cell is appended after existing cells, so references can end up out of
                // column order. A null cell from an overflowing row index is passed here
                // unchecked.
                rowInstance.AppendChild(cell);
            }
            else
            {
                cell.CellValue = new CellValue(message);
                cell.DataType = new EnumValue<CellValues>(CellValues.String);
                cell.StyleIndex = GetCellStyleIndex(StyleBoldRed);
            }
        }

        /// <summary>
        /// Replaces each character not allowed in XML with a space, so the length is kept and text
        /// can go into cell values. Null and empty both give an empty string.
        /// </summary>
        public string ValidatedString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder resultString = new StringBuilder(text.Length);
            // Iterates UTF-16 code units, so each half of a surrogate pair falls outside the
            // allowed ranges and becomes a space; the range from 0x10000 up is never reached here.
            foreach (char chr in text)
            {
                if (IsCharValid(chr))
                {
                    resultString.Append(chr);
                }
                else
                {
                    resultString.Append(" ");
                }
            }
            return resultString.ToString();
        }

        private static bool IsCharValid(int character)
        {
            /*
                #x9 | #xA | #xD | [#x20-#xD7FF] | [#xE000-#xFFFD] | [#x10000-#x10FFFF]
            */
            if (character == 0x9 | character == 0xA | character == 0xD)
            {
                return true;
            }
            if (character >= 0x20 && character <= 0xD7FF)
            {
                return true;
            }
            if (character >= 0xE000 && character <= 0xFFFD)
            {
                return true;
            }
            if (character >= 0x10000 && character <= 0x10FFFF)
            {
                return true;
            }

            return false;
        }

        #region -----  Types  -----
        /// <summary>
        /// Overflow is set by GetNewCell when a row index reaches the worksheet row limit.
        /// </summary>
        public enum DocumentStatus { Normal, Empty, Overflow };

        public static Dictionary<int, string> FailureTypes
        {
            get;
            set;
        }

        #endregion
    }
}
