/*
 * Builds the Excel conversion-statistics report by filling a workbook template with the result
 * sets of one multi-result data reader, and returns the saved workbook as a byte array.
 * GenerateReport drives everything. It copies the template into a memory stream, opens it as a
 * SpreadsheetDocument, and writes the date range on three sheets. It then reads the reader's
 * result sets in a fixed order: failure types, performance per file type, attachments, performance
 * per server, conversion data and failures data. Raw-data sheets are rewritten by streaming the
 * old worksheet part into a new part that replaces it. The row counts this produces feed the
 * averages, the chart ranges and the named ranges, so those steps must come after the streams. The
 * reader cursor, the row counts, the timeout flag and the per-document ratio are instance state
 * shared between steps, and progress is reported through the OnProgress event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Administration;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Drawing.Charts;
using Values = DocumentFormat.OpenXml.Drawing.Charts.Values;

namespace RallaRen.Longitude.Administration.ReportGenerator
{
    /// <summary>
    /// Generates the Excel conversion statistics report.
    /// </summary>
    public class StatisticsReportGenerator
    {
        #region Private members

        /// <summary>
        /// Resolved with HttpContext.Current.Server.MapPath, so report generation only works while
        /// handling a web request.
        /// </summary>
        private const string TemplateName = "~\\Resource\\ExcelStatisticsReport.xlsx"; // Template file in "Resource" dir.
        /// <summary>
        /// The sheet names below are passed to SetCurrentWorksheetPartByName and used in range
        /// formulas, so they must match the template's sheet names exactly.
        /// </summary>
        private const string WSNameIntro = "Intro"; // Operations with "Intro" sheet.
        private const string WSNamePerformanceMetrics = "Farm activity"; // Operations with "Farm activity" sheet.
        private const string WSNameTimeGraphs = "Time graphs"; // Operations with "Time graphs" sheet.
        private const string WSNameFailureGraphs = "Failure charts"; // Operations with "Failure charts" sheet.
        private const string WSNameTableFarmPerformance = "Farm activity raw data"; // Operations with "Farm activity raw data" sheet.
        private const string WSNameTableConversionData = "Conversion raw data"; // Operations with "Conversion raw data" sheet.
        private const string WSNameTableFailuresData = "Failures raw data"; // Operations with "Failures raw data" sheet.
        private const string WSNameStyles = "Service sheet styles"; // Service worksheet with pre-defined cell styles.
        /// <summary>
        /// Both named ranges are re-pointed at the end of GenerateReport to span the header row
        /// plus every row written.
        /// </summary>
        private const string NRPerformanceData = "NRPerformanceData"; // Conversion data named range.
        private const string NRFailuresData = "NRFailuresData"; // Failures data named range.

        // Readable columns from the data reader.
        private const string DRFieldNameSize = "FileSize";
        /// <summary>
        /// Read as a boxed int and looked up in ExcelStatisticsReportHelper.FailureTypes to get the
        /// text written in column D.
        /// </summary>
        private const string DRFieldNameFailureType = "FailureType";
        /// <summary>
        /// A DateTime column with this name gets the "date+time" style; other DateTime columns get
        /// "date".
        /// </summary>
        private const string DRFieldNameTimestamp = "Timestamp";

        // Warning messages templates.
        private const string WarningEmpty = "WARNING: There is no conversion statistics data for the specified date range";
        private const string WarningOverflow = "WARNING: Rows limit is exceeded. Please specify detailed date range";
        private const string WarningNoFailures = "WARNING: There are no failed files for the specified date range";
        private const string WarningReadOnly = "WARNING: Excel calculations are inaccessible in the read-only mode";
        private const string WarningTimeouts = "WARNING: Results filtered for 'Timeout' errors only";
        private const string WarningNoTimeouts = "WARNING: There are no files failed by 'Timeout'";
        /// <summary>
        /// Compared with the failure-type description to detect at least one timeout failure.
        /// </summary>
        private const string TimeoutTypeName = "Timeout";

        /// <summary>
        /// Summed over the per-type rows to compute m_DocumentPart; the column must be readable
        /// with GetInt32.
        /// </summary>
        private const string DocumentsNumberField = "Number";

        // Alphabet anchors.
        private const string ColumnFailureTypeIndex = "D";
        /// <summary>
        /// This column and the next one are not read from the reader; they are appended after the
        /// reader's columns of each failures row.
        /// </summary>
        private const string ColumnGroupBySizeIndex = "I";
        private const string ColumnImpactRatioIndex = "J";

        // Addresses constants.
        private const uint DateRowAnchor = 3;
        private const string DateColAnchor = "B";
        /// <summary>
        /// B7 and B8 on "Farm activity" receive the average-performance formulas.
        /// </summary>
        private const uint AvgPerfRowAnchor = 7;
        private const string AvgPerfColAnchor = "B";
        /// <summary>
        /// The per-type table on "Farm activity" starts at row 31; its Total row and the
        /// attachments block follow below it.
        /// </summary>
        private const uint PerformanceMonitorRowAnchor = 31;
        /// <summary>
        /// Raw-data tables put the header in row 1 (anchor − 1) and data from row 2.
        /// </summary>
        private const uint FarmPerformanceRowAnchor = 2;
        /// <summary>
        /// The three row counts are set by WriteStreamFromWorksheet and include the zero
        /// placeholder row written for an empty result, so after a stream write each count is at
        /// least 1.
        /// </summary>
        private uint m_FarmPerformanceRowCount;
        private const uint ConversionDataRowAnchor = 2;
        private uint m_ConversionDataRowCount;
        private const uint FailuresDataRowAnchor = 2;
        private uint m_FailuresDataRowCount;

        // Chart indexes.
        private const int PerformanceMetricsChart = 0; // #align_with_template = 0.

        // WS "Intro".
        private const uint IntroWarningRow = 11;
        private const string IntroWarningCol = "D";
        private const uint IntroWarningReadOnlyRow = 13;
        private const string IntroWarningReadOnlyCol = "D";
        private const uint IntroDataRow = 15;
        private const string IntroDataCol = "B";

        //WS "Failures graphs"
        private const uint FailureGraphsWarningRow = 6;
        private const string FailureGraphsWarningCol = "C";
        private const uint FailureGraphsTimeoutWarningRow = 42;
        private const string FailureGraphsTimeoutWarningCol = "D";

        // Progress notification.
        private const string ProgStRunningQuery = "Running query";
        private const string ProgStInitDoc = "Initializing excel document";
        private const string ProgStWritePerfMetrics = "Writing data to the 'Farm activity' sheet";
        private const string ProgStWriteFarmPerf = "Writing data to the 'Farm activity raw data' sheet";
        private const string ProgStUpdatePerfMetrics = "Updating data on the 'Farm activity' sheet";
        private const string ProgStWriteConvData = "Writing data to the 'Conversion raw data' sheet";
        private const string ProgStWriteFailuresData = "Writing data to the 'Failures raw data' sheet";
        private const string ProgStCompleting = "Completing";
        private const string ProgStFinish = "Report generation finished";

        // Other members.
        private readonly string[] m_Alphabet = new[] { "B", "C", "D", "E", "F", "G", "H", "I", "J", "K" }; // Template uses specific column addresses (WS "Farm activity").
        /// <summary>
        /// The Total row sums only C, D, E, F, J and K; B holds the "Total" label.
        /// </summary>
        private readonly string[] m_IgnoredLettersForSum = new[] { "B", "G", "H", "I" };
        /// <summary>
        /// Cell letters in the raw tables are taken by reader field position (alphabet[i]), so each
        /// array needs at least as many letters as its result set has fields.
        /// </summary>
        private readonly string[] m_AlphabetFarmPerformanceTable = { "A", "B", "C" };
        private readonly string[] m_AlphabetConversionDataTable = { "A", "B", "C", "D", "E", "F", "G" };
        private readonly string[] m_AlphabetFailuresDataTable = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J" };

        private readonly string[] m_HeaderFarmPerformance = { "Server name", "Docs per hour", "Mbs per hour" };
        private readonly string[] m_HeaderConversionData = { "Day", "Hour", "Server", "Extension", "Count", "Size, Mb", "Failed" };
        private readonly string[] m_HeaderFailuresData = { "URI", "Extension", "Timestamp", "Failure type", "Error", "Size, Kb", "Is OCR performed", "Has attachment", "Group by size, Mb", "Impact ratio" };

        private readonly DateTime m_StartDate;
        private readonly DateTime m_EndDate;
        private readonly ExcelStatisticsReportHelper m_ExcelHelper;

        /// <summary>
        /// Names of the current farm's import servers, taken once in the constructor and listed on
        /// the Intro sheet.
        /// </summary>
        private readonly string[] m_ServerList;

        private readonly IDocumentStatisticsService m_DocumentStatisticsService;
        /// <summary>
        /// Holds the data reader together with the database server and database names written on
        /// the Intro sheet.
        /// </summary>
        private ProcessedDocumentsStatisticsForReport m_ProcessedDocumentsStatisticsEntity;
        private IDataReader m_DataReader;

        /// <summary>
        /// Writes one computed cell at the given column and row of the row currently being
        /// streamed.
        /// </summary>
        private delegate void WriteSpecialCell(OpenXmlWriter writer, string col, uint row);

        /// <summary>
        /// Set when any failure row's type description is "Timeout"; selects which timeout warning
        /// is written.
        /// </summary>
        private bool m_IsFailedByTimeout;

        /// <summary>
        /// True only during the first WritePerformancePerType call, so that the attachments call
        /// does not overwrite m_DocumentPart.
        /// </summary>
        private bool m_IsPerformancePerType;

        /// <summary>
        /// Equals 1 divided by the total of the "Number" column in the per-type rows, for example
        /// 0.0025 for 400 documents, or 0 when the total is 0; written as the impact ratio on every
        /// failures row.
        /// </summary>
        private double m_DocumentPart;

        #endregion

        /// <summary>
        /// Routes a column letter to its computed-cell writer; any other letter writes nothing.
        /// </summary>
        private void WriteSpecialFailureDataCell(OpenXmlWriter writer, string col, uint row)
        {
            switch (col)
            {
                case ColumnFailureTypeIndex: // #align_with_method_reading_data
                    WriteSpecialCellFailureType(writer, col, row);
                    break;

                case ColumnGroupBySizeIndex:
                    WriteSpecialCellSizeToPower(writer, col, row);
                    break;

                case ColumnImpactRatioIndex:
                    WriteSpecialCellImpactRatio(writer, col, row);
                    break;
            }
        }

        private void WriteSpecialCellSizeToPower(OpenXmlWriter writer, string col, uint row)
        {
            // FileSize is divided by 1024 and then rounded down to a 1-2-5 step. Example: 3500
            // gives about 3.42, the power of ten is 1, the part is 3.42, so the group value is 2.
            // A size of 0 makes Log10 return negative infinity, so the part is NaN and the group value 0.
            var size = double.Parse(m_DataReader.GetValue(m_DataReader.GetOrdinal(DRFieldNameSize)).ToString());
            // The 1-2-5 buckets below have this shape: 12000 / 1024 ≈ 11.72, the power is 10 and
            // the part is 1.17, so the group value is 10.
            size /= 1024;
            var sizeLog10 = Math.Pow(10, Math.Floor(Math.Log10(size)));
            var sizePart = size / sizeLog10;

            double megabytes;

            if (sizePart < 2) // 1*10^X
                megabytes = sizeLog10 * 1;
            else if (sizePart < 5) // 2*10^X
                megabytes = sizeLog10 * 2;
            else // 5*10^X
                megabytes = sizeLog10 * 5;

            // Invariant culture keeps "." as the decimal separator, which spreadsheet numeric
            // values require, whatever the server culture is.
            var cell = m_ExcelHelper.GetNewCell(col, row, megabytes.ToString(System.Globalization.CultureInfo.InvariantCulture), CellValues.Number);
            if (cell != null)
                writer.WriteElement(cell);
        }

        private void WriteSpecialCellImpactRatio(OpenXmlWriter writer, string col, uint row)
        {
            // Every failures row gets the same value, so the per-type table must be written first,
            // as GenerateReport does.
            var cell = m_ExcelHelper.GetNewCell(col, row, m_DocumentPart.ToString(System.Globalization.CultureInfo.InvariantCulture), CellValues.Number);
            if (cell != null)
                writer.WriteElement(cell);
        }

        private void WriteSpecialCellFailureType(OpenXmlWriter writer, string col, uint row)
        {
            // The boxed value must be exactly an int for this cast, and First throws
            // InvalidOperationException if the key was not loaded by InitFailureTypes.
            var failureTypeKey = (int)m_DataReader.GetValue(m_DataReader.GetOrdinal(DRFieldNameFailureType));
            var description = ExcelStatisticsReportHelper.FailureTypes.Where(t => t.Key == failureTypeKey).First().Value;

            // With an empty description, column D of that row stays empty.
            if (string.IsNullOrEmpty(description))
                return;

            var cell = m_ExcelHelper.GetNewCell(col, row, description, CellValues.InlineString);

            if (cell != null)
                writer.WriteElement(cell);

            // The flag is only ever raised, never reset, so one timeout row anywhere in the result
            // set is enough.
            if (description == TimeoutTypeName && !m_IsFailedByTimeout)
                m_IsFailedByTimeout = true;
        }

        public StatisticsReportGenerator(IDocumentStatisticsService documentStatisticsService, DateTime startDate, DateTime endDate)
        {
            // The constructor queries nothing; the statistics query runs in GenerateReport. It
            // reads the farm's server list at once and starts the helper in Normal status, which
            // only later steps change to Empty or Overflow.
            m_DocumentStatisticsService = documentStatisticsService;

            m_ServerList = FarmManager.CurrentFarm.ImportServers.Select(s => s.Name).ToArray();
            m_StartDate = startDate;
            m_EndDate = endDate;

            m_ExcelHelper = new ExcelStatisticsReportHelper
            {
                CurrentDocumentStatus = ExcelStatisticsReportHelper.DocumentStatus.Normal
            };
        }

        private void WriteIntroData()
        {
            // Writes into whatever sheet is current, so GenerateReport selects "Intro" before
            // calling it. The read-only warning is always written.
            m_ExcelHelper.WriteWarning(IntroWarningCol, IntroWarningReadOnlyRow, WarningReadOnly);

            var anchor = IntroDataRow;

            var row = m_ExcelHelper.GetRow(anchor);
            // The first four values fill B15 to B18: start date and end date (as OLE Automation
            // date numbers with the "date" style), then the database server and database name.
            // These rows are used as returned by GetRow without a null check.
            var cell = m_ExcelHelper.GetNewCell(IntroDataCol, anchor++, m_StartDate.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture), CellValues.Number, "date");
            row.AppendChild(cell);

            row = m_ExcelHelper.GetRow(anchor);
            cell = m_ExcelHelper.GetNewCell(IntroDataCol, anchor++, m_EndDate.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture), CellValues.Number, "date");
            row.AppendChild(cell);

            row = m_ExcelHelper.GetRow(anchor);
            cell = m_ExcelHelper.GetNewCell(IntroDataCol, anchor++, m_ProcessedDocumentsStatisticsEntity.DataBaseServerName, CellValues.InlineString);
            row.AppendChild(cell);

            row = m_ExcelHelper.GetRow(anchor);
            cell = m_ExcelHelper.GetNewCell(IntroDataCol, anchor++, m_ProcessedDocumentsStatisticsEntity.DataBaseName, CellValues.InlineString);
            row.AppendChild(cell);

            // Each server goes one row lower, from B19 down (three servers fill B19 to B21), and a
            // row is created and appended when the sheet has none at that index.
            foreach (var server in m_ServerList)
            {
                row = m_ExcelHelper.GetRow(anchor);
                cell = m_ExcelHelper.GetNewCell(IntroDataCol, anchor, server, CellValues.InlineString);
                if (row == null)
                {
                    row = new Row { RowIndex = anchor };
                    m_ExcelHelper.CurrentWorksheetPart.Worksheet.Elements<SheetData>().First().AppendChild(row);
                }
                row.AppendChild(cell);
                ++anchor;
            }
        }

        private void InitFailureTypes()
        {
            // Consumes the reader's first result set, whose column 0 is a byte key and column 1
            // the description. The dictionary is static, so it is shared by all instances, and a
            // duplicate key makes Add throw.
            ExcelStatisticsReportHelper.FailureTypes = new Dictionary<int, string>();
            while (m_DataReader.Read())
            {
                ExcelStatisticsReportHelper.FailureTypes.Add(m_DataReader.GetByte(0), m_ExcelHelper.ValidatedString(m_DataReader.GetString(1)));
            }
        }

        /// <summary>
        /// Creates and fills out Excel file.
        /// </summary>
        public byte[] GenerateReport()
        {
            UpdateProgress(0, ProgStRunningQuery);

            // Runs the query; the reader returned here must yield six result sets in the order
            // consumed below, or MoveReaderToNextResult throws.
            m_ProcessedDocumentsStatisticsEntity = m_DocumentStatisticsService.GetDataReaderForReport(m_StartDate, m_EndDate);
            m_DataReader = m_ProcessedDocumentsStatisticsEntity.DataReader;

            UpdateProgress(30, ProgStInitDoc);
            var templateBytesBuffer = File.ReadAllBytes(HttpContext.Current.Server.MapPath(TemplateName));

            byte[] returnByteArray = null;
            // The template is copied into an expandable MemoryStream, because a stream built
            // directly over the byte array cannot grow while the package is saved; the file on
            // disk is never modified.
            var ms = new MemoryStream();
            ms.Write(templateBytesBuffer, 0, templateBytesBuffer.Length);

            // Disposing the document saves the package into ms, which is why the bytes are read
            // only after this block.
            using (var document = SpreadsheetDocument.Open(ms, true))
            {
                m_ExcelHelper.Document = document;
                // Loads the named cell styles (such as "bold" or "date") from the service sheet;
                // every later style lookup depends on this.
                m_ExcelHelper.InitCellStyles(WSNameStyles);

                m_ExcelHelper.SetCurrentWorksheetPartByName(WSNamePerformanceMetrics);
                WriteDateToCurrentWorksheetPart();

                m_ExcelHelper.SetCurrentWorksheetPartByName(WSNameTimeGraphs);
                WriteDateToCurrentWorksheetPart();

                m_ExcelHelper.SetCurrentWorksheetPartByName(WSNameFailureGraphs);
                WriteDateToCurrentWorksheetPart();

                // Disposes the reader after the failures result set, before the Intro sheet, which
                // needs no reader data, is written.
                using (m_DataReader)
                {
                    // Failure types must be loaded before the failures table, whose column D
                    // lookups depend on them.
                    InitFailureTypes();
                    // "Farm activity" sheet.
                    UpdateProgress(35, ProgStWritePerfMetrics);

                    MoveReaderToNextResult("Farm performance per file type");
                    m_ExcelHelper.SetCurrentWorksheetPartByName(WSNamePerformanceMetrics);
                    WritePerformanceMetricsTable();

                    UpdateProgress(45, ProgStWriteFarmPerf);
                    // WriteStreamFromWorksheet replaces the current worksheet part, so a sheet is
                    // selected by name before each stream write and again before editing any other
                    // sheet afterwards.
                    m_ExcelHelper.SetCurrentWorksheetPartByName(WSNameTableFarmPerformance);
                    MoveReaderToNextResult("Farm performance per server");
                    WriteStreamFromWorksheet(FarmPerformanceRowAnchor,
                            m_AlphabetFarmPerformanceTable,
                            m_HeaderFarmPerformance,
                            ref m_FarmPerformanceRowCount);

                    // Refresh "Average performance" on "Farm activity" sheet.
                    UpdateProgress(50, ProgStUpdatePerfMetrics);
                    m_ExcelHelper.SetCurrentWorksheetPartByName(WSNamePerformanceMetrics);
                    // Uses m_FarmPerformanceRowCount, so it must run after the per-server stream
                    // above.
                    WriteFarmAveragePerformance();

                    // Refresh line and bar chart that concerns average performance metrics here.
                    // Chart data ranges.
                    WriteFarmPerformanceChart();

                    // Charts #1, #2, write data from Conversion data table.
                    UpdateProgress(55, ProgStWriteConvData);
                    m_ExcelHelper.SetCurrentWorksheetPartByName(WSNameTableConversionData);
                    MoveReaderToNextResult("Conversion data");
                    WriteStreamFromWorksheet(ConversionDataRowAnchor,
                            m_AlphabetConversionDataTable,
                            m_HeaderConversionData,
                            ref m_ConversionDataRowCount);

                    // Chart #3, write data from Failures data table.
                    UpdateProgress(75, ProgStWriteFailuresData);
                    m_ExcelHelper.SetCurrentWorksheetPartByName(WSNameTableFailuresData);
                    MoveReaderToNextResult("FailuresData");
                    // count is the number of data rows actually written, without the placeholder
                    // row, so 0 means the failures result set was empty.
                    var count = WriteStreamFromWorksheet(FailuresDataRowAnchor,
                            m_AlphabetFailuresDataTable,
                            m_HeaderFailuresData,
                            ref m_FailuresDataRowCount,
                            WriteSpecialFailureDataCell);

                    m_ExcelHelper.SetCurrentWorksheetPartByName(WSNameFailureGraphs);
                    if (count <= 0)
                    {
                        m_ExcelHelper.WriteWarning(FailureGraphsWarningCol, FailureGraphsWarningRow, WarningNoFailures);
                    }
                    else
                    {
                        m_ExcelHelper.WriteWarning(FailureGraphsTimeoutWarningCol, FailureGraphsTimeoutWarningRow, 
                            m_IsFailedByTimeout ? WarningTimeouts : WarningNoTimeouts);
                    }

                    // Update named ranges.
                    UpdateProgress(95, ProgStCompleting);
                    // Example: 500 conversion rows give a count of 500, so the range is A1:G501
                    // (header plus data); an empty set gives a count of 1 and A1:G2.
                    m_ExcelHelper.SetNamedRangeByName(NRPerformanceData,
                        WSNameTableConversionData,
                        m_AlphabetConversionDataTable.First(),
                        ConversionDataRowAnchor - 1,
                        m_AlphabetConversionDataTable.Last(),
                        m_ConversionDataRowCount + ConversionDataRowAnchor - 1);
                    m_ExcelHelper.SetNamedRangeByName(NRFailuresData,
                        WSNameTableFailuresData,
                        m_AlphabetFailuresDataTable.First(),
                        FailuresDataRowAnchor - 1,
                        m_AlphabetFailuresDataTable.Last(),
                        m_FailuresDataRowCount + FailuresDataRowAnchor - 1);
                }

                m_ExcelHelper.SetCurrentWorksheetPartByName(WSNameIntro);
                // When both Empty and Overflow were set, the one set last wins, because only one
                // warning cell is written.
                switch (m_ExcelHelper.CurrentDocumentStatus)
                {
                    case ExcelStatisticsReportHelper.DocumentStatus.Empty:
                        m_ExcelHelper.WriteWarning(IntroWarningCol, IntroWarningRow, WarningEmpty);
                        break;

                    case ExcelStatisticsReportHelper.DocumentStatus.Overflow:
                        m_ExcelHelper.WriteWarning(IntroWarningCol, IntroWarningRow, WarningOverflow);
                        break;
                }

                WriteIntroData();
            }
            // The copy is taken after the using block, so it holds the saved workbook.
            returnByteArray = new byte[ms.Length];
            ms.ToArray().CopyTo(returnByteArray, 0);
            ms.Close();

            UpdateProgress(100, ProgStFinish);

            return returnByteArray;
        }

        private void WriteDateToCurrentWorksheetPart()
        {
            // Uses the sheet currently selected, so each call is preceded by
            // SetCurrentWorksheetPartByName.
            m_ExcelHelper.WriteDateToCell(DateColAnchor, DateRowAnchor, m_StartDate);
            m_ExcelHelper.WriteDateToCell(DateColAnchor, DateRowAnchor + 1, m_EndDate);
        }

        #region Report stream writing

        /// <summary>
        /// Writes Performance metrics per type from IDataReader to the Open XML Excel document.
        /// </summary>
        /// <returns>Count of rows written.</returns>
        private int WritePerformancePerType(ref uint rowIterator)
        {
            // Counts data rows; the caller uses a result of 0 to detect an empty result set.
            var rowCounter = 0;

            // Use value of each row starting from second column. (First entry in the row - column named "A" - is reserved for a type).
            var totalDocumentCount = 0;

            while (m_DataReader.Read())
            {
                var row = new Row { RowIndex = rowIterator };

                // fieldIndex advances only for columns that read from the reader, so fields 0 to 7
                // land in B, C, E, G, H, I, J and K, while D and F (i = 2 and 4) get empty numeric
                // cells.
                var fieldIndex = 0;
                for (var i = 0; i < m_Alphabet.Length; i++)
                {
                    // Once the reader's fields run out, the remaining columns get no cell at all,
                    // including D and F.
                    if (fieldIndex >= m_DataReader.FieldCount) continue;

                    Cell cell;
                    switch (i)
                    {
                        case 0: // Type of documents - name.
                            cell = m_ExcelHelper.GetNewCell(m_Alphabet[i], rowIterator,
                                m_ExcelHelper.ValidatedString(m_DataReader.GetValue(fieldIndex++).ToString()), CellValues.InlineString);
                            break;
                        case 2: // Type of documents - number.
                        case 4: // Type of documents - size.
                            cell = m_ExcelHelper.GetNewCell(m_Alphabet[i], rowIterator, string.Empty, CellValues.Number);
                            break;
                        case 7: // Performance per type - part #2.
                            cell = m_ExcelHelper.GetNewCell(m_Alphabet[i], rowIterator,
                                m_ExcelHelper.ValidatedString(Convert.ToString(m_DataReader.GetValue(fieldIndex++), System.Globalization.CultureInfo.InvariantCulture)), CellValues.Number, "percentage");
                            break;
                        case 9: // Performance per type - part #4.
                            cell = m_ExcelHelper.GetNewCell(m_Alphabet[i], rowIterator,
                                m_ExcelHelper.ValidatedString(Convert.ToString(m_DataReader.GetValue(fieldIndex++), System.Globalization.CultureInfo.InvariantCulture)), CellValues.Number, "percentage+2dec");
                            break;
                        default: // The rest numeric.
                            cell = m_ExcelHelper.GetNewCell(m_Alphabet[i], rowIterator,
                                m_ExcelHelper.ValidatedString(Convert.ToString(m_DataReader.GetValue(fieldIndex++), System.Globalization.CultureInfo.InvariantCulture)), CellValues.Number, "number");
                            break;
                    }
                    if (cell != null)
                        row.AppendChild(cell);
                }

                // Only the per-type result set is totalled; the attachments set is written with
                // the flag already cleared.
                if (m_IsPerformancePerType)
                    totalDocumentCount += m_DataReader.GetInt32(m_DataReader.GetOrdinal(DocumentsNumberField));

                rowIterator += 1;
                m_ExcelHelper.CurrentWorksheetPart.Worksheet.Elements<SheetData>().First().AppendChild(row);
                ++rowCounter;
            }

            if (m_IsPerformancePerType)
            {
                m_DocumentPart = totalDocumentCount == 0 ? 0 : 1d / totalDocumentCount;
                m_IsPerformancePerType = false;
            }

            // For an empty result, a placeholder row ("null" in B, 0 in C to K) is written at
            // rowIterator without advancing it. The attachments branch of the caller relies on
            // this and overwrites B of that same row.
            if (rowCounter == 0)
            {
                var row = new Row { RowIndex = rowIterator };

                for (var i = 0; i < m_Alphabet.Length; i++)
                {
                    Cell cell;
                    if (i == 0)
                        cell = m_ExcelHelper.GetNewCell(m_Alphabet[i], rowIterator, 
                                "null", CellValues.InlineString);
                    else
                        cell = m_ExcelHelper.GetNewCell(m_Alphabet[i], rowIterator, 0.ToString(), CellValues.Number);
                    if (cell != null)
                        row.AppendChild(cell);
                }

                m_ExcelHelper.CurrentWorksheetPart.Worksheet.Elements<SheetData>().First().AppendChild(row);
            }
            return rowCounter;
        }

        /// <summary>
        /// Doesn't write anything if no previous results loaded to DataReader.
        /// </summary>
        private void WritePerformanceMetricsTable()
        {
            // The per-type table starts at row 31; the flag makes this call compute
            // m_DocumentPart.
            var rowIterator = PerformanceMonitorRowAnchor;

            m_IsPerformancePerType = true;
            // With no per-type rows, the report is marked Empty, and the attachments result set is
            // skipped so that the next MoveReaderToNextResult lands on the per-server data.
            if (WritePerformancePerType(ref rowIterator) <= 0)
            {
                m_ExcelHelper.CurrentDocumentStatus = ExcelStatisticsReportHelper.DocumentStatus.Empty;
                MoveReaderToNextResult("Has attachments");
                return;
            }

            // Appendix. Aggregation per type.
            var row = new Row { RowIndex = rowIterator };
            // The Total row goes directly below the data; for example, data in rows 31 to 35 gives
            // a Total in row 36 with sums over rows 31 to 35.
            var cell = m_ExcelHelper.GetNewCell(m_Alphabet[0], rowIterator, 
                "Total", CellValues.InlineString, "bold");
            if (cell != null)
                row.AppendChild(cell);

            foreach (var alphaElement in m_Alphabet.Except(m_IgnoredLettersForSum))
            {
                cell = m_ExcelHelper.GetNewCell(alphaElement, rowIterator, string.Empty, CellValues.Number);
                if (cell == null)
                    continue;

                switch (alphaElement)
                {
                    case "D":
                    case "F":
                        cell.StyleIndex = m_ExcelHelper.GetCellStyleIndex("percentage+bold");
                        break;
                    case "K":
                        cell.StyleIndex = m_ExcelHelper.GetCellStyleIndex("percentage+bold+2dec");
                        break;
                    default:
                        cell.StyleIndex = m_ExcelHelper.GetCellStyleIndex("number+bold");
                        break;
                }

                if (alphaElement == "K")
                {
                    // K of the Total row gets a percent formula built from C and J of the same row
                    // instead of a sum.
                    ExcelStatisticsReportHelper.SetFormulaForCellPercentCalc(cell, 
                        "C", rowIterator, "J", rowIterator, 2);
                    cell.StyleIndex = m_ExcelHelper.GetCellStyleIndex("percentage+bold"); // #align_with_head_of_method.
                }
                else
                {
                    ExcelStatisticsReportHelper.SetFormulaForCellSum(cell, alphaElement, PerformanceMonitorRowAnchor, alphaElement, rowIterator - 1);
                }
                row.AppendChild(cell);
            }
            m_ExcelHelper.CurrentWorksheetPart.Worksheet.Elements<SheetData>().First().AppendChild(row);

            // Update header cellFormula.
            for (uint rowsStart = PerformanceMonitorRowAnchor; rowsStart < rowIterator; rowsStart++)
            {
                var currCell = m_ExcelHelper.GetCellByReference("D", rowsStart);
                if (currCell != null)
                    ExcelStatisticsReportHelper.SetFormulaForCellPercentCalc(currCell, "C", rowIterator, "C", rowsStart);
                currCell = m_ExcelHelper.GetCellByReference("F", rowsStart);
                if (currCell != null)
                    ExcelStatisticsReportHelper.SetFormulaForCellPercentCalc(currCell, "E", rowIterator, "E", rowsStart);
            }

            // Remembers the Total row so that the attachments percentages below refer to the
            // per-type totals.
            var rowStart = rowIterator;

            #region Failures, attachments calculus

            // Skip an empty row.
            rowIterator += 2;
            MoveReaderToNextResult("Has attachments");
            // Clean undefined rows.
            if (WritePerformancePerType(ref rowIterator) <= 0)
            {
                // The empty case reaches here with a placeholder row at rowIterator, whose B cell
                // gets this message.
                var currCell = m_ExcelHelper.GetCellByReference(m_Alphabet.First(), rowIterator);
                if (currCell != null)
                    currCell.CellValue = new CellValue("No files with attachments");
                return;
            }
            // Update header cellFormula.
            for (var rowsStart = rowIterator - 2; rowsStart < rowIterator; rowsStart++)
            {
                var currCell = m_ExcelHelper.GetCellByReference("D", rowsStart);
                if (currCell != null)
                    ExcelStatisticsReportHelper.SetFormulaForCellPercentCalc(currCell, "C", rowStart, "C", rowsStart);
                currCell = m_ExcelHelper.GetCellByReference("F", rowsStart);
                if (currCell != null)
                    ExcelStatisticsReportHelper.SetFormulaForCellPercentCalc(currCell, "E", rowStart, "E", rowsStart);
            }

            #endregion
        }

        /// <summary>
        /// Fills the "Average performance" total cells with formulas calculated per sum of values/working days.
        /// </summary>
        private void WriteFarmAveragePerformance()
        {
            // Two passes: B7 gets a sum over raw-data column B (Docs per hour), and B8 a sum over
            // column C (Mbs per hour).
            for (uint rowIterator = 0; rowIterator <= 1; rowIterator++)
            {
                var cell = m_ExcelHelper.GetCellByReference(AvgPerfColAnchor, AvgPerfRowAnchor + rowIterator);
                if (cell == null) continue;

                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                cell.StyleIndex = m_ExcelHelper.GetCellStyleIndex("number");
                // The sum runs from row 2 to count + 2; a count of 3 gives rows 2 to 5.
                ExcelStatisticsReportHelper.SetFormulaForCellSum(cell, WSNameTableFarmPerformance, m_AlphabetFarmPerformanceTable[rowIterator + 1], 
                    FarmPerformanceRowAnchor, m_AlphabetFarmPerformanceTable[rowIterator + 1], m_FarmPerformanceRowCount + FarmPerformanceRowAnchor);
            }
        }

        private void WriteFarmPerformanceChart()
        {
            // Instantiate array of Chart data sources.
            var chartDataReference = new string[m_AlphabetFarmPerformanceTable.Length];

            // With a count of 3, the ranges are 'Farm activity raw data'!A2:A5, B2:B5 and C2:C5.
            for (var i = 0; i < m_AlphabetFarmPerformanceTable.Length; i++)
            {
                chartDataReference[i] = "'" + WSNameTableFarmPerformance + "'!" // #Align_with_head
                    + m_AlphabetFarmPerformanceTable[i] + FarmPerformanceRowAnchor
                    + ":" + m_AlphabetFarmPerformanceTable[i] + (m_FarmPerformanceRowCount + FarmPerformanceRowAnchor);
            }

            // Update bar chart series data sources (ranges).
            m_ExcelHelper.SetCurrentChartByIndex(PerformanceMetricsChart);
            // Takes the first bar series and the first line series of chart 0. Both share the
            // server-name categories in column A; the bar series plots column B and the line
            // series column C.
            var barSeriesData = m_ExcelHelper.GetCurrentChartSeries<BarChartSeries>();
            barSeriesData.Descendants<CategoryAxisData>().First().NumberReference.Formula.Text = chartDataReference[0];
            barSeriesData.Descendants<Values>().First().NumberReference.Formula.Text = chartDataReference[1];

            // Update line chart series data sources (ranges).
            var lineSeriesData = m_ExcelHelper.GetCurrentChartSeries<LineChartSeries>();
            lineSeriesData.Descendants<CategoryAxisData>().First().NumberReference.Formula.Text = chartDataReference[0];
            lineSeriesData.Descendants<Values>().First().NumberReference.Formula.Text = chartDataReference[2];
        }

        /// <summary>
        /// Writes data into Worksheet.
        /// </summary>
        /// <returns>Total count of rows written.</returns>
        private int WriteStreamFromWorksheet(uint rowAnchor,
            string[] alphabet,
            string[] tableHeader,
            ref uint rowCount,
            WriteSpecialCell writeSpecialCellDelegate = null)
        {
            // The old part's relationship id is captured before the new part is added, so the
            // workbook's Sheet entry can be re-pointed to the new part later.
            var worksheetPartId = m_ExcelHelper.GetCurrentWorksheetPartId();

            // Get a WorksheetPart object from the file.
            var streamWorksheetPart = m_ExcelHelper.Document.WorkbookPart.AddNewPart<WorksheetPart>();
            var streamWorksheetPartId = m_ExcelHelper.Document.WorkbookPart.GetIdOfPart(streamWorksheetPart);

            // Open the new Open XML part and write stream data to it.
            var openXmlReader = OpenXmlReader.Create(m_ExcelHelper.CurrentWorksheetPart);
            var openXmlWriter = OpenXmlWriter.Create(streamWorksheetPart);

            var totalCellsCount = 0;

            while (openXmlReader.Read())
            {
                // The original SheetData's end tag is ignored because the replacement SheetData is
                // closed inside this branch; its old rows are never copied.
                if (openXmlReader.ElementType == typeof(SheetData))
                {
                    if (!openXmlReader.IsEndElement)
                    {
                        openXmlWriter.WriteStartElement(new SheetData());

                        // Header row at rowAnchor − 1, that is row 1, with one bold cell per
                        // header entry.
                        openXmlWriter.WriteStartElement(new Row { RowIndex = rowAnchor - 1 });
                        for (var i = 0; i < tableHeader.Length; i++)
                        {
                            var cell = m_ExcelHelper.GetNewCell(alphabet[i], rowAnchor - 1, tableHeader[i], CellValues.InlineString, "bold");
                            if (cell != null)
                                openXmlWriter.WriteElement(cell);
                        }
                        openXmlWriter.WriteEndElement();

                        var row = rowAnchor;
                        while (m_DataReader.Read())
                        {
                            // 1048576 is the largest row number an Excel sheet allows. Rows past
                            // it are still read, which drains the result set, but they are not
                            // written, and the status becomes Overflow.
                            if (row >= 1048576)
                            {
                                m_ExcelHelper.CurrentDocumentStatus = ExcelStatisticsReportHelper.DocumentStatus.Overflow;
                            }
                            else
                            {
                                openXmlWriter.WriteStartElement(new Row { RowIndex = row });
                                // Use all columns from IDataReader. Format string for each cell separately
                                // (except cell index (alphabet) with a name (template)). A constraint writes if necessary.
                                for (var i = 0; i < m_DataReader.FieldCount; i++)
                                {
                                    var value = m_DataReader.GetValue(i);
                                    var cellValueType = CellValues.InlineString;

                                    // Only int, float, decimal, double and DateTime become numeric
                                    // cells; any other value, including DBNull (whose ToString is
                                    // empty), is written as a validated inline string.
                                    if (value is int || value is float || value is decimal || value is double || value is DateTime)
                                        cellValueType = CellValues.Number;
                                    else
                                        value = m_ExcelHelper.ValidatedString(value.ToString());

                                    if (value is DateTime)
                                    {
                                        // Dates are stored as OLE Automation numbers, and only the
                                        // cell style makes Excel show them as dates.
                                        value = DateTime.Parse(value.ToString()).ToOADate();
                                        var cell = m_ExcelHelper.GetNewCell(alphabet[i], row, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), cellValueType);
                                        if (cell != null)
                                        {
                                            cell.StyleIndex = m_ExcelHelper.GetCellStyleIndex(m_DataReader.GetName(i) == DRFieldNameTimestamp ? "date+time" : "date");
                                            openXmlWriter.WriteElement(cell);
                                        }
                                    }
                                    else if (writeSpecialCellDelegate == WriteSpecialFailureDataCell && alphabet[i] == ColumnFailureTypeIndex)
                                    {
                                        writeSpecialCellDelegate(openXmlWriter, ColumnFailureTypeIndex, row);
                                    }
                                    else
                                    {
                                        var cell = m_ExcelHelper.GetNewCell(alphabet[i], row, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), cellValueType);
                                        if (cell != null)
                                            openXmlWriter.WriteElement(cell);
                                    }
                                }

                                // Write special per-cell constraints.
                                if (writeSpecialCellDelegate != null)
                                {
                                    writeSpecialCellDelegate(openXmlWriter, ColumnGroupBySizeIndex, row);
                                    writeSpecialCellDelegate(openXmlWriter, ColumnImpactRatioIndex, row);
                                }

                                openXmlWriter.WriteEndElement();
                                ++row;
                                // Despite its name, this counts rows, and it becomes the method's
                                // return value.
                                ++totalCellsCount;
                            }
                        }

                        // Clean undefined rows.
                        if (totalCellsCount <= 0)
                        {
                            openXmlWriter.WriteStartElement(new Row { RowIndex = row });
                            for (var i = 0; i < alphabet.Count(); i++)
                            {
                                var cell = m_ExcelHelper.GetNewCell(alphabet[i], row, 0.ToString(), CellValues.Number);
                                if (cell != null)
                                    openXmlWriter.WriteElement(cell);
                            }
                            openXmlWriter.WriteEndElement();
                            ++row;
                        }

                        // Includes the placeholder row but not rows dropped for overflow.
                        rowCount = row - rowAnchor;

                        openXmlWriter.WriteEndElement();
                    }
                }
                else
                {
                    // Every element outside SheetData is reproduced as it is, through its start
                    // and end tags.
                    if (openXmlReader.IsStartElement)
                        openXmlWriter.WriteStartElement(openXmlReader);
                    else if (openXmlReader.IsEndElement)
                        openXmlWriter.WriteEndElement();
                }
            }

            openXmlReader.Close();
            openXmlWriter.Close();

            // After re-pointing the sheet, the old part is deleted, and CurrentWorksheetPart now
            // refers to a deleted part until another sheet is selected by name.
            m_ExcelHelper.Document.WorkbookPart.Workbook.Descendants<Sheet>().Where(s => s.Id.Value.Equals(worksheetPartId)).First().Id.Value = streamWorksheetPartId;
            m_ExcelHelper.Document.WorkbookPart.DeletePart(m_ExcelHelper.CurrentWorksheetPart);

            return totalCellsCount;
        }

        private void MoveReaderToNextResult(string tableName)
        {
            // The table name is used only in the exception message; the call order in
            // GenerateReport fixes which result set each caller gets.
            if (!m_DataReader.NextResult())
                throw new Exception("Data reader has missed results. '" + tableName + "' results not found.");
        }

        #endregion

        #region Progress reporting event.

        /// <summary>
        /// Progress reporting event.
        /// </summary>
        public event ReportProgressEventHandler OnProgress;

        private void UpdateProgress(int percentage, string description)
        {
            // With no subscribers this does nothing; otherwise the handlers run synchronously on
            // the generating thread.
            if (OnProgress == null)
                return;

            OnProgress(this, new ReportProgressEventArgs { ProgressPercent = percentage, ProgressDescription = description });
        }

        #endregion

    }
}
