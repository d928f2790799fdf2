/*
 * Collects worksheet rows into a block and writes that block as "section" elements. Each section
 * holds the OLE objects and drawing anchors that fall inside it, followed by a table of cells.
 * Rows arrive one at a time through AddRow, which pads each row out to the sheet's column count.
 * AddRow returns true once at least MAX_COLUMN_NUMBER rows are held and the newest row is not
 * covered by a merged range, anchor or OLE object. The Write methods split the columns into bands
 * and emit one section per band; once the sections are written they call ClearData. m_cells and
 * m_rowIdx stay in step, one entry per row, and m_rowCorrection carries how far a placed object
 * reaches below the block's last row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ChartReference = DocumentFormat.OpenXml.Drawing.Charts.ChartReference;

namespace RallaRen
{
    internal class RowGroupConverter : XlsXObjectConverter
    {
        /// <summary>
        /// Prefixed to the CellReference of every padding cell made by AddEmptyCell, so padded
        /// cells carry a reference distinct from the sheet's own cells.
        /// </summary>
        public const string           CELL_REFERENCE_PREFIX = "C|";
        /// <summary>
        /// Serves two purposes: it is the width of a column band in ColumnIndexList, and it is the
        /// row count that AddRow compares m_cells.Count against.
        /// </summary>
        public static readonly ushort MAX_COLUMN_NUMBER     = 60;
        public static readonly ushort MAX_ROW_NUMBER        = 60;

        /// <summary>
        /// Runs parallel to m_cells, one entry per collected row. Each entry is the 0-based row
        /// index (RowIndex minus 1), or -1 when the row has no RowIndex.
        /// </summary>
        private          List<int>              m_rowIdx = new List<int>();
        /// <summary>
        /// Rows by which a placed object reaches below the block's last row. IsValid sets it and
        /// ClearData resets it. It is not reset between bands, so a value set in one band carries
        /// into later bands of the same write.
        /// </summary>
        private          int                    m_rowCorrection;
        /// <summary>
        /// One list per collected row. ExtractCells pads each list so that position k holds the
        /// cell of column k+1, up to the sheet's ColumnNumber.
        /// </summary>
        private          List<List<Cell>>       m_cells = new List<List<Cell>>();
        /// <summary>
        /// Cached worksheet resources. The first Write refetches them every call; the other writers
        /// fetch them only when this field is still null.
        /// </summary>
        private          XlsXResources          m_resources;

        /// <summary>
        /// No OpenXml element is handed to the base; all content arrives later through AddRow.
        /// </summary>
        public RowGroupConverter() : base(null)
        {
            m_rowCorrection = 0;
        }

        /// <summary>
        /// Returns true when the caller may close the block after this row. For example, with 59
        /// rows held, the 60th call returns true unless row index 59 is covered by a span.
        /// </summary>
        public bool AddRow(Row row)
        {
            ExtractCells(row);
            // A block holding a single row is never reported as closable.
            if (m_rowIdx.Count == 1)
            {
                return false;
            }
            // m_cells.Count counts rows, not columns. The block stays open until at least 60 rows
            // are held, and stays open longer while the newest row lies inside a merged range,
            // drawing anchor or OLE object. A row index of -1 wraps to 65535 in the ushort cast.
            if (m_cells.Count < MAX_COLUMN_NUMBER
                || SpanCellOnRow((ushort)m_rowIdx[m_rowIdx.Count - 1]))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Emits one section per column band. Each section has the objects placed in that band,
        /// then a table built from the collected rows, and ClearData runs after the last band.
        /// </summary>
        public override void Write(XmlWriter xmlWriter)
        {
            List<ushort> columnIndexList = ColumnIndexList();
            // A list holding only {0} means ColumnNumber is zero. In that case nothing is written,
            // and the collected rows are kept because ClearData is not reached.
            if (columnIndexList.Count == 1)
            {
                return;
            }
            m_resources = GetResources();
            // Band i covers the columns from columnIndexList[i] up to, but not including,
            // columnIndexList[i + 1].
            for (int i = 0; i < columnIndexList.Count - 1; i++)
            {
                xmlWriter.WriteStartElement("section");
                xmlWriter.WriteAttributeString("file-type", "xlsx");
                // depending on the Y / row value we have to generate the "image" element(s) of the section

                foreach (OleObjConverter oleObjConv in GetParent<WorksheetConverter>().OleObjConverterList)
                {
                    // IsValid may raise m_rowCorrection before the RowGroupInfo is built, so the
                    // info passed to the object already carries the updated overflow.
                    Rectangle ttt = oleObjConv.Range;
                    if (IsValid(ttt, columnIndexList, (ushort)i))
                    {
                        oleObjConv.SetRowGroupInfo(new RowGroupInfo(m_rowIdx[0], columnIndexList[i], m_rowCorrection));
                        oleObjConv.Write(xmlWriter);
                    }
                }

                // The drawing part is found by matching the relationship id on the worksheet's
                // Drawing element against the worksheet part's child parts. Only parts whose exact
                // runtime type is DrawingsPart are accepted.
                Worksheet worksheet = (Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase;
                Drawing drawing = worksheet.GetFirstChild<Drawing>();
                if (drawing != null)
                {
                    foreach (IdPartPair pair in worksheet.WorksheetPart.Parts)
                    {
                        if (pair.RelationshipId.Equals(drawing.Id)
                         && pair.OpenXmlPart.GetType().Equals(typeof(DrawingsPart)))
                        {
                            // Only top-level anchors are read here, plus anchors in the fallback
                            // branch of an AlternateContent wrapper. Anchors that reference a
                            // chart are logged, but they are still converted.
                            foreach (var oe in pair.OpenXmlPart.RootElement.ChildElements)
                            {
                                if ((oe is TwoCellAnchor) || (oe is OneCellAnchor))
                                {
                                    if ((oe.Descendants<ChartReference>().Count() != 0))
                                    {
                                        Logger.Debug("Unsupported chart element");
                                    }
                                    // The anchor's cell range decides, through IsValid, whether it
                                    // belongs to this row block and this band.
                                    Rectangle ttt = XlsXUtil.GetDrawingRange(oe);
                                    if (IsValid(ttt, columnIndexList, (ushort)i))
                                    {
                                        CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(oe) { Parent = this };
                                        cellAnchorConverter.SetRowGroupInfo(new RowGroupInfo(m_rowIdx[0], columnIndexList[i], m_rowCorrection));
                                        cellAnchorConverter.ConvertAndWrite(xmlWriter);
                                    }
                                }
                                else if (oe is AlternateContent)
                                {
                                    foreach (var gg in OOXmlUtil.GetFallbackContentFromAlternateContent(oe as AlternateContent))
                                    {
                                        if ((gg is TwoCellAnchor) || (gg is OneCellAnchor))
                                        {
                                            if ((gg.Descendants<ChartReference>().Count() != 0))
                                            {
                                                Logger.Debug("Unsupported chart element");
                                            }
                                            Rectangle ttt = XlsXUtil.GetDrawingRange(gg);
                                            if (IsValid(ttt, columnIndexList, (ushort)i))
                                            {
                                                CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(gg) { Parent = this };
                                                cellAnchorConverter.SetRowGroupInfo(new RowGroupInfo(m_rowIdx[0], columnIndexList[i], m_rowCorrection));
                                                cellAnchorConverter.ConvertAndWrite(xmlWriter);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                xmlWriter.WriteStartElement("table");
                // Inclusive index of the band's last column. For band [60, 120) it is 119.
                int lastIndex = columnIndexList[i + 1] - 1;
                WriteTableColumns(xmlWriter, columnIndexList, i, lastIndex);
                xmlWriter.WriteStartElement("table-body");
                for (int j = 0; j < m_cells.Count; j++)
                {
                    xmlWriter.WriteStartElement("table-row");
                    // Rows without a RowIndex (-1) cannot be looked up and take the default
                    // height.
                    if (m_rowIdx[j] != -1)
                    {
                        // CustomRowHeight is keyed by the sheet's 1-based row number, hence the +1
                        // on the 0-based index.
                        if (m_resources.WorksheetResources.CustomRowHeight.ContainsKey(m_rowIdx[j] + 1))
                        {
                            xmlWriter.WriteAttributeString("height", m_resources.WorksheetResources.CustomRowHeight[m_rowIdx[j] + 1].ToString());
                        }
                        else
                        {
                            xmlWriter.WriteAttributeString("height", m_resources.WorksheetResources.DefaultRowHeight.ToString());
                        }
                    }
                    else
                    {
                        xmlWriter.WriteAttributeString("height", m_resources.WorksheetResources.DefaultRowHeight.ToString());
                    }

                    // Each row list must be padded to at least columnIndexList[i + 1] entries,
                    // which ExtractCells ensures up to ColumnNumber.
                    for (ushort k = columnIndexList[i]; k < columnIndexList[i + 1]; k++)
                    {
                        // Columns whose custom width is exactly 0 are left out. This matches
                        // WriteTableColumns, which emits no table-column for zero-width runs, so
                        // the cell count stays in step with the declared columns.
                        if (m_resources.WorksheetResources.CustomColumnWidth.ContainsKey(k + 1) && m_resources.WorksheetResources.CustomColumnWidth[k + 1] == 0d)
                        {
                            continue;
                        }
                        // Each cell gets a fresh converter whose parent is this group, so cell
                        // conversion can reach the group's parents and resources.
                        CellConverter cellConv = new CellConverter(m_cells[j][k]);
                        cellConv.Parent = this;
                        cellConv.Convert();
                        cellConv.Write(xmlWriter);
                    }
                    xmlWriter.WriteEndElement();
                }
                // Closes table-body, then table, then the band's section.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }

            // Resets the rows, indices and correction so the same converter can collect the next
            // block.
            ClearData();
        }

        /// <summary>
        /// Writes run-length column declarations for columns columnIndexList[idx] through lastIndex
        /// inclusive. Each table-column holds one width and how many adjacent columns repeat it.
        /// For example, widths 10, 10, 20 give width=10 repeat=2, then width=20 repeat=1.
        /// </summary>
        private void WriteTableColumns(XmlWriter xmlWriter, List<ushort> columnIndexList, int idx, int lastIndex)
        {
            bool     bIsDetected = false;
            int      repeatCount = 1;
            // The -1 start means no width has been seen yet, so the first column only records its
            // width and opens no element.
            double   currentWidth = -1;
            ushort j;

            for (j = columnIndexList[idx]; j <= lastIndex; j++)
            {
                // An element is opened lazily, on the column after a positive width was recorded,
                // so zero-width runs never open one.
                if (!bIsDetected && currentWidth > 0)
                {
                    xmlWriter.WriteStartElement("table-column");
                    bIsDetected = true;
                }

                double columnWidth;

                // CustomColumnWidth is keyed by 1-based column number, while j is 0-based.
                if (m_resources.WorksheetResources.CustomColumnWidth.ContainsKey(j + 1))
                {
                    columnWidth = m_resources.WorksheetResources.CustomColumnWidth[j + 1];
                }
                else
                {
                    columnWidth = m_resources.WorksheetResources.DefaultColumnWidth;
                }

                // Equal widths extend the current run, and this includes runs of zero-width
                // columns.
                if (columnWidth == currentWidth)
                {
                    repeatCount++;
                }
                else if (currentWidth > 0)
                {
                    xmlWriter.WriteAttributeString("width", currentWidth.ToString());
                    xmlWriter.WriteAttributeString("repeat", repeatCount.ToString());
                    xmlWriter.WriteEndElement();

                    repeatCount = 1;
                    currentWidth = columnWidth;
                    bIsDetected = false;
                }
                else if (currentWidth == 0)
                {
                    repeatCount = 1;
                    currentWidth = columnWidth;
                }
                else
                {
                    currentWidth = columnWidth;
                }

                // The final column flushes the open run, opening its element first when the run
                // began on this column. A trailing zero-width run writes nothing.
                if (j == lastIndex && currentWidth > 0)
                {
                    if (!bIsDetected)
                    {
                        xmlWriter.WriteStartElement("table-column");
                    }
                    xmlWriter.WriteAttributeString("width", currentWidth.ToString());
                    xmlWriter.WriteAttributeString("repeat", repeatCount.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Works like the single-argument Write, but also tracks which rows and columns hold
        /// content and pads the table for object overflow. It adds one SpreadSheetInfo per band to
        /// spreadSheetInfoList, in band order.
        /// </summary>
        public void Write(XmlWriter xmlWriter, List<SpreadSheetInfo> spreadSheetInfoList)
        {
            List<ushort> columnIndexList = ColumnIndexList();
            if (m_resources == null) {
                m_resources = GetResources();
            }
            // When the list holds only {0}, one band is still written, so an empty sheet still
            // yields one section and one SpreadSheetInfo.
            for (int i = 0; i < (columnIndexList.Count == 1 ? 1 : columnIndexList.Count - 1); i++)
            {
                // Set when any OLE object or anchor is placed in this band. It controls whether
                // the -1 markers are turned into 0 below.
                bool bHaveContent = false;
                xmlWriter.WriteStartElement("section");
                xmlWriter.WriteAttributeString("file-type", "xlsx");
                foreach (OleObjConverter oleObjConv in GetParent<WorksheetConverter>().OleObjConverterList)
                {
                    Rectangle ttt = oleObjConv.Range;
                    if (IsValid(ttt, columnIndexList, (ushort)i))
                    {
                        oleObjConv.SetRowGroupInfo(new RowGroupInfo(m_rowIdx[0], columnIndexList[i], m_rowCorrection));
                        oleObjConv.Write(xmlWriter);
                        bHaveContent = true;
                    }
                }

                Worksheet worksheet = (Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase;
                PageMargins pageMargins = worksheet.GetFirstChild<PageMargins>();
                Drawing drawing = worksheet.GetFirstChild<Drawing>();
                if (drawing != null)
                {
                    foreach (IdPartPair pair in worksheet.WorksheetPart.Parts)
                    {
                        if (pair.RelationshipId.Equals(drawing.Id)
                             && pair.OpenXmlPart.GetType().Equals(typeof(DrawingsPart)))
                        {
                            foreach (var oe in pair.OpenXmlPart.RootElement.ChildElements)
                            {
                                if ((oe is TwoCellAnchor) || (oe is OneCellAnchor))
                                {
                                    if ((oe.Descendants<ChartReference>().Count() != 0))
                                    {
                                        Logger.Debug("Unsupported chart element");
                                    }
                                    Rectangle ttt = XlsXUtil.GetDrawingRange(oe);

                                    if (IsValid(ttt, columnIndexList, (ushort)i))
                                    {
                                        CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(oe) { Parent = this };
                                        cellAnchorConverter.SetRowGroupInfo(new RowGroupInfo(m_rowIdx[0], columnIndexList[i], m_rowCorrection));
                                        cellAnchorConverter.ConvertAndWrite(xmlWriter);
                                        bHaveContent = true;
                                    }
                                }
                                else if (oe is AlternateContent)
                                {
                                    foreach (var gg in OOXmlUtil.GetFallbackContentFromAlternateContent(oe as AlternateContent))
                                    {
                                        if ((gg is TwoCellAnchor) || (gg is OneCellAnchor))
                                        {
                                            if ((gg.Descendants<ChartReference>().Count() != 0))
                                            {
                                                Logger.Debug("Unsupported chart element");
                                            }
                                            Rectangle ttt = XlsXUtil.GetDrawingRange(gg);
                                            if (IsValid(ttt, columnIndexList, (ushort)i))
                                            {
                                                CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(gg) { Parent = this };
                                                cellAnchorConverter.SetRowGroupInfo(new RowGroupInfo(m_rowIdx[0], columnIndexList[i], m_rowCorrection));
                                                cellAnchorConverter.ConvertAndWrite(xmlWriter);
                                                bHaveContent = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                xmlWriter.WriteStartElement("table");
                // With no following band entry the declared columns cover only column 0, while the
                // cell loop further down takes its end from the first row's length instead.
                int lastIndex = 0;
                if (columnIndexList.Count > i + 1)
                {
                    lastIndex = columnIndexList[i + 1] - 1;
                }
                WriteTableColumns(xmlWriter, columnIndexList, i, lastIndex);
                xmlWriter.WriteStartElement("table-body");
                // Despite its name, this holds a column position. It is seeded from
                // SheetDimension.Left and lowered to the smallest column index that holds content.
                int firstRowUsed = GetResources().WorksheetResources.SheetDimension.Left;
                int columNumber = GetResources().WorksheetResources.ColumnNumber;
                // firstColUsed ends as the last row position j with content, and firstRowUsedTmp
                // as the first such position. Both stay -1 when no cell has content.
                int firstColUsed = -1;
                int firstRowUsedTmp = -1;

                for (int j = 0; j < m_cells.Count; j++)
                {
                    // Rows with no cell entries produce no table-row at all.
                    if (m_cells[j].Count != 0)
                    {
                        xmlWriter.WriteStartElement("table-row");
                        if (m_rowIdx[j] != -1)
                        {
                            if (m_resources.WorksheetResources.CustomRowHeight.ContainsKey(m_rowIdx[j] + 1))
                            {
                                xmlWriter.WriteAttributeString("height", m_resources.WorksheetResources.CustomRowHeight[m_rowIdx[j] + 1].ToString());
                            }
                            else
                            {
                                xmlWriter.WriteAttributeString("height", m_resources.WorksheetResources.DefaultRowHeight.ToString());
                            }


                        }
                        else
                        {
                            xmlWriter.WriteAttributeString("height", m_resources.WorksheetResources.DefaultRowHeight.ToString());
                        }

                        int maxColumUsed = -1;

                        int lastIndex2 = 0;
                        if (columnIndexList.Count > i + 1)
                        {
                            lastIndex2 = columnIndexList[i + 1];
                        }
                        else
                        {
                            // For the single-entry list, cells run to the first collected row's
                            // length, which ExtractCells padded to ColumnNumber.
                            lastIndex2 = m_cells[0].Count;
                        }
                        for (ushort k = columnIndexList[i]; k < lastIndex2; k++)
                        {
                            if (m_resources.WorksheetResources.CustomColumnWidth.ContainsKey(k + 1) && m_resources.WorksheetResources.CustomColumnWidth[k + 1] == 0d)
                            {
                                continue;
                            }
                            CellConverter cellConv = new CellConverter(m_cells[j][k]);
                            cellConv.Parent = this;
                            cellConv.Convert();
                            cellConv.Write(xmlWriter);

                            // make memo of cell value is Not EMPTY

                            if (m_cells[j][k].CellValue != null ||
                                !string.IsNullOrEmpty(m_cells[j][k].InnerText) ||
                                cellConv.IsCellInMergeGroup)
                            {
                                if (firstRowUsedTmp < 0)
                                {
                                    firstRowUsedTmp = j;
                                }

                                if (firstRowUsed < 0)
                                {
                                    firstRowUsed = k;
                                }
                                else
                                {
                                    // Keeps the leftmost used column across all rows. Used cells
                                    // at columns 4 and 2 in different rows leave 2, unless the
                                    // seed is already lower.
                                    firstRowUsed = Math.Min(firstRowUsed, k);
                                }

                                maxColumUsed = k;

                                firstColUsed = j;
                            }
                        }

                        // The result is recomputed for every written row, so the value kept is
                        // ColumnNumber or the last used column of the last written row, whichever
                        // is larger.
                        columNumber = GetResources().WorksheetResources.ColumnNumber;
                        columNumber = Math.Max(columNumber, maxColumUsed);
                        xmlWriter.WriteEndElement();
                    }
                }

                // Adds one default-height row for each row an object overflows below the block.
                // For example, a block of rows 60 to 119 with an object ending at row 125 gets 6
                // extra rows.
                for (int j = 0; j < m_rowCorrection; j++)
                {
                    xmlWriter.WriteStartElement("table-row");
                    xmlWriter.WriteAttributeString("height", m_resources.WorksheetResources.DefaultRowHeight.ToString());
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
                // When objects were placed, any -1 left by an empty table becomes 0. Without
                // objects, the -1 values pass through unchanged.
                if (bHaveContent)
                {
                    if (firstRowUsed == -1) {
                        firstRowUsed = 0;
                    }

                    if (firstRowUsedTmp == -1) {
                        firstRowUsedTmp = 0;
                    }

                    if (firstColUsed == -1) {
                        firstColUsed = 0;
                    }

                    if (columNumber == -1) {
                        columNumber = 0;
                    }
                }
                // The second argument adds the overflow rows to the last used row position.
                SpreadSheetInfo spreadSheetInfo = new SpreadSheetInfo(
                    firstRowUsedTmp,
                    firstColUsed + m_rowCorrection,
                    firstRowUsed,
                    columNumber
                );
                // Page margins are stored in inches, converted to points and scaled by
                // POINTS_TO_PX. When a side is missing, 96 is used for it.
                if (pageMargins != null)
                {
                    // For example, a left margin of 0.75 inches becomes 54 points before the
                    // POINTS_TO_PX scaling. Each side falls back to 96 on its own.
                    spreadSheetInfo.MarginLeft   = pageMargins.Left   != null ? (float)pageMargins.Left.Value   * 72.0F * FlowPropertyTranslator.POINTS_TO_PX : 96.0F;
                    spreadSheetInfo.MarginRight  = pageMargins.Right  != null ? (float)pageMargins.Right.Value  * 72.0F * FlowPropertyTranslator.POINTS_TO_PX : 96.0F;
                    spreadSheetInfo.MarginTop    = pageMargins.Top    != null ? (float)pageMargins.Top.Value    * 72.0F * FlowPropertyTranslator.POINTS_TO_PX : 96.0F;
                    spreadSheetInfo.MarginBottom = pageMargins.Bottom != null ? (float)pageMargins.Bottom.Value * 72.0F * FlowPropertyTranslator.POINTS_TO_PX : 96.0F;
                }
                else
                {
                    spreadSheetInfo.MarginLeft   = 96.0F;
                    spreadSheetInfo.MarginRight  = 96.0F;
                    spreadSheetInfo.MarginTop    = 96.0F;
                    spreadSheetInfo.MarginBottom = 96.0F;
                }

                spreadSheetInfoList.Add(spreadSheetInfo);

                // Closes the table and then the section. table-body was already closed above,
                // before the SpreadSheetInfo was built.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
            // Clears the block whatever the band count, so the converter is ready for the next
            // block.
            ClearData();
        }

        /// <summary>
        /// Writes a single section holding every OLE object and drawing anchor of the worksheet,
        /// with no row or band filtering and no table. Nothing is written when the sheet has
        /// neither OLE objects nor a Drawing element.
        /// </summary>
        public void WriteDrawingData(XmlWriter xmlWriter)
        {
            if (GetParent<WorksheetConverter>().OleObjConverterList.Count == 0
             && ((Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase).GetFirstChild<Drawing>() == null)
            {
                return;
            }

            // Unlike the table writers, this section carries no file-type attribute.
            xmlWriter.WriteStartElement("section");
            // depending on the Y / row value we have to generate the "image" element(s) of the section
            foreach (OleObjConverter oleObjConv in GetParent<WorksheetConverter>().OleObjConverterList)
            {
                oleObjConv.Write(xmlWriter);
            }
            Worksheet worksheet = (Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase;
            Drawing drawing = worksheet.GetFirstChild<Drawing>();
            if (drawing != null)
            {
                foreach (IdPartPair pair in worksheet.WorksheetPart.Parts)
                {
                    if (pair.RelationshipId.Equals(drawing.Id)
                     && pair.OpenXmlPart.GetType().Equals(typeof(DrawingsPart)))
                    {
                        foreach (var oe in pair.OpenXmlPart.RootElement.ChildElements)
                        {
                            if ((oe is TwoCellAnchor) || (oe is OneCellAnchor))
                            {
                                if ((oe.Descendants<ChartReference>().Count() != 0))
                                {
                                    Logger.Debug("Unsupported chart element");
                                }
                                // No RowGroupInfo is set here, so the anchor is converted without
                                // a block or band offset.
                                CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(oe) { Parent = this };
                                cellAnchorConverter.ConvertAndWrite(xmlWriter);
                            }
                            else if (oe is AlternateContent)
                            {
                                foreach (var gg in OOXmlUtil.GetFallbackContentFromAlternateContent(oe as AlternateContent))
                                {
                                    if ((gg is TwoCellAnchor) || (gg is OneCellAnchor))
                                    {
                                        if ((gg.Descendants<ChartReference>().Count() != 0))
                                        {
                                            Logger.Debug("Unsupported chart element");
                                        }
                                        CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(gg) { Parent = this };
                                        cellAnchorConverter.ConvertAndWrite(xmlWriter);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// Writes every OLE object and anchor into one section, followed by a one-cell table sized
        /// to reach the furthest two-cell anchor. It first adds a zeroed SpreadSheetInfo to the
        /// list.
        /// </summary>
        public void WriteDrawingData(XmlWriter xmlWriter, List<SpreadSheetInfo> spreadSheetInfoList)
        {
            if (m_resources == null) {
                m_resources = GetResources();
            }
            // spreadSheetInfoList[0], read further down, is this entry only when the list was
            // empty on entry; otherwise it is whatever entry came first.
            spreadSheetInfoList.Add(new SpreadSheetInfo(0, 0, 0, 0));

            xmlWriter.WriteStartElement("section");
            xmlWriter.WriteAttributeString("file-type", "xlsx");

            foreach (OleObjConverter oleObjConv in GetParent<WorksheetConverter>().OleObjConverterList)
            {
                oleObjConv.Write(xmlWriter);
            }

            // These hold the largest end column and end row found among two-cell anchors. They
            // stay 0 when there are none.
            int rowHeight = 0;
            int colWidth = 0;

            Worksheet worksheet = (Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase;
            Drawing drawing = worksheet.GetFirstChild<Drawing>();
            if (drawing != null)
            {
                foreach (IdPartPair pair in worksheet.WorksheetPart.Parts)
                {
                    if (pair.RelationshipId.Equals(drawing.Id)
                     && pair.OpenXmlPart.GetType().Equals(typeof(DrawingsPart)))
                    {
                        foreach (var oe in pair.OpenXmlPart.RootElement.ChildElements)
                        {
                            if ((oe is TwoCellAnchor) || (oe is OneCellAnchor))
                            {
                                if ((oe.Descendants<ChartReference>().Count() != 0))
                                {
                                    Logger.Debug("Unsupported chart element");
                                }
                                CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(oe) { Parent = this };
                                if (oe is TwoCellAnchor)
                                {
                                    // The end marker's column and row ids are parsed as integers,
                                    // and int.Parse throws on text that is not numeric. One-cell
                                    // anchors and fallback anchors do not enlarge the table.
                                    colWidth = Math.Max(colWidth, int.Parse((oe as TwoCellAnchor).ToMarker.ColumnId.Text));
                                    rowHeight = Math.Max(rowHeight, int.Parse((oe as TwoCellAnchor).ToMarker.RowId.Text));
                                }
                                // Offsets come from the list's first entry with a row correction
                                // of 0, unlike the fallback anchors below, which get no
                                // RowGroupInfo.
                                cellAnchorConverter.SetRowGroupInfo(new RowGroupInfo(spreadSheetInfoList[0].FirstRowUsed, spreadSheetInfoList[0].FirstColUsed, 0));
                                cellAnchorConverter.ConvertAndWrite(xmlWriter);

                            }
                            else if (oe is AlternateContent)
                            {
                                foreach (var gg in OOXmlUtil.GetFallbackContentFromAlternateContent(oe as AlternateContent))
                                {
                                    if ((gg is TwoCellAnchor) || (gg is OneCellAnchor))
                                    {
                                        if ((gg.Descendants<ChartReference>().Count() != 0))
                                        {
                                            Logger.Debug("Unsupported chart element");
                                        }
                                        CellAnchorConverter cellAnchorConverter = new CellAnchorConverter(gg) { Parent = this };
                                        cellAnchorConverter.ConvertAndWrite(xmlWriter);
                                    }
                                }
                            }
                        }
                    }
                }
            }


            xmlWriter.WriteStartElement("table");
            xmlWriter.WriteStartElement("table-column");
            // For example, an anchor ending at column 5 gives a column width of 5 ×
            // DefaultColumnWidth; likewise, ending at row 10 gives a row height of 10 ×
            // DefaultRowHeight.
            xmlWriter.WriteAttributeString("width", (colWidth * m_resources.WorksheetResources.DefaultColumnWidth).ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("table-body");
            
            xmlWriter.WriteStartElement("table-row");
            xmlWriter.WriteAttributeString("height", (rowHeight * m_resources.WorksheetResources.DefaultRowHeight).ToString());
            // The single empty cell gives the table a row to hold the height computed above.
            xmlWriter.WriteStartElement("table-cell");
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            // Closes table-body, then table, then the section opened at the start.
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// True only when no row has been added since construction or the last ClearData.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (m_cells.Count != 0)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Appends one row to m_cells and its index to m_rowIdx. Gaps before each cell are filled
        /// with padding cells, and the row is filled out to ColumnNumber. For example, cells at
        /// columns 2 and 4 with ColumnNumber 5 give padding at 1, 3 and 5, for five entries in all.
        /// </summary>
        private void ExtractCells(Row row)
        {
            m_cells.Add(new List<Cell>());

            if (row.RowIndex != null && row.RowIndex.HasValue)
                m_rowIdx.Add((int)row.RowIndex.Value - 1);
            else
                m_rowIdx.Add(-1);


            // The padding treats the first column as index 1, so list position k ends up holding
            // column k+1.
            int prevIdx = 0;
            IEnumerable<Cell> cells = row.Elements<Cell>();

            int index = 0;
            foreach (Cell cell in cells)
            {
                // A cell without a reference is taken to follow the previous one.
                if (cell.CellReference != null)
                    index = IWorksheetResources.ParseCellRange(cell.CellReference.Value).X;
                else
                    index++;

                // A reference at or before the previous column adds no padding, and the cell is
                // appended in document order.
                if (index > prevIdx + 1)
                {
                    for (int j = prevIdx + 1; j < index; j++)
                        AddEmptyCell(row, j);
                }

                m_cells[m_cells.Count - 1].Add(cell);

                prevIdx = index;
            }


            // Cells already past ColumnNumber leave this loop empty, and such a row ends longer
            // than ColumnNumber.
            for (int i = prevIdx + 1; i <= GetResources().WorksheetResources.ColumnNumber; i++)
                AddEmptyCell(row, i); // until last column

        }


        /// <summary>
        /// Builds a valueless cell whose reference is the prefix, the letters that XlsXUtil gives
        /// for colIdx, and the row number. When RowIndex is null, that last part is an empty
        /// string.
        /// </summary>
        private void AddEmptyCell(Row row, int colIdx)
        {
            Cell cell = new Cell();
            string colIndex = XlsXUtil.CellColumnNumberAsLetters(colIdx);

            cell.CellReference = CELL_REFERENCE_PREFIX + colIndex + row.RowIndex;

            m_cells[m_cells.Count - 1].Add(cell);
        }

        /// <summary>
        /// Replaces both lists with new instances and zeroes the overflow. m_resources is kept for
        /// later writes.
        /// </summary>
        private void ClearData()
        {
            m_cells.Clear();
            m_rowIdx.Clear();
            m_cells = new List<List<Cell>>();
            m_rowIdx = new List<int>();
            m_rowCorrection = 0;
        }

        /// <summary>
        /// True when the row lies inside a merged range, drawing anchor or OLE object. AddRow uses
        /// this so a block does not end on such a row. Merged ranges are treated as ending before
        /// Bottom; anchors and objects include Bottom.
        /// </summary>
        private bool SpanCellOnRow(ushort rowIdx)
        {
            foreach (Rectangle rc in GetResources().WorksheetResources.MergedCells)
            {
                if ((rowIdx >= rc.Top) && (rowIdx < rc.Bottom))
                {
                    return true;
                }
            }

            Worksheet worksheet = (Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase;

            Drawing drawing = worksheet.GetFirstChild<Drawing>();
            if (drawing != null)
            {
                foreach (IdPartPair pair in worksheet.WorksheetPart.Parts)
                {
                    if (pair.RelationshipId.Equals(drawing.Id)
                     && pair.OpenXmlPart.GetType().Equals(typeof(DrawingsPart)))
                    {
                        // Descendants is used here, so anchors wrapped in AlternateContent, both
                        // branches included, also count, unlike the writers, which read only
                        // top-level anchors and fallback content.
                        foreach (TwoCellAnchor anchor in pair.OpenXmlPart.RootElement.Descendants<TwoCellAnchor>())
                        {
                            Rectangle drawRange = XlsXUtil.GetDrawingRange(anchor);
                            if ((rowIdx >= drawRange.Top) && (rowIdx <= drawRange.Bottom))
                            {
                                return true;
                            }
                        }

                        foreach (OneCellAnchor anchor in pair.OpenXmlPart.RootElement.Descendants<OneCellAnchor>())
                        {
                            Rectangle drawRange = XlsXUtil.GetDrawingRange(anchor);
                            if ((rowIdx >= drawRange.Top) && (rowIdx <= drawRange.Bottom))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            foreach (OleObjConverter oleObjConv in GetParent<WorksheetConverter>().OleObjConverterList)
            {
                Rectangle rc = oleObjConv.Range;
                if ((rowIdx >= rc.Top) && (rowIdx <= rc.Bottom))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Column counterpart of SpanCellOnRow, used by ColumnIndexList to move band starts past
        /// spanned columns. Merged ranges exclude Right, while anchors and objects include it.
        /// </summary>
        private bool SpanCellOnColumn(ushort colIdx)
        {
            foreach (Rectangle rc in GetResources().WorksheetResources.MergedCells)
            {
                if ((colIdx >= rc.Left) && (colIdx < rc.Right))
                {
                    return true;
                }
            }

            Worksheet worksheet = (Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase;

            Drawing drawing = worksheet.GetFirstChild<Drawing>();
            if (drawing != null)
            {
                foreach (IdPartPair pair in worksheet.WorksheetPart.Parts)
                {
                    if (pair.RelationshipId.Equals(drawing.Id)
                     && pair.OpenXmlPart.GetType().Equals(typeof(DrawingsPart)))
                    {
                        foreach (TwoCellAnchor anchor in pair.OpenXmlPart.RootElement.Descendants<TwoCellAnchor>())
                        {
                            Rectangle drawRange = XlsXUtil.GetDrawingRange(anchor);
                            if ((colIdx >= drawRange.Left) && (colIdx <= drawRange.Right))
                            {
                                return true;
                            }
                        }

                        foreach (OneCellAnchor anchor in pair.OpenXmlPart.RootElement.Descendants<OneCellAnchor>())
                        {
                            Rectangle drawRange = XlsXUtil.GetDrawingRange(anchor);
                            if ((colIdx >= drawRange.Left) && (colIdx <= drawRange.Right))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            foreach (OleObjConverter oleObjConv in GetParent<WorksheetConverter>().OleObjConverterList)
            {
                Rectangle rc = oleObjConv.Range;
                if ((colIdx >= rc.Left) && (colIdx <= rc.Right))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Returns the start column of each band, with ColumnNumber appended as the closing bound.
        /// For ColumnNumber 130 with no spans, the list is {0, 60, 120, 130}. If columns 60 to 62
        /// were spanned, the second entry would be 63 and the next band would be measured from
        /// there.
        /// </summary>
        private List<ushort> ColumnIndexList()
        {
            ushort colIdx = 0;
            List<ushort> columnIndexList = new List<ushort>
            {
                0
            };

            while ((colIdx + MAX_COLUMN_NUMBER) < GetResources().WorksheetResources.ColumnNumber)
            {
                colIdx += MAX_COLUMN_NUMBER;

                // The candidate start steps right past spanned columns. If every column up to
                // ColumnNumber is spanned, no start is added and the outer loop ends.
                while (colIdx < GetResources().WorksheetResources.ColumnNumber)
                {
                    if (SpanCellOnColumn(colIdx))
                    {
                        colIdx++;
                    }
                    else
                    {
                        columnIndexList.Add(colIdx);
                        break;
                    }
                }
            }

            // This closes the last band at ColumnNumber. With 60 or fewer columns the list is only
            // {0, ColumnNumber}. The list holds just {0} only when ColumnNumber is zero.
            if (columnIndexList[columnIndexList.Count - 1] < GetResources().WorksheetResources.ColumnNumber)
                columnIndexList.Add((ushort)GetResources().WorksheetResources.ColumnNumber);

            return columnIndexList;
        }


        /// <summary>
        /// Decides whether an object with cell range rect is placed in the current row block and in
        /// band index. For example, with rows 60 to 119 and bands {0, 60, 130}, an object at top
        /// 100 and left 70 matches band 1, and a bottom of 125 sets the overflow to 6.
        /// </summary>
        private bool IsValid(Rectangle rect, List<ushort> columnIndexList, ushort index)
        {
            bool isValid = false;
            // An object belongs to this group only when its top row lies between the group's first
            // and last row index and its left column lies in the band at index (the last band
            // takes every column from its start). If its bottom reaches past the last row, the
            // overflow becomes
            // m_rowCorrection, and later writes pad the table by that many default-height rows.
            // The overflow is overwritten, not maximised, so the last matching object decides the
            // value.
            if ((rect.Top <= m_rowIdx[m_rowIdx.Count - 1])
             && (rect.Top >= m_rowIdx[0])
             && (rect.Left >= columnIndexList[index])
             && (index + 2 >= columnIndexList.Count || rect.Left < columnIndexList[index + 1]))
            {
                isValid = true;
                if (rect.Bottom > m_rowIdx[m_rowIdx.Count - 1])
                    m_rowCorrection = rect.Bottom - m_rowIdx[m_rowIdx.Count - 1];
            }
            return isValid;
        }
    }
}
