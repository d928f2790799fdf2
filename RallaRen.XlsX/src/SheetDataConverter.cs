/*
 * Turns a worksheet's row list into table rows and fills each gap in row indices with empty rows,
 * so sheet row n is the n-th row produced. Convert builds one RowConverter per row into m_rows,
 * and Write later emits them inside a table with one width per column, so Convert must run first.
 * The two ConvertAndWrite overloads stream instead: rows are fed to a RowGroupConverter, which is
 * written whenever AddRow returns true, and what remains is flushed at the end. Rows above
 * MaxRowIndex are dropped on every path, and the row count is capped at MaxRowIndex + 1.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Drawing = System.Drawing;
using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen
{
    internal class SheetDataConverter : XlsXObjectConverter
    {
        // Highest row index a worksheet can hold.
        private const uint MaxRowIndex = 1048576;
        /// <summary>
        /// Filled only by Convert and read only by Write.
        /// </summary>
        private List<RowConverter> m_rows = new List<RowConverter>();
        private OpenXmlSpreadsheet.SheetData m_sheetData;
        /// <summary>
        /// Any element other than SheetData marks the converter invalid, and every later call then
        /// returns without output.
        /// </summary>
        public SheetDataConverter(OpenXmlElement element) : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.SheetData)
            {
                // No need to report a warning here. 
                m_valid = false;
                return;
            }
            m_sheetData = (OpenXmlSpreadsheet.SheetData) element;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            GetResources();

            // Index of the last row handled, 0 meaning none yet; a first real row at index 3
            // therefore gets empty rows 1 and 2 inserted ahead of it.
            uint i = 0;
            foreach (OpenXmlSpreadsheet.Row row in m_sheetData.Elements<OpenXmlSpreadsheet.Row>())
            {
                if (row.RowIndex > MaxRowIndex)
                {
                    continue;
                }
                // Need to insert a few empty row.
                if (row.RowIndex > i + 1)
                {
                    for (uint j = i + 1; j < row.RowIndex; ++j)
                    {
                        RowConverter emptyRowConverter = new RowConverter(new OpenXmlSpreadsheet.Row());
                        emptyRowConverter.Parent = this;
                        emptyRowConverter.Convert();
                        m_rows.Add(emptyRowConverter);
                    }
                }

                RowConverter rowConverter = new RowConverter(row);
                rowConverter.Parent = this;
                rowConverter.Convert();
                m_rows.Add(rowConverter);
                // Rows are expected in ascending order; a row whose index is not past the previous
                // one is appended without padding.
                i = row.RowIndex;
            }

            // Pads after the last stored row up to, but not including, the sheet's RowNumber: with
            // a last row of 3 and RowNumber 6, rows 4 and 5 are added.
            for (uint i2 = i + 1; i2 < Math.Min(GetResources().WorksheetResources.RowNumber, (int)MaxRowIndex + 1); ++i2)
            {
                RowConverter rowConverter = new RowConverter(new OpenXmlSpreadsheet.Row());
                rowConverter.Parent = this;
                rowConverter.Convert();
                m_rows.Add(rowConverter);
            }
        }

        public override void ConvertAndWrite(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // Same cap as in Convert; this count bounds the trailing empty rows below.
            int rowNumber = Math.Min(GetResources().WorksheetResources.RowNumber, (int)MaxRowIndex + 1);
            // Rows are grouped rather than written one at a time; a true result from AddRow
            // triggers writing the current group.
            RowGroupConverter rgcv = new RowGroupConverter();
            rgcv.Parent = this;

            // Process all the row in the sheet
            uint lastRow = 0;
            foreach (OpenXmlSpreadsheet.Row row in m_sheetData.Elements<OpenXmlSpreadsheet.Row>())
            {
                if (row.RowIndex > MaxRowIndex)
                {
                    continue;
                }
                if (row.RowIndex > lastRow + 1)
                {
                    // There are some empty row
                    for (uint j = lastRow + 1; j < row.RowIndex; ++j)
                    {
                        OpenXmlSpreadsheet.Row newEmptyRow = new OpenXmlSpreadsheet.Row();
                        // Gap rows carry their own index, unlike the filler rows made in Convert,
                        // so the group sees a continuous sequence.
                        newEmptyRow.RowIndex = j;

                        if (rgcv.AddRow(newEmptyRow))
                            rgcv.Write(xmlWriter);
                    }
                }

                if (rgcv.AddRow(row))
                    rgcv.Write(xmlWriter);

                lastRow = row.RowIndex;
            }

            for (uint i2 = lastRow + 1; i2 < rowNumber; ++i2)
            {
                OpenXmlSpreadsheet.Row newEmptyRow = new OpenXmlSpreadsheet.Row();
                newEmptyRow.RowIndex = i2;

                if (rgcv.AddRow(newEmptyRow))
                    rgcv.Write(xmlWriter);
            }

            // A group still holding rows is written; if it is empty, only its drawing data is
            // written.
            if (!rgcv.IsEmpty)
                rgcv.Write(xmlWriter);
            else
                rgcv.WriteDrawingData(xmlWriter);
        }

        /// <summary>
        /// Extends the sheet's row count to cover drawings: the worksheet's drawing reference is
        /// matched by relationship id to its DrawingsPart, and each top-level element's range is
        /// read. RowNumber 20 with a drawing whose range ends at row 35 gives 35, capped at
        /// MaxRowIndex + 1. Requires a WorksheetConverter ancestor.
        /// </summary>
        private int ComputeRowNumber()
        {
            var rowNumber = GetResources().WorksheetResources.RowNumber;
            var worksheet = (OpenXmlSpreadsheet.Worksheet)GetParent<WorksheetConverter>().OpenXmlElementBase;
            var drawing = worksheet.GetFirstChild<OpenXmlSpreadsheet.Drawing>();
            if (drawing != null)
            {
                Drawing.Rectangle drawingRange;
                foreach (var idPartPair in worksheet.WorksheetPart.Parts)
                {
                    if (!idPartPair.RelationshipId.Equals(drawing.Id)) continue;
                    if (!idPartPair.OpenXmlPart.GetType().Equals(typeof(DrawingsPart)))
                        continue;
                    foreach (var childElement in idPartPair.OpenXmlPart.RootElement.ChildElements)
                    {
                        drawingRange = XlsXUtil.GetDrawingRange(childElement);
                        if (drawingRange.Bottom > rowNumber) rowNumber = drawingRange.Bottom;
                    }
                }
            }

            return Math.Min(rowNumber, (int)MaxRowIndex + 1);
        }


        public override void ConvertAndWrite(XmlWriter xmlWriter, List<SpreadSheetInfo> spreadSheetInfoList)
        {
            if (!m_valid)
            {
                return;
            }
            // The drawing-aware count is used here, so trailing empty rows reach the lowest
            // drawing.
            int rowNumber = ComputeRowNumber();


            RowGroupConverter rgcv = new RowGroupConverter();
            rgcv.Parent = this;

            // Process all the row in the sheet
            uint lastRow = 0;
            // Stays true until a visible row is seen; a sheet with only hidden rows, or none at
            // all, counts as blank.
            bool blank = true;
            foreach (OpenXmlSpreadsheet.Row row in m_sheetData.Elements<OpenXmlSpreadsheet.Row>())
            {
                if (row.RowIndex > MaxRowIndex)
                {
                    continue;
                }
                // Hidden rows are not written, yet lastRow still moves past them, so no filler row
                // takes their place: visible rows 1 and 3 with row 2 hidden give just rows 1 and
                // 3.
                if (row.Hidden == null || !row.Hidden.Value)
                {
                    blank = false;
                    if (row.RowIndex > lastRow + 1)
                    {
                        // There are some empty row
                        for (uint j = lastRow + 1; j < row.RowIndex; ++j)
                        {
                            OpenXmlSpreadsheet.Row newEmptyRow = new OpenXmlSpreadsheet.Row();
                            newEmptyRow.RowIndex = j;

                            if (rgcv.AddRow(newEmptyRow))
                                rgcv.Write(xmlWriter, spreadSheetInfoList);
                        }
                    }

                    if (rgcv.AddRow(row))
                        rgcv.Write(xmlWriter, spreadSheetInfoList);
                }
                lastRow = row.RowIndex;
            }

            for (uint i2 = lastRow + 1; i2 < rowNumber; ++i2)
            {
                OpenXmlSpreadsheet.Row newEmptyRow = new OpenXmlSpreadsheet.Row();
                newEmptyRow.RowIndex = i2;

                if (rgcv.AddRow(newEmptyRow))
                    rgcv.Write(xmlWriter, spreadSheetInfoList);
            }
            if (!blank)
            {
                // Pads the final group with MAX_ROW_NUMBER - rowNumber % MAX_ROW_NUMBER rows
                // numbered from rowNumber + 1; with a group size of 50 and rowNumber 120 that is
                // 30 rows, and an exact multiple adds a whole group. No Write is issued in this
                // loop, so these rows go out with the final Write.
                for (int extraRow = 0; extraRow < (RowGroupConverter.MAX_ROW_NUMBER - rowNumber % RowGroupConverter.MAX_ROW_NUMBER); extraRow++)
                {
                    OpenXmlSpreadsheet.Row newEmptyRow = new OpenXmlSpreadsheet.Row();
                    newEmptyRow.RowIndex = (uint)(rowNumber + extraRow + 1);
                    rgcv.AddRow(newEmptyRow);
                }
            }
            // A blank sheet writes only drawing data, even though filler rows may have been
            // queued.
            if (!rgcv.IsEmpty && !blank)
                rgcv.Write(xmlWriter, spreadSheetInfoList);
            else
                rgcv.WriteDrawingData(xmlWriter, spreadSheetInfoList);
        }

        public override void Write(XmlWriter xmlWriter)
        {

            if (!m_valid)
            {
                return;
            }
            //
            // Made our own copy, because resources are shared across page.
            // Any changes made post page init will be reflected for other spreadsheets.
            // 
            XlsXResources resources = new XlsXResources(
                    (WorksheetResources)GetResources().WorksheetResources,
                            (WorkbookResources)GetResources().WorkbookResources);

            xmlWriter.WriteStartElement("table");
            // CustomColumnWidth is keyed by 1-based column number, hence columnIndex + 1; columns
            // without an entry get the default width.
            for (int columnIndex = 0; columnIndex < resources.WorksheetResources.ColumnNumber; ++columnIndex)
            {
                xmlWriter.WriteStartElement("table-column");
                if (resources.WorksheetResources.CustomColumnWidth.ContainsKey(columnIndex + 1))
                {
                    xmlWriter.WriteAttributeString("width", resources.WorksheetResources.CustomColumnWidth[columnIndex + 1].ToString());
                }
                else
                {
                    xmlWriter.WriteAttributeString("width", resources.WorksheetResources.DefaultColumnWidth.ToString());
                }
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteStartElement("table-body");
            // Relies on Convert having filled m_rows; without it the body is written empty.
            foreach (RowConverter row in m_rows)
            {
                row.Write(xmlWriter);
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }
    }
}
