using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using System.Drawing;
using System.Xml;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// This class represets a table row object.
    /// </summary>
    internal class TableRowConverter : PptXObjectConverter
    {
        private TableRow m_row;
        private double m_height;

        internal List<TableCellConverter> Cells
        {
            get { return m_cells; }
        }

        public int RowNumber { get; set; }

        private List<TableCellConverter> m_cells = new List<TableCellConverter>();

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="element">An OpenXML type TableRow element</param>
        /// <param name="parent">The converter of the parent element</param>
        public TableRowConverter(OpenXmlElement element, IPptXObjectConverter parent)
            : base(element, parent)
        {
            if (element.GetElementType() != OpenXmlElementType.TableRow)
            {
                m_valid = false;
                return;
            }
            m_row = (TableRow)element;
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
            // Height is converted from EMU to pixels; a row with no height attribute is assumed
            // never to reach this line.
            m_height = m_row.Height.Value / PptXConverterImpl.EMU_TO_PX;
            int i = 0;
            // Cell numbers start at 1 and count every tc, including merged-away ones, so they
            // match the grid column positions.
            foreach (TableCell cell in m_row.Elements<TableCell>())
            {
                i++;
                // The cell gets the width of the grid column at its position; more cells than grid
                // columns throws here.
                SizeF cellSize = new SizeF((float)(GetParent<TableConverter>().ColumnWidthList[m_cells.Count]), (float)m_height);
                TableCellConverter converter = new TableCellConverter(cell, cellSize, this);
                converter.CellNumber = i;
                converter.Parent = this;
                converter.ContentHandler = ContentHandler;
                m_cells.Add(converter);
            }
            // All cells are built before any is converted, because a spanning cell reads the
            // widths of the cells after it in this row.
            foreach (TableCellConverter converter in m_cells)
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
            if (!m_valid)
            {
                return;
            }
            xmlWriter.WriteStartElement("table-row");
            // Height is written with the invariant number format, like the column
            // widths.
            xmlWriter.WriteAttributeString("height", (m_height).ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (TableCellConverter child in m_cells)
            {
                child.Write(xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }
    }
}
