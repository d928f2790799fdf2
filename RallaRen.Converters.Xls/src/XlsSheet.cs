/*
 * Turns one sheet's BIFF record stream into cells and drawing data by reading the stream twice.
 * ExtractDrawingData runs first: it groups drawing bytes with OBJ and TXO records into drawing
 * objects, stores column widths, custom row heights and merged cells, lets chart objects read
 * their chart substream, and builds the DrawingObjectsConverter. ParseAndWrite then rewinds and
 * turns ROW, cell and FORMULA records into XlsCell objects for an XlsRowGroup, which is processed
 * at each DBCELL and finished at EOF. Cells inside a chart's source range on this sheet, matched
 * by Name, are also registered with the XlsDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RallaRen
{
    //----------------------------------------------------------------------------------------
    //This class reads through the XLS file and generates the XML equivalent.
    //----------------------------------------------------------------------------------------
    internal class XlsSheet
    {
        /// <summary>
        /// Bounds of one drawing group, queued by AddAbsoluteDrawingGroup and merged into
        /// m_dimension by SizeCorrection; a firstRow or firstCol of -1 means that start bound is
        /// not used.
        /// </summary>
        private struct sizeCorrection
        {
            public int firstRow;
            public int firstCol;
            public int lastRow;
            public int lastCol;

        }

        /// <summary>
        /// Taken from the DIMENSIONS record in the second pass and widened by SizeCorrection when
        /// the sheet's EOF is reached.
        /// </summary>
        private DIMENSIONS m_dimension;
        private MERGECELLS m_mergecells;
        private List<ROW> m_tableRowList;
        private List<COLINFO> m_tableColInfoList;
        private List<TXO> m_txoList;
        private List<MSODRAWING> m_msodrawingList;
        private DrawingObjectsConverter m_drawingObjectsConverter;
        private InternalFileReader m_reader;
        private XlsRowGroup m_rowGroup;
        private XlsDocument m_xlsDocument;
        /// <summary>
        /// Maps column index to width from COLINFO records and is read by GetXDelay; a later
        /// COLINFO covering the same column overwrites the earlier width.
        /// </summary>
        private Dictionary<int, float> m_customColWidth = new Dictionary<int, float>(10);
        /// <summary>
        /// Holds only rows whose ROW height differs from XlsDocument.DEFAULT_ROW_HEIGHT; any row
        /// missing here is taken as default height by GetYDelay.
        /// </summary>
        private Dictionary<int, float> m_customRowHeight = new Dictionary<int, float>(10);
        private List<REF> m_drawingRefs = new List<REF>(5);
        private CellsMap m_cellsMap = new CellsMap();
        private List<AreaPoint> m_pagesArea = new List<AreaPoint>(5);
        private List<ChartElement> m_charts = new List<ChartElement>(2);
        private string m_name = String.Empty;
        /// <summary>
        /// Drawing group bounds waiting to be applied to m_dimension; they are applied at every
        /// sheet EOF, and the list is never cleared.
        /// </summary>
        private List<sizeCorrection> adjustments = new List<sizeCorrection>();

        public void AddAbsoluteDrawingGroup(int firstRow, int firstCol, int lastRow, int lastCol)
        {
            sizeCorrection record;
            record.firstRow = firstRow;
            record.firstCol = firstCol;
            record.lastRow = lastRow;
            record.lastCol = lastCol;
            adjustments.Add(record);
        }
        /// <summary>
        /// Widens m_dimension so it covers every queued drawing group. Example: dimension rows
        /// 2..10 and a group with rows 0..15 give FirstRow 0 and LastRow 15; ranges already inside
        /// the dimension change nothing.
        /// </summary>
        public void SizeCorrection()
        {
            foreach (sizeCorrection res in adjustments)
            {
                // FirstRow is uint, so comparing it with an int is done as long and any FirstRow
                // is greater than -1; the != -1 test stops -1 from being cast to uint and stored.
                if (m_dimension.FirstRow > res.firstRow && res.firstRow != -1)
                    m_dimension.FirstRow = (uint)res.firstRow;

                if (m_dimension.FirstCol > res.firstCol && res.firstCol != -1)
                    m_dimension.FirstCol = (UInt16)res.firstCol;

                // A lastCol or lastRow of -1 is never larger than the current value, so the end
                // bounds need no -1 check.
                if (m_dimension.LastCol < res.lastCol)
                    m_dimension.LastCol = (UInt16)res.lastCol;

                if (m_dimension.LastRow < res.lastRow)
                    m_dimension.LastRow = (uint)res.lastRow;
            }
        }

        //----------------------------------------------------------------------------------------
        //Constructor
        //----------------------------------------------------------------------------------------
        public XlsSheet(InternalFileReader reader)
        {
            // Both parsing passes seek this reader back to position 0 and read it to its end.
            m_reader = reader;
            m_tableRowList = new List<ROW>(100);
            m_tableColInfoList = new List<COLINFO>(100);
            m_txoList = new List<TXO>();
            m_msodrawingList = new List<MSODRAWING>(5);
        }

        public void Parse(XlsDocument xlsDocument)
        {

        }

        /// <summary>
        /// Once SizeCorrection has run at EOF, the value includes the queued drawing group bounds.
        /// </summary>
        public DIMENSIONS GetTableDimension()
        {
            return m_dimension;
        }

        //----------------------------------------------------------------------------------------
        //Returns merged cell information
        //----------------------------------------------------------------------------------------
        public MERGECELLS Mergecells
        {
            get { return m_mergecells; }
        }

        /// <summary>
        /// Returns the live dictionary, which is filled only during ExtractDrawingData.
        /// </summary>
        public Dictionary<int, float> CustomRowHeights
        {
            get
            {
                return m_customRowHeight;
            }
        }

        public Dictionary<int, float> CustomColWidths
        {
            get
            {
                return m_customColWidth;
            }
        }

        public List<TXO> GetTxoList
        {
            get
            {
                return m_txoList;
            }
        }

        public List<COLINFO> GetColinfoList()
        {
            return m_tableColInfoList;
        }

        public DrawingObjectsConverter GetDrawingObjectsConverter
        {
            get
            {
                return m_drawingObjectsConverter;
            }
        }

        public List<REF> DrawingRefs
        {
            get
            {
                return m_drawingRefs;
            }
        }

        public void AddDrawingRef(REF drawingRef)
        {
            this.m_drawingRefs.Add(drawingRef);
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        /// <summary>
        /// Must be called once Name is set, since chart ranges are matched against it. The first
        /// pass builds the drawing converter and stores column and row sizes; the second pass reads
        /// the cells. Each parsed cell goes to the row group created here, which writes results
        /// into spreadSheetInfoList.
        /// </summary>
        public void ParseAndWrite(XlsDocument xlsDocument, List<SpreadSheetInfo> spreadSheetInfoList)
        {
            m_xlsDocument = xlsDocument;

            m_rowGroup = new XlsRowGroup(this, xlsDocument);

            //Extract stored drawng data from org.bin.xls object record
            ExtractDrawingData(xlsDocument);

            // True while inside an embedded chart substream, from its BOF to its EOF.
            bool chartStart = false;

            //Seek back to the beginning of the BIFF stream
            m_reader.BaseStream.Seek(0, SeekOrigin.Begin);

            //Parse all the records in the file
            while (m_reader.BaseStream.Position < m_reader.BaseStream.Length)
            {
                BiffRecord record = null;
                try
                {
                    record = BiffRecordIdToClassType.ReadRecord(m_reader);
                }
                catch (Exception exception)
                {
                    // A read failure returns at once, so m_rowGroup.Finish is not called in this
                    // pass.
                    ErrorHandler.ReportError(new UnexpectedErrorException("BIFF Record reader", exception));
                    return;
                }

                //Ignore remaining record upto EOF record till end of chart data BOF.
                //Directly jump to next BOF record
                if (chartStart == true)
                {
                    if (record.BiffRecordId == BiffRecordId.EOF)
                        chartStart = false;
                    continue;
                }

                switch (record.BiffRecordId)
                {
                    case BiffRecordId.EOF:
                        {
                            // SizeCorrection runs before Finish, so m_dimension already includes
                            // the drawing groups. The loop does not stop at EOF; any later records
                            // are still read.
                            SizeCorrection();
                            m_rowGroup.Finish(spreadSheetInfoList);
                            break;
                        }
                    case BiffRecordId.BOF:
                        {
                            BOF bofRecord = (BOF)record;

                            if ((bofRecord.DocumentType == DocumentType.Chart) ||
                                (bofRecord.DocumentType == DocumentType.Chart4Sheets))
                            {
                                chartStart = true;
                            }

                            break;
                        }
                    case BiffRecordId.ROW:
                        {
                            ROW rowRecord = (ROW)record;
                            m_tableRowList.Add(rowRecord);

                            m_rowGroup.AddRow(rowRecord);

                            break;
                        }
                    case BiffRecordId.DIMENSIONS:
                        {
                            m_dimension = (DIMENSIONS)record;
                            break;
                        }
                    // The cell holds an index into the shared string table rather than the text
                    // itself.
                    case BiffRecordId.LABELSST:
                        {
                            LABELSST labelRecord = (LABELSST)record;


                            XlsCell xlsLabelCell = new XlsCell(labelRecord.XFIndex, CellType.String,
                                labelRecord.RowIndex, labelRecord.ColumnIndex);
                            xlsLabelCell.SstIndex = labelRecord.SSTIndex;
                            m_rowGroup.AddCell(xlsLabelCell);

                            TryAddingCellToReference(xlsLabelCell.CreateChartCellReference(xlsDocument));
                            break;
                        }
                    case BiffRecordId.NUMBER:
                        {

                            NUMBER numberRecord = (NUMBER)record;

                            XlsCell xlsNumCell = new XlsCell(numberRecord.XFIndex, CellType.Double,
                                numberRecord.RowIndex, numberRecord.ColumnIndex);

                            xlsNumCell.Value = numberRecord.Value;

                            m_rowGroup.AddCell(xlsNumCell);

                            TryAddingCellToReference(xlsNumCell.CreateChartCellReference(xlsDocument));
                            break;
                        }
                    case BiffRecordId.BLANK:
                        {
                            BLANK blankRecord = (BLANK)record;
                            XlsCell empty_cel = new XlsCell(blankRecord.XFIndex, CellType.Blank,
                                blankRecord.RowIndex, blankRecord.ColumnIndex);

                            m_rowGroup.AddCell(empty_cel);

                            TryAddingCellToReference(empty_cel.CreateChartCellReference(xlsDocument));

                            break;
                        }
                    // One record covers columns FirstColIndex to LastColIndex inclusive, each with
                    // its own XF index. Example: 2..4 yields three blank cells. Unlike BLANK,
                    // these cells are not offered to chart references.
                    case BiffRecordId.MULBLANK:
                        {
                            MULBLANK blankRecord = (MULBLANK)record;

                            for (int index = blankRecord.FirstColIndex; index <= blankRecord.LastColIndex; index++)
                            {
                                ushort xf_Index = blankRecord.GetXFIndex(index);
                                XlsCell empty_cel = new XlsCell(xf_Index, CellType.Blank,
                                blankRecord.RowIndex, (ushort)index);
                                m_rowGroup.AddCell(empty_cel);
                            }
                            break;
                        }

                    // Like MULBLANK, but each column in the inclusive range gets its own RK number
                    // as a Double cell.
                    case BiffRecordId.MULRK:
                        {
                            MULRK mulrkRecord = (MULRK)record;

                            for (int index = mulrkRecord.FirstColIndex; index <= mulrkRecord.LastColIndex; index++)
                            {
                                ushort xf_Index = mulrkRecord.GetXFIndex(index);

                                XlsCell xlsNumCell = new XlsCell(xf_Index, CellType.Double,
                                    mulrkRecord.RowIndex, (ushort)index);

                                xlsNumCell.Value = mulrkRecord.GetRkNumber(index);

                                m_rowGroup.AddCell(xlsNumCell);

                                TryAddingCellToReference(xlsNumCell.CreateChartCellReference(xlsDocument));
                            }
                            break;
                        }
                    case BiffRecordId.RK:
                        {
                            RK rkRecord = (RK)record;

                            // Created as Blank and retyped from the runtime type of Value: double
                            // gives Double, any other type gives Integer.
                            XlsCell xlsNumCell = new XlsCell(rkRecord.XFIndex, CellType.Blank,
                                rkRecord.RowIndex, rkRecord.ColumnIndex);

                            xlsNumCell.Value = rkRecord.Value;

                            if (xlsNumCell.Value.GetType() == typeof(double))
                                xlsNumCell.CellType = CellType.Double;
                            else
                                xlsNumCell.CellType = CellType.Integer;

                            m_rowGroup.AddCell(xlsNumCell);

                            TryAddingCellToReference(xlsNumCell.CreateChartCellReference(xlsDocument));
                            break;
                        }
                    // The row group is processed at each DBCELL, so cells are handed over block by
                    // block rather than all at EOF.
                    case BiffRecordId.DBCELL:
                        {
                            DBCELL dBCELLRecord = (DBCELL)record;
                            m_rowGroup.AddDBCell(dBCELLRecord);

                            m_rowGroup.Process(spreadSheetInfoList);

                            break;
                        }
                    // Only three formula result types add a cell: Empty gives a blank cell, Number
                    // a double cell, and String a string cell taken from the following STRING
                    // record. Any other type adds nothing.
                    case BiffRecordId.FORMULA:
                        {
                            FORMULA formulaRecord = (FORMULA)record;

                            if (formulaRecord.Type == FormulaType.Empty)
                            {
                                XlsCell blank_cell = new XlsCell(formulaRecord.XFIndex, CellType.Blank,
                                    formulaRecord.RowIndex, formulaRecord.ColumnIndex);

                                m_rowGroup.AddCell(blank_cell);
                            }
                            else if (formulaRecord.Type == FormulaType.Number)
                            {
                                XlsCell xlsNumCell = new XlsCell(formulaRecord.XFIndex, CellType.Double,
                                    formulaRecord.RowIndex, formulaRecord.ColumnIndex);

                                xlsNumCell.Value = formulaRecord.Value;

                                m_rowGroup.AddCell(xlsNumCell);

                                TryAddingCellToReference(xlsNumCell.CreateChartCellReference(xlsDocument));

                            }
                            else if (formulaRecord.Type == FormulaType.String)
                            {
                                // Read here, outside the main loop, because the cached string
                                // result is stored in the record that follows the formula.
                                BiffRecord next_record = BiffRecordIdToClassType.ReadRecord(m_reader);

                                // If there's an array formula, skip the record.
                                // The actual array will get encoded in the array formula record.
                                if (next_record.BiffRecordId == BiffRecordId.SHRFMLA)
                                    next_record = BiffRecordIdToClassType.ReadRecord(m_reader);

                                if (next_record.BiffRecordId == BiffRecordId.STRING)
                                {
                                    STRING stringRecord = (STRING)next_record;
                                    // The text is appended to the document's shared string list,
                                    // so the new cell points at the last index. Example: 40
                                    // strings before the add gives Count 41 and SstIndex 40.
                                    xlsDocument.DocumentSST.AddStringToList(stringRecord.Value);

                                    XlsCell xlsLabelCell = new XlsCell(formulaRecord.XFIndex, CellType.String,
                                    formulaRecord.RowIndex, formulaRecord.ColumnIndex);
                                    xlsLabelCell.SstIndex = (uint)(xlsDocument.DocumentSST.StringList.Count - 1);
                                    m_rowGroup.AddCell(xlsLabelCell);

                                    TryAddingCellToReference(xlsLabelCell.CreateChartCellReference(xlsDocument));
                                }
                                else
                                {
                                    // Seeks back over the record body plus its 4-byte BIFF header
                                    // (id and length) so the main loop reads this record again. A
                                    // SHRFMLA record skipped above is not pushed back.
                                    m_reader.BaseStream.Seek(-(next_record.BiffRecordLength + 4), SeekOrigin.Current);
                                }
                            }
                            break;
                        }
                    default: break;
                }
            }
        }


        /// <summary>
        /// First pass over the whole stream. MSODRAWING and CONTINUE data wait in drawingData until
        /// an OBJ record turns them into a drawing object, or until a TXO attaches them to the last
        /// shape or text object. COLINFO, MERGEDCELLS and ROW records fill the size and merge
        /// fields, and a chart BOF lets the last ChartObject read its own substream. Ends by
        /// building and parsing m_drawingObjectsConverter.
        /// </summary>
        private void ExtractDrawingData(XlsDocument xlsDocument)
        {
            List<byte[]> drawingData = new List<byte[]>(3);

            List<DrawingObject> drawingObject = new List<DrawingObject>(5);

            DrawingObject d = null;
            m_reader.BaseStream.Seek(0, SeekOrigin.Begin);

            while (m_reader.BaseStream.Position < m_reader.BaseStream.Length)
            {
                BiffRecord record = null;
                try
                {
                    record = BiffRecordIdToClassType.ReadRecord(m_reader);
                }
                catch (Exception exception)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("BIFF Record reader", exception));
                    break;
                }
                switch (record.BiffRecordId)
                {
                    case BiffRecordId.OBJ:
                        {
                            // All drawing bytes read since the last OBJ or TXO belong to this
                            // object; the buffer is then cleared for the next one.
                            d = DrawingObjectsConverter.GetDrawingObject((OBJ)record);
                            foreach (byte[] drawData in drawingData)
                            {
                                d.AddData(drawData);
                            }
                            drawingObject.Add(d);
                            drawingData.Clear();

                            break;
                        }
                    case BiffRecordId.MSODRAWING:
                        {
                            MSODRAWING msodrawingRecord = (MSODRAWING)record;
                            drawingData.Add(msodrawingRecord.DrawingData);
                            break;
                        }
                    case BiffRecordId.CONTINUE:
                        {
                            // Every CONTINUE record reaching this switch counts as drawing data,
                            // whatever record came before it.
                            CONTINUE continueRecord = (CONTINUE)record;
                            drawingData.Add(continueRecord.ContinueData);
                            break;
                        }
                    case BiffRecordId.TXO:
                        {

                            TXO txoRecord = (TXO)record;
                            // A TXO with no characters reads no text or runs, but is still added
                            // to m_txoList below.
                            if (txoRecord.CchText == 0)
                            {

                            }
                            else
                            {

                                // Text longer than one record continues in CONTINUE records; they
                                // are read until Text.Length reaches CchText. Any other record is
                                // pushed back (length plus 4-byte header) for the outer loop.
                                while (txoRecord.Text.Length < txoRecord.CchText &&
                                    m_reader.BaseStream.Position < m_reader.BaseStream.Length)
                                {
                                    BiffRecord nextRecord = BiffRecordIdToClassType.ReadRecord(m_reader);
                                    CONTINUE continueRecord = nextRecord as CONTINUE;
                                    if (continueRecord == null)
                                    {
                                        m_reader.BaseStream.Seek(-(nextRecord.BiffRecordLength + 4), SeekOrigin.Current);
                                        break;
                                    }
                                    txoRecord.ReadText(new InternalFileReader(new MemoryStream(continueRecord.ContinueData)));
                                }
                                // CbRuns is a byte count with 8 bytes per formatting run. Example:
                                // CbRuns 24 means CONTINUE records are read until 3 runs are
                                // stored.
                                while (txoRecord.RunList.Count < (txoRecord.CbRuns / 8) &&
                                    m_reader.BaseStream.Position < m_reader.BaseStream.Length)
                                {
                                    BiffRecord nextRecord = BiffRecordIdToClassType.ReadRecord(m_reader);
                                    CONTINUE continueRecord = nextRecord as CONTINUE;
                                    if (continueRecord == null)
                                    {
                                        m_reader.BaseStream.Seek(-(nextRecord.BiffRecordLength + 4), SeekOrigin.Current);
                                        break;
                                    }
                                    txoRecord.ReadRun(new InternalFileReader(new MemoryStream(continueRecord.ContinueData)));

                                }
                            }
                            this.m_txoList.Add(txoRecord);

                            // The TXO and any pending drawing bytes go to the last object only
                            // when it is a ShapeObject or TextObject. The buffer is cleared
                            // whenever an object exists, so with any other object type those bytes
                            // are dropped.
                            if (drawingObject.Count > 0)
                            {
                                ShapeObject lastShapeObject = drawingObject[drawingObject.Count - 1] as ShapeObject;
                                if (lastShapeObject != null)
                                {
                                    lastShapeObject.SetTxo = txoRecord;
                                    foreach (byte[] drawData in drawingData)
                                    {
                                        lastShapeObject.AddData(drawData);
                                    }
                                }

                                TextObject lastTextObject = drawingObject[drawingObject.Count - 1] as TextObject;
                                if (lastTextObject != null)
                                {
                                    lastTextObject.SetTxo = txoRecord;
                                    foreach (byte[] drawData in drawingData)
                                    {
                                        lastTextObject.AddData(drawData);
                                    }
                                }

                                drawingData.Clear();
                            }
                            break;
                        }
                    case BiffRecordId.COLINFO:
                        {
                            COLINFO colRecord = (COLINFO)record;
                            m_tableColInfoList.Add(colRecord);

                            // ColFirst to ColLast is inclusive. Example: 3..5 sets the width of
                            // columns 3, 4 and 5.
                            for (int i = colRecord.ColFirst; i <= colRecord.ColLast; i++)
                            {
                                m_customColWidth[i] = colRecord.ColWidth;
                            }

                            break;
                        }
                    case BiffRecordId.MERGEDCELLS:
                        {
                            // Only the last MERGEDCELLS record is kept; an earlier one is
                            // replaced.
                            m_mergecells = (MERGECELLS)record;
                            break;
                        }
                    case BiffRecordId.ROW:
                        {
                            ROW rowRecord = (ROW)record;
                            if (rowRecord.RowHeight != XlsDocument.DEFAULT_ROW_HEIGHT)
                            {
                                m_customRowHeight[rowRecord.RowNumber] = rowRecord.RowHeight;
                            }

                            break;
                        }
                    case BiffRecordId.BOF:
                        {
                            BOF bofRecord = (BOF)record;
                            // Only DocumentType.Chart is handled here, while ParseAndWrite also
                            // skips Chart4Sheets. The seek back puts the reader at the BOF so
                            // ExtractInfo starts there. With no ChartObject to receive it, the
                            // reader moves forward past the BOF again, and the chart's records are
                            // then read by this loop like any others.
                            if (bofRecord.DocumentType == DocumentType.Chart)
                            {
                                m_reader.BaseStream.Seek(-(record.BiffRecordLength + 4), SeekOrigin.Current);
                                ChartObject lastChartObject = drawingObject.Count > 0
                                    ? drawingObject[drawingObject.Count - 1] as ChartObject
                                    : null;
                                if (lastChartObject != null)
                                {
                                    lastChartObject.ExtractInfo(m_reader, xlsDocument);
                                }
                                else
                                {
                                    m_reader.BaseStream.Seek(record.BiffRecordLength + 4, SeekOrigin.Current);
                                }
                            }
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            // With no OBJ or TXO-owning object, a single GroupObject with no parent takes all
            // leftover drawing bytes, so the converter always gets at least one object.
            if (drawingObject.Count == 0)
            {
                drawingObject.Add(new GroupObject(null));
                foreach (byte[] drawData in drawingData)
                {
                    drawingObject[0].AddData(drawData);
                }
            }
            m_drawingObjectsConverter = new DrawingObjectsConverter(drawingObject);
            this.m_drawingObjectsConverter.Parse(xlsDocument, this);
        }

        /// <summary>
        /// Distance from the top of the sheet to row startRow, summed over rows 0 to startRow - 1.
        /// Each row adds its custom height or the default. Example: startRow 3 with row 1 at 30
        /// gives default + 30 + default. A startRow of 0 or less gives 0.
        /// </summary>
        public double GetYDelay(int startRow)
        {
            double yDelay = 0;
            for (int index = 0; index < startRow; index++)
            {
                if (this.CustomRowHeights.ContainsKey(index))
                {
                    yDelay += (this.CustomRowHeights[index]);
                }
                else
                {
                    yDelay += (XlsDocument.DEFAULT_ROW_HEIGHT);
                }
            }
            return yDelay;
        }

        /// <summary>
        /// Same as GetYDelay for columns: sums widths of columns 0 to startCol - 1, using the
        /// default width for columns without a COLINFO entry.
        /// </summary>
        public double GetXDelay(int startCol)
        {
            double xDelay = 0;
            for (int index = 0; index < startCol; index++)
            {
                if (this.CustomColWidths.ContainsKey(index))
                {
                    xDelay += (this.CustomColWidths[index]);
                }
                else
                {
                    xDelay += (XlsDocument.DEFAULT_COLUMN_WIDTH);
                }
            }
            return xDelay;
        }

        public XlsRowGroup CurrentXlsRowGroup
        {
            get
            {
                return m_rowGroup;
            }
        }

        /// <summary>
        /// Registers a cell with the document for each chart range on this sheet that contains it.
        /// Rows are compared against RowIdx - 1 while columns are compared directly. Example: a
        /// range with rows 2..5 matches cells with RowIndex 1..4. A cell inside several ranges is
        /// added once per range. Does nothing until the first pass has found a main group object.
        /// </summary>
        private void TryAddingCellToReference(ChartCellReference chartCellReference)
        {
            if (m_drawingObjectsConverter.MainGroupObject == null)
            {
                return;
            }
            foreach (ChartObject chartObject in m_drawingObjectsConverter.MainGroupObject.GetChildren<ChartObject>())
            {
                foreach (CellReference cellReference in chartObject.CellReferenceList)
                {
                    if ((cellReference.SheetName == this.m_name) && (chartCellReference.RowIndex >= cellReference.FirstPoint.RowIdx - 1) &&
                        (chartCellReference.RowIndex <= cellReference.LastPoint.RowIdx - 1) &&
                        (chartCellReference.ColumnIndex >= cellReference.FirstPoint.ColIdx) &&
                        (chartCellReference.ColumnIndex) <= cellReference.LastPoint.ColIdx)
                    {
                        this.m_xlsDocument.AddCellToReference(this.m_name, chartCellReference);
                    }
                }
            }
        }
    }
}
