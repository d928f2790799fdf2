/*
 * Writes a table row as a tr element with its height in pixels, followed by one td per cell not
 * absorbed by an earlier cell. For each cell it builds the style and lets the cell adjust its
 * column span against the parent table's widths and occupancy matrix. It then writes the colspan
 * and any rowspan, marks the covered positions in the matrix, and writes the cell's elements.
 * Parent must be a Table whose Write has already created the matrix and set RowNumber.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class TableRow : HtmlElement
    {
        private int m_rowNumber;
        public int RowNumber
        {
            get
            {
                return m_rowNumber;
            }
            set
            {
                m_rowNumber = value;
            }
        }

        private readonly List<TableCell> m_tableCells = new List<TableCell>();

        public TableRow(Dictionary<string, string> attributes, HtmlElement parent)
            :base(attributes, parent)
        {
            m_height = 0;// default initialization
            if(CheckAttributeKey("height"))
            {
                m_height = HtmlUtils.ParseDouble(attributes["height"]);
            }
        }

        public List<TableCell> TableCells
        {
            get
            {
                return m_tableCells;
            }
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            var row = new HtmlTag("tr");
            row.AddAttribute("style", "height :" + Height + "px;");
            row.StartTag(xmlWriter);
            var parent = Parent as Table;
            // Running column position across the row; AdjustColumnSpan moves it past taken columns
            // and past the cell's span.
            int poz = 0;
            for(int i = 0; i < TableCells.Count; i++)
            {
                TableCell cell = TableCells[i];
                var r = new HtmlTag("td");
                r.AddAttribute("class", "tdPG");

                var style = cell.GetStyle();

                if (cell.RowSpan != 1)
                {
                    r.AddAttribute("rowspan", cell.RowSpan.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // Passing i by reference lets AdjustColumnSpan advance the loop past the empty
                // cells it merges, so those cells get no td of their own.
                cell.AdjustColumnSpan(((Table)Parent).ColumnWidths, ref poz, this, ref i, style, parent.Matrix);


                r.AddAttribute("colspan", cell.ColumnSpan.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // AdjustColumnSpan leaves poz just past the cell's last column, so the cell starts
                // ColumnSpan columns before it.
                parent.TagCells(poz - cell.ColumnSpan, cell.RowSpan, cell.ColumnSpan);
                 r.AddAttribute("style", style.ToString());

                r.StartTag(xmlWriter);
                foreach (HtmlElement el in cell.Elements)
                {
                    try
                    {
                        // A failing element is reported and skipped, so the remaining elements and
                        // the closing td are still written.
                        el.Write(xmlWriter, hctx);
                    }
                    catch (Exception except)
                    {
                        ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (TableRow)", except));
                    }
                }
                r.EndTag(xmlWriter);
            }
            row.EndTag(xmlWriter);
        }
    }
}
