/*
 * Holds a table cell's content elements, spans and style, plus BorderInfo, a plain pair of color
 * and width. Cells write nothing themselves: the row writing them calls GetStyle and
 * AdjustColumnSpan, then writes the cell's elements. AdjustColumnSpan first skips columns already
 * taken in the table's occupancy matrix. It may then widen a single-row cell across following
 * empty cells so its widest paragraph fits, adding overflow:hidden where it cannot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class BorderInfo
    {
        public string Color;
        public double Width;
    }

    public class TableCell : HtmlElement
    {
        private readonly List<HtmlElement> m_elements = new List<HtmlElement>();
        private readonly int m_rowSpan = 1;
        /// <summary>
        /// Not readonly, because AdjustColumnSpan grows it when the cell absorbs empty neighbouring
        /// cells.
        /// </summary>
        private int m_columnSpan = 1;
        private readonly bool m_wrap;

        public TableCell(Dictionary<string, string> attributes, HtmlElement parent)
            : base(attributes, parent)
        {
            if(CheckAttributeKey("rowspan"))
            {
                m_rowSpan = HtmlUtils.ParseInt(GetAttributeValue("rowspan"));
            }
            if(CheckAttributeKey("columnspan"))
            {
                m_columnSpan = HtmlUtils.ParseInt(GetAttributeValue("columnspan"));
            }
            if(CheckAttributeKey("wrap") && GetAttributeValue("wrap") == "true")
            {
                m_wrap = true;
            }
        }

        public int RowSpan
        {
            get { return m_rowSpan; }
        }

        public int ColumnSpan
        {
            get { return m_columnSpan; }
        }

        public bool Wrap
        {
            get { return m_wrap; }
        }


        public List<HtmlElement> Elements
        {
            get
            {
                return m_elements;
            }
        }

        public StringBuilder GetStyle()
        {
            var sb = new StringBuilder();
            if (CheckAttributeKey("wrap") && GetAttributeValue("wrap") == "true")
            {
                sb.Append("word-wrap:normal;");
            }
            if (CheckAttributeKey("fill"))
            {
                sb.AppendFormat("background-color : {0} ; ", ColorHelper.GetGuaranteedRGBAFunctionColorString(GetAttributeValue("fill")));
            }
            if (CheckAttributeKey("align"))
            {
                sb.AppendFormat("display:table-cell; vertical-align:{0};",
                    GetAttributeValue("align") == "center" ? "middle" : GetAttributeValue("align"));
            }
            else
            {
                sb.Append("vertical-align : top ;");
            }
            sb.Append(BorderInfoToString());
            if (CheckAttributeKey("padding"))
            {
                var paddings = GetAttributeValue("padding").Split(',');
                // A comma list such as "1, 2,3,4" becomes "padding:1px 2px 3px 4px;".
                var cssPaddings = string.Join(" ", paddings.Select(x => x.Trim() + "px").ToArray());
                sb.AppendFormat("padding:{0};", cssPaddings);
            }
            return sb;
        }

        /// <summary>
        /// poz is the cell's index in row.TableCells. Each empty neighbour that is absorbed
        /// advances it, so the caller's loop writes no td for that neighbour.
        /// </summary>
        public void AdjustColumnSpan(List<double> columnWidths, ref int cellNumber, TableRow row, ref int poz, StringBuilder style, int[,] matrix)
        {
            double width = 0;
            int init = cellNumber;
            // Steps right past columns already marked taken by cells spanning down from earlier
            // rows.
            while (matrix[row.RowNumber, cellNumber] != 0)
            {
                init++;
                cellNumber++;
            }

            // Sums the widths of the columns the cell spans. For example, a span of 2 from column
            // 1 with widths 50, 40 and 30 gives 70 and leaves cellNumber at 3.
            for (int i = 0; i < ColumnSpan; i++)
            {
                width += columnWidths[cellNumber];
                cellNumber++;
            }

            bool containsElements = false;
            double maxWidth = GetMaxWidth();
            int rowCount = row.TableCells.Count();

            // A single-row cell narrower than its widest paragraph absorbs following cells while
            // they are empty, until its width exceeds the paragraph. A cell with content stops the
            // growth and clips the overflow. Example: with a max width of 100 and an own width of
            // 60, an empty next cell 50 wide is absorbed, giving 110 and ending the loop.
            // Multi-row cells never grow and are clipped when too narrow.
            if (width < maxWidth && RowSpan == 1)
            {
                for (int i = poz + 1; i < rowCount; i++)
                {
                    if (row.TableCells[i].Elements.Any() == false)
                    {
                        m_columnSpan += row.TableCells[i].ColumnSpan;
                        poz++;

                        for (int j = 1; j <= row.TableCells[i].ColumnSpan; j++)
                        {
                            width += columnWidths[cellNumber];
                            cellNumber++;
                        }
                    }
                    else
                    {
                        containsElements = true;
                        break;
                    }
                    if (width > maxWidth)
                    {
                        break;
                    }
                }
                if (containsElements == true)
                {
                    style.AppendFormat("overflow:hidden;");
                }
            }
            else if (width < maxWidth)
            {
                style.AppendFormat("overflow:hidden;");
            }

        }

        public double GetMaxWidth()
        {
            // The appended 0 makes the result 0 when the cell holds no paragraphs, instead of Max
            // failing on an empty sequence.
            return Elements.OfType<Paragraph>().Select(element => element.Width).Concat(new[] {0d}).Max();
        }

        /// <summary>
        /// Left empty, because TableRow writes the cell's markup and contents.
        /// </summary>
        public override void Write(System.Xml.XmlWriter xmlWriter, HtmlRenderingContext hctx)
        { 
        }
    }
}
