/*
 * Converts one DrawingML table cell into a "table-cell" element whose content is laid out in the
 * cell's own area. Before its content is converted, Convert collects the table-style parts that
 * apply to this cell from its position and the table's flags. GetFill and GetBorder then take the
 * last matching fill or border from that list, so later parts win. Cells continuing a merge are
 * skipped in both Convert and Write. A cell with a grid span is widened by the widths of the cells
 * it covers. The cell relies on its parent being a TableRowConverter inside a TableConverter, and
 * reads row numbers, column counts and style flags from them.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// This class represets a table cell object.
    /// </summary>
    internal class TableCellConverter : PptXObjectConverter
    {
        private TableCell m_cell;
        private PptXTableCellProperties m_cellProperties;
        private TextBodyConverter m_cellContent;
        /// <summary>
        /// A span of 1 means the cell covers only its own row or column; Write emits a span
        /// attribute only for values above 1.
        /// </summary>
        private int m_rowSpan = 1;
        private int m_colSpan = 1;
        private SizeF m_cellSize = new Size();
        /// <summary>
        /// These keep the size passed to the constructor, so they stay unchanged after
        /// UpdateCellWidth widens a spanning cell.
        /// </summary>
        public double m_cellSafeCheckHeight;
        public double m_cellSafeCheckWidth;

        /// <summary>
        /// 1-based position of the cell within its row, set by the row converter before Convert
        /// runs; the banding, edge and width logic below all assume it starts at 1.
        /// </summary>
        public int CellNumber { get; set; }
        /// <summary>
        /// Filled in order from the whole table to the corner cells; GetFill and GetBorder let a
        /// later entry override an earlier one, so this order sets precedence.
        /// </summary>
        private List<TablePartStyleType> m_conditionalStyles = new List<TablePartStyleType>();
        public List<TablePartStyleType> ConditionalStyles
        {
            get { return m_conditionalStyles; }
        }

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="element">An OpenXML type TableCell element</param>
        /// <param name="parent">The converter of the parent element</param>
        public TableCellConverter(OpenXmlElement element, SizeF size, IPptXObjectConverter parent)
            : base(element, parent)
        {
            // A wrong element type leaves m_cell null and marks the converter invalid, so Convert
            // and Write return at once.
            if (element.GetElementType() != OpenXmlElementType.TableCell)
            {
                m_valid = false;
                return;
            }
            m_cell = (TableCell)element;
            m_cellSize = size;
            m_cellSafeCheckHeight = m_cellSize.Height;
            m_cellSafeCheckWidth = m_cellSize.Width;
        }

        public PptXTableCellProperties CellProperties
        {
            get { return m_cellProperties; }
        }

        /// <summary>
        /// Row and column numbers here are 1-based, and the column count comes from the table grid
        /// rather than from this row's cell elements. When the table has no resolved style entry,
        /// the list stays empty and the cell gets no style fill or border.
        /// </summary>
        private void UpdateConditionalStyles()
        {
            TableRowConverter rowConverter = this.Parent as TableRowConverter;
            TableConverter tableConverter = rowConverter.Parent as TableConverter;
            if (tableConverter == null ||
                tableConverter.TableStyleEntry == null)
            {
                return;
            }
            if (tableConverter.TableStyleEntry.WholeTable != null)
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.WholeTable);
            }

            int rowNumber = rowConverter.RowNumber,
                colNumber = CellNumber,
                rowCount = tableConverter.RowCount,
                colCount = tableConverter.ColumnWidthList.Count;
            // Band rows
            if (tableConverter.HasBandedRows)
            {
                // Header and footer rows never take a band. With a header, even rows take Band1,
                // so row 2 is Band1 and row 3 is Band2; without a header, row 1 is Band1.
                if (!(rowNumber == 1 && tableConverter.HasHeader) &&
                    !(rowNumber == rowCount && tableConverter.HasFooter))
                {
                    if (tableConverter.HasHeader ? (rowNumber % 2) == 0 : (rowNumber % 2) == 1)
                    {
                        ApplyConditionalStyle(tableConverter.TableStyleEntry.Band1Horizontal);
                    }
                    else
                    {
                        ApplyConditionalStyle(tableConverter.TableStyleEntry.Band2Horizontal);
                    }
                }
            }
            // Band columns
            if (tableConverter.HasBandedColumns)
            {
                // Columns band the same way as rows: with a first-column flag, column 2 is Band1
                // and column 3 is Band2; without it, column 1 is Band1.
                if (!(colNumber == 1 && tableConverter.HasFirstColumn) &&
                    !(colNumber == colCount && tableConverter.HasLastColumn))
                {
                    if (tableConverter.HasFirstColumn ? (colNumber % 2) == 0 : (colNumber % 2) == 1)
                    {
                        ApplyConditionalStyle(tableConverter.TableStyleEntry.Band1Vertical);
                    }
                    else
                    {
                        ApplyConditionalStyle(tableConverter.TableStyleEntry.Band2Vertical);
                    }
                }
            }
            // First column
            if (tableConverter.HasFirstColumn && (colNumber == 1))
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.FirstColumn);
            }
            // Last column
            if (tableConverter.HasLastColumn &&
                !(colNumber == 1) && (colNumber == colCount))
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.LastColumn);

            }
            // First row
            if (tableConverter.HasHeader && (rowNumber == 1))
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.FirstRow);
            }
            // Last row
            if (tableConverter.HasFooter &&
                !(rowNumber == 1) && (rowNumber == rowCount))
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.LastRow);
            }
            // Northwest Cell
            if (tableConverter.HasHeader && tableConverter.HasFirstColumn &&
                rowNumber == 1 && colNumber == 1)
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.NorthwestCell);
            }
            // Northeast Cell
            if (tableConverter.HasHeader && tableConverter.HasLastColumn &&
                rowNumber == 1 && colNumber == colCount)
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.NortheastCell);
            }
            // Southwest Cell
            if (tableConverter.HasFooter && tableConverter.HasFirstColumn &&
                rowNumber == rowCount && colNumber == 1)
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.SouthwestCell);
            }
            // Southeast Cell
            if (tableConverter.HasFooter && tableConverter.HasLastColumn &&
                rowNumber == rowCount && colNumber == colCount)
            {
                ApplyConditionalStyle(tableConverter.TableStyleEntry.SoutheastCell);
            }
        }

        /// <summary>
        /// Parts the style does not define are left out, so the list holds only parts that exist.
        /// </summary>
        private void ApplyConditionalStyle(TablePartStyleType conditionalStyle)
        {
            if (conditionalStyle == null)
            {
                return;
            }
            m_conditionalStyles.Add(conditionalStyle);
        }

        /// <summary>
        /// COnverts this element.
        /// </summary>
        public override void Convert()
        {
            // A cell that continues a horizontal or vertical merge produces nothing; the cell that
            // starts the merge carries the span instead. Write checks the same condition, so it
            // never reaches the properties left null here.
            if (!m_valid ||
                (m_cell.HorizontalMerge != null && m_cell.HorizontalMerge.Value) ||
                (m_cell.VerticalMerge != null && m_cell.VerticalMerge.Value))
            {
                return;
            }
            // The style list is built before the properties object, which is given this converter,
            // is created.
            UpdateConditionalStyles();
            m_cellProperties = new PptXTableCellProperties(this);
            m_cellProperties.UpdateProperties(m_cell.TableCellProperties, this);
            if (m_cell.RowSpan != null && m_cell.RowSpan.HasValue)
            {
                m_rowSpan = m_cell.RowSpan.Value;
            }
            if (m_cell.GridSpan != null && m_cell.GridSpan.HasValue)
            {
                m_colSpan = m_cell.GridSpan.Value;
                // The width must grow before the content's layout area is set below, because that
                // area takes the widened size.
                UpdateCellWidth();
            }
            m_cellContent = new TextBodyConverter(m_cell.TextBody, true, this);
            m_cellContent.LayoutArea = new LayoutArea(0, 0, m_cellSize.Width, m_cellSize.Height, 0);
            m_cellContent.Parent = this;
            m_cellContent.ContentHandler = ContentHandler;
            m_cellContent.Convert();
            // Runs after Convert so the cell's anchor settings are applied to content that already
            // exists.
            m_cellContent.ForceCellAlignmentAnchors(m_cellProperties.Anchor, m_cellProperties.AnchorCenter);
        }

        /// <summary>
        /// Writes the element to the file.
        /// </summary>
        /// <param name="xmlWriter">The XML writer to use to write the open document element.</param>
        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid ||
                (m_cell.HorizontalMerge != null && m_cell.HorizontalMerge.Value) ||
                (m_cell.VerticalMerge != null && m_cell.VerticalMerge.Value))
            {
                return;
            }
            xmlWriter.WriteStartElement("table-cell");
            m_cellProperties.WriteProperties(xmlWriter, this);
            // Span attributes must come after WriteStartElement and before the content, because
            // XmlWriter cannot add attributes once child content has been written.
            if (m_rowSpan > 1)
            {
                xmlWriter.WriteAttributeString("rowspan", m_rowSpan.ToString());
            }
            if (m_colSpan > 1)
            {
                xmlWriter.WriteAttributeString("columnspan", m_colSpan.ToString());
            }
            m_cellContent.Write(xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Returns a FillProperties or FillReference, or null when no collected part defines a cell
        /// fill. Within one part, explicit fill properties are preferred over a fill reference.
        /// Across parts, the last one with a fill wins.
        /// </summary>
        public object GetFill()
        {
            object fill = null;

            foreach (TablePartStyleType style in m_conditionalStyles)
            {
                if (style.TableCellStyle != null)
                {
                    FillProperties cellFillProperties = style.TableCellStyle.GetFirstChild<FillProperties>();
                    if (cellFillProperties != null)
                    {
                        fill = cellFillProperties;
                    }
                    else
                    {
                        FillReference cellFillReference = style.TableCellStyle.GetFirstChild<FillReference>();
                        if (cellFillReference != null)
                        {
                            fill = cellFillReference;
                        }
                    }
                }
            }
            return fill;
        }

        // Returns hex rgb color format
        public string RGBColor(byte alpha, byte red, byte green, byte blue)
        {
            // Each byte becomes two lowercase hex digits in the order alpha, red, green, blue, so
            // the result always has eight characters; for example (255, 0, 128, 10) gives
            // "ff00800a".
            return (alpha.ToString("x").Length == 1 ? ("0" + alpha.ToString("x")) : alpha.ToString("x"))
                + (red.ToString("x").Length == 1 ? ("0" + red.ToString("x")) : red.ToString("x"))
                + (green.ToString("x").Length == 1 ? ("0" + green.ToString("x")) : green.ToString("x"))
                + (blue.ToString("x").Length == 1 ? ("0" + blue.ToString("x")) : blue.ToString("x"));
        }

        /// <summary>
        /// The side must be "top", "bottom", "left" or "right". Across parts the last match wins,
        /// and within one part a line reference replaces an outline when both are present. The
        /// result is null when no part sets that side.
        /// </summary>
        public object GetBorder(string side)
        {
            object border = null;

            foreach (TablePartStyleType style in m_conditionalStyles)
            {
                ThemeableLineStyleType cellLineStyle = GetCellBorderLineStyle(side, style);

                if (cellLineStyle != null)
                {
                    if (cellLineStyle.Outline != null)
                    {
                        border = cellLineStyle.Outline;
                    }
                    if (cellLineStyle.LineReference != null)
                    {
                        border = cellLineStyle.LineReference;
                    }
                }
            }
            return border;
        }

        private void UpdateCellWidth()
        {
            IPptXObjectConverter parent = this.Parent;
            if (parent == null || !(parent is TableRowConverter))
            {
                return;
            }
            List<TableCellConverter> cells = (parent as TableRowConverter).Cells;
            int colCount = cells.Count();
            // CellNumber is 1-based, so cells[CellNumber] is the next cell and the loop adds the
            // widths of the span-1 following cells, stopping at the end of the row. For example,
            // cell 2 with a span of 3 in a five-cell row adds cells[2] and cells[3]. Those cells
            // convert later, so their widths are still the grid widths they were built with.
            for (int i = CellNumber;
                i < colCount && i < CellNumber + (m_cell.GridSpan.Value - 1);
                i++)
            {
                m_cellSize.Width += cells[i].m_cellSize.Width;
            }
        }

        /// <summary>
        /// Chooses between a part's outer border and its inside border for the requested side. The
        /// choice depends on whether the cell sits on the table's edge in the directions that part
        /// covers.
        /// </summary>
        private ThemeableLineStyleType GetCellBorderLineStyle(string side, TablePartStyleType style)
        {
            if (style.TableCellStyle == null ||
                style.TableCellStyle.TableCellBorders == null)
            {
                return null;
            }
            TableCellBorders borders = style.TableCellStyle.TableCellBorders;
            // A flag that is not recomputed stays true. A row part such as FirstRow therefore
            // always uses its outer top and bottom borders, and a corner part uses all four outer
            // borders.
            bool isFirstRow = true, isLastRow = true, isFirstCol = true, isLastCol = true;
            TableRowConverter rowConverter = this.Parent as TableRowConverter;
            TableConverter tableConverter = rowConverter.Parent as TableConverter;

            // These parts span several rows, so top and bottom depend on the cell's row; for
            // example, a row 2 cell in a three-row table uses InsideHorizontalBorder on both
            // sides.
            if (style is WholeTable || style is FirstColumn || style is LastColumn ||
                style is Band1Vertical || style is Band2Vertical)
            {
                isFirstRow = rowConverter.RowNumber == 1;
                isLastRow = rowConverter.RowNumber == tableConverter.RowCount;
            }
            // These parts span several columns, so left and right depend on the cell's column; the
            // last column is compared with the grid column count.
            if (style is WholeTable || style is FirstRow || style is LastRow ||
                style is Band1Horizontal || style is Band2Horizontal)
            {
                isFirstCol = CellNumber == 1;
                isLastCol = CellNumber == tableConverter.ColumnWidthList.Count;
            }
            if (side == "top")
            {
                if (isFirstRow) { return borders.TopBorder; }
                return borders.InsideHorizontalBorder;
            }
            if (side == "bottom")
            {
                if (isLastRow) { return borders.BottomBorder; }
                return borders.InsideHorizontalBorder;
            }
            if (side == "left")
            {
                if (isFirstCol) { return borders.LeftBorder; }
                return borders.InsideVerticalBorder;
            }
            if (side == "right")
            {
                if (isLastCol) { return borders.RightBorder; }
                return borders.InsideVerticalBorder;
            }
            return null;
        }

        /// <summary>
        /// Copies the child elements into the cell properties created by Convert, so it must run
        /// after Convert.
        /// </summary>
        public void AppendCellProperties(EndParagraphRunProperties properties)
        {
            foreach (var child in properties.ChildElements)
            {
                m_cellProperties.Children.Add(child);
            }
        }
    }
}
