/*
 * Converts a DrawingML table into a "table" element with column widths, a body and, when the
 * last-row flag is set, a footer. Convert reads the header, footer, first/last column and banding
 * flags from the table properties. It then resolves the table style entry by id from the table
 * styles part, falling back to a default resolver, and converts the grid column widths from EMU to
 * pixels. Row and cell converters read these flags, the style entry, RowCount and ColumnWidthList
 * back through their parents, so all of them are set before any row converts.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using System.Xml;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// This class represets a table (grid) object.
    /// </summary>
    internal class TableConverter : PptXObjectConverter
    {
        private Table m_table;
        private TableProperties m_tableProperties;
        /// <summary>
        /// All flags default to false and stay false when the matching table property attribute is
        /// absent.
        /// </summary>
        private bool m_hasHeader;
        private bool m_hasFooter;
        private bool m_hasFirstColumn;
        private bool m_hasLastColumn;
        private bool m_hasBandedRows;
        private bool m_hasBandedColumns;

        /// <summary>
        /// Null when neither the table styles part nor the default resolver supplies an entry;
        /// cells then collect no conditional styles.
        /// </summary>
        public TableStyleEntry TableStyleEntry { get; private set; }
        public ThemePart ThemePart { get; private set; }

        internal List<TableRowConverter> Rows
        {
            get { return m_rows; }
        }

        public int RowCount
        {
            get { return m_rows.Count; }
        }

        public bool HasHeader
        {
            get { return m_hasHeader; }
            set { m_hasHeader = value; }
        }

        public bool HasFooter
        {
            get { return m_hasFooter; }
            set { m_hasFooter = value; }
        }

        public bool HasFirstColumn
        {
            get { return m_hasFirstColumn; }
            set { m_hasFirstColumn = value; }
        }

        public bool HasLastColumn
        {
            get { return m_hasLastColumn; }
            set { m_hasLastColumn = value; }
        }

        public bool HasBandedRows
        {
            get { return m_hasBandedRows; }
            set { m_hasBandedRows = value; }
        }

        public bool HasBandedColumns
        {
            get { return m_hasBandedColumns; }
            set { m_hasBandedColumns = value; }
        }

        private List<TableRowConverter> m_rows = new List<TableRowConverter>();
        /// <summary>
        /// One width per grid column in pixels, in grid order; cells take their initial width from
        /// it by position, and it also serves as the table's column count.
        /// </summary>
        private List<double> m_columnWidthList = new List<double>();

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="element">An OpenXML type Table element</param>
        /// <param name="parent">The converter of the parent element</param>
        public TableConverter(OpenXmlElement element, IPptXObjectConverter parent)
            : base(element, parent)
        {
            // A wrong element type marks the converter invalid so Convert returns at once.
            if (element.GetElementType() != OpenXmlElementType.Table)
            {
                m_valid = false;
                return;
            }
            m_table = (Table)element;
            // Holds the table's own properties; a table with no tblPr gets an empty set, so
            // Convert can read it without a null check.
            m_tableProperties = m_table.GetFirstChild<TableProperties>() ?? new TableProperties();
        }

        /// <summary>
        /// COnverts this element.
        /// </summary>
        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }
            if (m_tableProperties.FirstRow != null)
            {
                m_hasHeader = m_tableProperties.FirstRow.Value;
            }
            if (m_tableProperties.LastRow != null)
            {
                m_hasFooter = m_tableProperties.LastRow.Value;
            }
            if (m_tableProperties.FirstColumn != null)
            {
                m_hasFirstColumn = m_tableProperties.FirstColumn.Value;
            }
            if (m_tableProperties.LastColumn != null)
            {
                m_hasLastColumn = m_tableProperties.LastColumn.Value;
            }
            if (m_tableProperties.BandRow != null)
            {
                m_hasBandedRows = m_tableProperties.BandRow.Value;
            }
            if (m_tableProperties.BandColumn != null)
            {
                m_hasBandedColumns = m_tableProperties.BandColumn.Value;
            }
            // The style id is looked up first as a direct child of the table and then inside the
            // table properties.
            TableStyleId tableStyleId = m_table.GetFirstChild<TableStyleId>();
            if (tableStyleId == null)
            {
                tableStyleId = m_tableProperties.GetFirstChild<TableStyleId>();
            }
            TableStylesPart tableStylesPart = (m_table.Parent).GetTableStylePart();
            ThemePart = (m_table.Parent).GetThemePart();
            TableStyleEntry tableStyleEntry = null;
            if (tableStylesPart != null && tableStyleId != null)
            {
                foreach (OpenXmlElement element in tableStylesPart.TableStyleList)
                {
                    TableStyleEntry entry = (TableStyleEntry)element;
                    // The first entry whose StyleId equals the id text is used.
                    if (entry.StyleId.Value == tableStyleId.InnerText)
                    {
                        tableStyleEntry = entry;
                        break;
                    }
                }
            }

            // Failures of the default resolver are only logged; the entry then stays null and
            // conversion continues without a style.
            try
            {
                if (tableStyleEntry == null)
                {
                    tableStyleEntry = PptxDefaultTableStyleResolver.Instance.GetDefaultStyle(tableStyleId?.InnerText);
                }
            }
            catch
            {
                Logger.Warn("The default table styles file loading failed!");
            }

            if (tableStyleEntry == null)
            {
                Logger.Warn("The table style cannot be resolved, and will be missing in the preview.");
            }

            TableStyleEntry = tableStyleEntry;
            TableGrid tableGrid = m_table.GetFirstChild<TableGrid>();
            foreach (GridColumn col in tableGrid.Elements<GridColumn>())
            {
                // Each grid width is converted from EMU to pixels by dividing by EMU_TO_PX.
                double width = (col.Width).Value / PptXConverterImpl.EMU_TO_PX;
                m_columnWidthList.Add(width);
            }

            int i = 0;
            foreach (TableRow row in m_table.Elements<TableRow>())
            {
                i++;

                // All row converters are created and numbered from 1 before any of them converts,
                // so RowCount already holds the final count when a cell tests for the last row.
                TableRowConverter converter = new TableRowConverter(row, this);
                converter.RowNumber = i;
                converter.Parent = this;
                converter.ContentHandler = ContentHandler;
                m_rows.Add(converter);
            }

            foreach (TableRowConverter converter in m_rows)
            {
                converter.Convert();
            }
        }

        /// <summary>
        /// Writes the element to the file.
        /// </summary>
        /// <param name="xmlWriter">The XML writer to use to write the open document element.</param>
        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("table");
            foreach (double width in m_columnWidthList)
            {
                xmlWriter.WriteStartElement("table-column");
                // Invariant culture keeps a period as the decimal separator whatever the machine's
                // locale.
                xmlWriter.WriteAttributeString("width", width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteStartElement("table-body");
            int start = 0;
            // With a footer, every row but the last goes in the body and the last goes in
            // "table-footer"; with four rows, rows 0 to 2 form the body and row 3 the footer.
            int end = m_hasFooter ? m_rows.Count - 1 : m_rows.Count;
            for (int i = start; i < end; i++)
            {
                m_rows[i].Write(xmlWriter);
            }
            xmlWriter.WriteEndElement();
            if (m_hasFooter)
            {
                xmlWriter.WriteStartElement("table-footer");
                m_rows[end].Write(xmlWriter);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        public TableProperties TableProperties
        {
            get { return m_tableProperties; }
        }

        public List<double> ColumnWidthList
        {
            get { return m_columnWidthList; }
        }

    }
}
