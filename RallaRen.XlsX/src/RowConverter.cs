/*
 * Converts a spreadsheet row into a table-row element that holds one cell converter per column.
 * Convert walks the row's cells in document order. It inserts empty cells for skipped columns and
 * for columns after the last cell up to the worksheet's column count, so rows line up column by
 * column. Write takes the row height from the worksheet's custom heights, or the default height
 * when none applies, and then writes each cell in turn.
 */
using System.Collections.Generic;
using System.Xml;
using OpenXml = DocumentFormat.OpenXml;
using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen
{
    internal class RowConverter : XlsXObjectConverter
    {
        public RowConverter(OpenXml.OpenXmlElement element)
            : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.Row)
            {
                m_valid = false;
                return;
            }

            // The worksheet and workbook resources are captured once here; Write reads row heights
            // from them.
            resources = new XlsXResources((WorksheetResources)GetResources().WorksheetResources, (WorkbookResources)GetResources().WorkbookResources);
            m_row = (OpenXmlSpreadsheet.Row)element;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            // start holds the 1-based column of the last cell handled; 0 means no cell has been
            // handled yet.
            var start = 0;
            foreach (var element in m_row.Elements<OpenXmlSpreadsheet.Cell>())
            {
                var index = IWorksheetResources.ParseCellRange(element.CellReference.Value).X;

                // Example: cells in columns 2 and 5 produce an empty cell for column 1, the cell
                // in column 2, empties for columns 3 and 4, then the cell in column 5. An index
                // that is not past start + 1, such as a repeated or out-of-order reference, adds
                // no filler.
                if (index > start + 1)
                {
                    for (var i = start + 1; i < index; i++)
                    {
                        var emptyCellConverter = new CellConverter(new OpenXmlSpreadsheet.Cell());
                        emptyCellConverter.Parent = this;
                        emptyCellConverter.Convert();
                        m_cells.Add(emptyCellConverter);
                    }
                }

                var cellConverter = new CellConverter(element);
                cellConverter.Parent = this;
                cellConverter.Convert();
                m_cells.Add(cellConverter);
                start = index;
            }

            // Pads the row to ColumnNumber; with ColumnNumber 6 and the last cell in column 5, one
            // empty cell follows. Nothing is added when the last cell is already at or past
            // ColumnNumber.
            for (var i = start + 1; i <= GetResources().WorksheetResources.ColumnNumber; i++)
            {
                var emptyCellConverter = new CellConverter(new OpenXmlSpreadsheet.Cell());
                emptyCellConverter.Parent = this;
                emptyCellConverter.Convert();
                m_cells.Add(emptyCellConverter);
            }
        }

        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("table-row");

            // A row without an index, or whose index has no custom height, gets the default
            // height.
            if (m_row.RowIndex != null)
            {
                if (resources.WorksheetResources.CustomRowHeight.ContainsKey((int)m_row.RowIndex.Value))
                {
                    xmlWriter.WriteAttributeString("height", resources.WorksheetResources.CustomRowHeight[(int)m_row.RowIndex.Value].ToString());
                }
                else
                {
                    xmlWriter.WriteAttributeString("height", resources.WorksheetResources.DefaultRowHeight.ToString());
                }
            }
            else
            {
                xmlWriter.WriteAttributeString("height", resources.WorksheetResources.DefaultRowHeight.ToString());
            }

            foreach (var cell in m_cells)
            {
                cell.Write(xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        private readonly OpenXmlSpreadsheet.Row m_row;
        private readonly List<CellConverter> m_cells = new List<CellConverter>();
        private readonly XlsXResources resources;
    }
}
