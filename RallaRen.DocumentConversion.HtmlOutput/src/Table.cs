/*
 * Writes a table as an HTML table element. Its first row is a set of empty cells that fix minimum
 * column widths, and the data rows follow in order. While writing, the table keeps an occupancy
 * matrix of rows by columns. Rows read that matrix and fill it through TagCells, so later rows
 * skip columns already covered by a cell spanning down from an earlier row. The current row number
 * is shared state, advanced after each row is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using RallaRen;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class Table : HtmlElement
    {
        private int m_rowNumber;
        /// <summary>
        /// Created in Write with one spare row and one spare column beyond the row and column
        /// counts, and null before Write runs. A value of 1 marks a position taken by a cell
        /// already written.
        /// </summary>
        private int[,] m_matrix;

        public int[,] Matrix
        {
            get { return m_matrix; }
        }

        private readonly List<double> m_columnWidths = new List<double>();
        private readonly List<TableRow> m_tableRows = new List<TableRow>();

        public Table(Dictionary<string, string> attributes, HtmlElement parent)
            :base(attributes,parent)
        {

        }

        public List<double> ColumnWidths
        {
            get
            {
                return m_columnWidths;
            }
        }

        public List<TableRow> TableRows
        {
            get
            {
                return m_tableRows;
            }
        }

        private void WriteTableWidths(XmlWriter xmlWriter)
        {
            var row = new HtmlTag("tr");
            row.StartTag(xmlWriter);
            foreach(var width in ColumnWidths)
            {
                var cell = new HtmlTag("td");
                cell.AddAttribute("style", string.Format(CultureInfo.InvariantCulture, "min-width:{0}px;", width));
                cell.StartTag(xmlWriter);
                cell.EndTag(xmlWriter);
            }
            row.EndTag(xmlWriter);
        }

        /// <summary>
        /// Marks rowSpan rows from the current row and columnSpan columns from cellNumber as taken,
        /// clipping at the matrix edges. For example, current row 0, cellNumber 2, rowSpan 2 and
        /// columnSpan 1 mark [0,2] and [1,2].
        /// </summary>
        public void TagCells(int cellNumber, int rowSpan, int columnSpan)
        {
            for (int j = m_rowNumber; j < m_rowNumber + rowSpan; j++)
            {
                if (j < m_matrix.GetLength(0))
                {
                    for (int k = cellNumber; k < cellNumber + columnSpan; k++)
                    {
                        if (k < m_matrix.GetLength(1))
                        {
                            m_matrix[j, k] = 1;
                        }
                    }
                }
            }
        }

        private string GetStyle()
        {
            var sb = new StringBuilder();
            if (CheckAttributeKey("background"))
            {
                sb.AppendFormat("background-color : {0} ; ", ColorHelper.GetGuaranteedRGBAFunctionColorString(GetAttributeValue("background")));
            }
            if(CheckAttributeKey("margin-top"))
            {
                // Parsed with the invariant culture, like the parsing used elsewhere.
                float marginTop = Convert.ToSingle(GetAttributeValue("margin-top"), CultureInfo.InvariantCulture);
                sb.AppendFormat(CultureInfo.InvariantCulture, "margin-top:{0}px;", marginTop);
            }
            sb.Append(BorderInfoToString());
            sb.Append(MarginInfoToString(0));
            return sb.ToString();
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            var table = new HtmlTag("table");
            table.AddAttribute("class", "tablePG");
            table.AddAttribute("cellpadding", "0");
            string tableStyle = GetStyle();
            if(!string.IsNullOrEmpty(tableStyle))
            {
                table.AddAttribute("style", tableStyle.ToString());
            }
            table.StartTag(xmlWriter);
            WriteTableWidths(xmlWriter);

            // Built before the rows are written, because each row reads and marks it while placing
            // its cells.
            m_matrix = new int[m_tableRows.Count + 1, m_columnWidths.Count + 1];

            foreach (TableRow row in TableRows)
            {
                // A failing row is reported and skipped. Its number is not advanced, and the table
                // element is still closed.
                try
                {
                    row.RowNumber = m_rowNumber;
                    row.Write(xmlWriter, hctx);
                    m_rowNumber++;
                }
                catch (Exception except)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (Table)", except));
                }
            }

            table.EndTag(xmlWriter);
        }
    }
}
