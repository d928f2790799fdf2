/*
 * Turns one chart substream of a BIFF workbook into a DrawingML chartSpace in three steps. The
 * constructor copies every record, as id and body, up to the EOF that matches the opening BOF.
 * Parse walks those records once, using Begin/End nesting to tell whether a record belongs to a
 * series or to a text block, and collects the chart type and flags, series names, range
 * references, cached point values, title, legend and gridlines. ApplyMapping writes all of these
 * out. XlsDocument should be set before Parse, which uses it for sheet names; ApplyMapping uses it
 * again to read cells when a series has no cached values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// A chart substream of a workbook ([MS-XLS] 2.1.7.20.1, BOF of type chart up to its EOF).
    /// The constructor takes in the whole substream, leaving the reader after its EOF; Parse reads
    /// the chart type, series, their ranges, cached values, title and legend; ApplyMapping writes
    /// the chart as a DrawingML c:chartSpace.
    /// </summary>
    public class ChartElement
    {
        private const string C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";

        // Record types of the chart substream ([MS-XLS] 2.3).
        private const ushort BOF = 0x0809, EOF = 0x000A, Blank = 0x0201, Number = 0x0203, Label = 0x0204,
            Series = 0x1003, SeriesText = 0x100D, Legend = 0x1015, Bar = 0x1017, Line = 0x1018, Pie = 0x1019,
            Area = 0x101A, Scatter = 0x101B, Text = 0x1025, ObjectLink = 0x1027, Begin = 0x1033, End = 0x1034,
            Axis = 0x101D, AxisLine = 0x1021, Radar = 0x103E, RadarArea = 0x1040, BRAI = 0x1051, SIIndex = 0x1065;

        /// <summary>
        /// Raw records in stream order, the BOF body first; Parse reads only this list, so it can
        /// run after the reader has moved on.
        /// </summary>
        private readonly List<KeyValuePair<ushort, byte[]>> m_records = new List<KeyValuePair<ushort, byte[]>>();
        private readonly List<ChartSeries> m_series = new List<ChartSeries>();
        /// <summary>
        /// Replaced, not cleared, by each Parse, so a list obtained earlier through
        /// CellReferenceList keeps the old references.
        /// </summary>
        private List<CellReference> m_cellReferences = new List<CellReference>();
        /// <summary>
        /// Record id of the first chart-type record met, or 0 when there is none; ApplyMapping
        /// writes a bar chart for 0.
        /// </summary>
        private ushort m_chartType;
        /// <summary>
        /// Raw flag word of that record; its bits mean different things for Bar than for Line and
        /// Area, as ApplyMapping reads them.
        /// </summary>
        private ushort m_typeFlags;
        /// <summary>
        /// Doughnut hole size from a Pie record; when it is above zero, the pie is written as a
        /// doughnut with this holeSize.
        /// </summary>
        private ushort m_pcDonut;
        private string m_title;
        private bool m_hasLegend;
        // Major gridlines of the category (0) and value (1) axes.
        private readonly bool[] m_gridlines = new bool[2];

        public ChartElement(InternalFileReader reader, BiffRecordId id, ushort length)
        {
            // The reader stands at the body of the chart's BOF record.
            m_records.Add(new KeyValuePair<ushort, byte[]>((ushort)id, reader.ReadBytes(length)));
            // Starts at 1 for the BOF already read; a nested BOF raises it so that its own EOF
            // does not end this substream. Example: BOF, BOF, EOF, EOF takes depth through 1, 2,
            // 1, 0 and stops after the last EOF. The loop also stops when fewer than 4 bytes are
            // left for a record header.
            int depth = 1;
            while (depth > 0 && reader.BaseStream.Position + 4 <= reader.BaseStream.Length)
            {
                ushort recordId = reader.ReadUInt16();
                ushort recordLength = reader.ReadUInt16();
                m_records.Add(new KeyValuePair<ushort, byte[]>(recordId, reader.ReadBytes(recordLength)));
                if (recordId == BOF)
                    depth++;
                else if (recordId == EOF)
                    depth--;
            }
        }

        /// <summary>The workbook that resolves sheet names and referenced cells; set before Parse.</summary>
        public IXlsDocument XlsDocument { get; set; }

        /// <summary>The sheet ranges the series take their names, categories and values from.</summary>
        public List<CellReference> CellReferenceList
        {
            get { return m_cellReferences; }
        }

        public void Parse()
        {
            m_series.Clear();
            m_cellReferences = new List<CellReference>();
            ChartSeries current = null;
            // depth counts open Begin blocks; seriesDepth and textDepth hold the depth at which
            // the current Series or Text record appeared, or -1 outside one; cacheKind is the last
            // SIIndex kind; axis is the type of the last Axis record.
            int depth = 0, seriesDepth = -1, textDepth = -1, cacheKind = 0, axis = -1;
            string pendingText = null;
            ushort pendingLink = 0;
            foreach (KeyValuePair<ushort, byte[]> record in m_records)
            {
                byte[] data = record.Value;
                switch (record.Key)
                {
                    case Begin:
                        depth++;
                        break;
                    case End:
                        depth--;
                        // Depth is back at the level of the Series record, so that record's
                        // Begin/End block is closed. Example: Series at depth 1, Begin to 2, End
                        // back to 1 leaves the series.
                        if (depth == seriesDepth)
                            seriesDepth = -1;
                        if (depth == textDepth)
                        {
                            // Only a Text block whose ObjectLink target is 1, the chart title,
                            // sets m_title; the text of any other block is dropped.
                            if (pendingLink == 1 && pendingText != null)
                                m_title = pendingText;
                            textDepth = -1;
                        }
                        break;
                    case Series:
                        // The position in m_series is the series number that cached Number and
                        // Label records refer to.
                        current = new ChartSeries();
                        m_series.Add(current);
                        seriesDepth = depth;
                        break;
                    case Text:
                        textDepth = depth;
                        // Reset so that a previous Text block's string or link cannot carry over
                        // to this one.
                        pendingText = null;
                        pendingLink = 0;
                        break;
                    case ObjectLink:
                        pendingLink = BitConverter.ToUInt16(data, 0);
                        break;
                    case SeriesText:
                        {
                            // The body holds a 2-byte id and a 1-byte character count, followed by
                            // the flags byte and the characters that ReadChars reads.
                            int pos = 3;
                            string text = ReadChars(data, ref pos, data[2]);
                            // Inside a Text block the string is a candidate title; otherwise,
                            // inside a series, it is the series name.
                            if (textDepth >= 0)
                                pendingText = text;
                            else if (seriesDepth >= 0 && current != null)
                                current.Name = text;
                            break;
                        }
                    case BRAI:
                        // Only ranges of the series itself count, not those of a Text block nested
                        // in it. data[0] says what the range feeds: 0 name, 1 values, 2
                        // categories; any other id is still added to CellReferenceList but to no
                        // series field.
                        if (seriesDepth >= 0 && textDepth < 0 && current != null)
                        {
                            CellReference reference = ReadReference(data);
                            if (reference != null)
                            {
                                m_cellReferences.Add(reference);
                                switch (data[0])
                                {
                                    case 0: current.NameReference = reference; break;
                                    case 1: current.ValuesReference = reference; break;
                                    case 2: current.CategoriesReference = reference; break;
                                }
                            }
                        }
                        break;
                    case Bar:
                    case Line:
                    case Pie:
                    case Area:
                    case Scatter:
                    case Radar:
                    case RadarArea:
                        // The first chart-type record wins; later ones, such as a second chart
                        // group, change neither type nor flags.
                        if (m_chartType == 0)
                        {
                            m_chartType = record.Key;
                            // Bar keeps its flags after two 2-byte fields, at offset 4; Line and
                            // Area keep them at offset 0; other types get no flags.
                            m_typeFlags = record.Key == Bar ? BitConverter.ToUInt16(data, 4)
                                : record.Key == Line || record.Key == Area ? BitConverter.ToUInt16(data, 0) : (ushort)0;
                            // Offset 2 follows the pie's 2-byte start angle.
                            if (record.Key == Pie)
                                m_pcDonut = BitConverter.ToUInt16(data, 2);
                        }
                        break;
                    case Axis:
                        // Type 0 is the category axis and 1 the value axis; any other value falls
                        // outside m_gridlines and is ignored by AxisLine.
                        axis = BitConverter.ToUInt16(data, 0);
                        break;
                    case AxisLine:
                        // AxisLine id 1: the axis shows major gridlines.
                        if (BitConverter.ToUInt16(data, 0) == 1 && axis >= 0 && axis < 2)
                            m_gridlines[axis] = true;
                        break;
                    case Legend:
                        m_hasLegend = true;
                        break;
                    case SIIndex:
                        // Sets where the following Number and Label records go: 1 to values, 2 to
                        // categories; any other kind drops them.
                        cacheKind = BitConverter.ToUInt16(data, 0);
                        break;
                    case Number:
                    case Label:
                        {
                            // Cached point values: rw is the point, col the series.
                            int point = BitConverter.ToUInt16(data, 0);
                            int series = BitConverter.ToUInt16(data, 2);
                            string value;
                            if (record.Key == Number)
                            {
                                // The value at offset 6 follows rw, col and a 2-byte format index.
                                // "R" with the invariant culture keeps the full value with a dot
                                // separator, e.g. 2.5 stays "2.5".
                                value = BitConverter.ToDouble(data, 6).ToString("R", CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                // A Label holds a 2-byte character count at offset 6, then the
                                // flags byte at 8.
                                int pos = 8;
                                value = ReadChars(data, ref pos, BitConverter.ToUInt16(data, 6));
                            }
                            // Records for a series number that was not parsed are dropped; a
                            // repeated point overwrites the earlier value.
                            if (series < m_series.Count && (cacheKind == 1 || cacheKind == 2))
                            {
                                SortedDictionary<int, string> cache = cacheKind == 1 ? m_series[series].CachedValues : m_series[series].CachedCategories;
                                cache[point] = value;
                                // A single text label among the categories makes the whole
                                // category set a string cache.
                                if (cacheKind == 2 && record.Key == Label)
                                    m_series[series].TextCategories = true;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Writes the chart as a c:chartSpace element and flushes the writer.
        /// </summary>
        public void ApplyMapping(XmlWriter writer)
        {
            // Both ids are drawn even for a pie, which writes no axes.
            uint catAxis = ChartAxisId.ChartFormatIdInstance.Next();
            uint valAxis = ChartAxisId.ChartFormatIdInstance.Next();
            bool hasAxes = m_chartType != Pie;
            writer.WriteStartElement("c", "chartSpace", C);
            writer.WriteAttributeString("xmlns", "a", null, A);
            writer.WriteStartElement("chart", C);
            if (!string.IsNullOrEmpty(m_title))
            {
                writer.WriteStartElement("title", C);
                writer.WriteStartElement("tx", C);
                writer.WriteStartElement("rich", C);
                writer.WriteElementString("bodyPr", A, string.Empty);
                writer.WriteStartElement("p", A);
                writer.WriteStartElement("r", A);
                writer.WriteElementString("t", A, m_title);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                WriteVal(writer, "overlay", "0");
                writer.WriteEndElement();
            }
            // Set to "1" when there is no title, so a reader does not add a default one.
            WriteVal(writer, "autoTitleDeleted", string.IsNullOrEmpty(m_title) ? "1" : "0");
            writer.WriteStartElement("plotArea", C);
            writer.WriteElementString("layout", C, string.Empty);

            // Worked example: Bar flags 0x0006 set stacked (0x2) and percent (0x4), giving
            // "percentStacked"; Line flags 0x0001 give "stacked"; flags of 0 give "clustered" for
            // Bar and "standard" otherwise.
            bool stacked = (m_chartType == Bar ? m_typeFlags & 0x2 : m_typeFlags & 0x1) != 0;
            bool percent = (m_chartType == Bar ? m_typeFlags & 0x4 : m_typeFlags & 0x2) != 0;
            string grouping = percent ? "percentStacked" : stacked ? "stacked" : m_chartType == Bar ? "clustered" : "standard";
            switch (m_chartType)
            {
                case Line:
                    writer.WriteStartElement("lineChart", C);
                    WriteVal(writer, "grouping", grouping);
                    break;
                case Area:
                    writer.WriteStartElement("areaChart", C);
                    WriteVal(writer, "grouping", grouping);
                    break;
                case Pie:
                    writer.WriteStartElement(m_pcDonut > 0 ? "doughnutChart" : "pieChart", C);
                    WriteVal(writer, "varyColors", "1");
                    break;
                case Scatter:
                    writer.WriteStartElement("scatterChart", C);
                    WriteVal(writer, "scatterStyle", "lineMarker");
                    break;
                case Radar:
                case RadarArea:
                    writer.WriteStartElement("radarChart", C);
                    WriteVal(writer, "radarStyle", m_chartType == Radar ? "marker" : "filled");
                    break;
                // Covers Bar, and also a chart that had no chart-type record.
                default:
                    writer.WriteStartElement("barChart", C);
                    // Bit 0 of the Bar flags turns the bars horizontal.
                    WriteVal(writer, "barDir", (m_typeFlags & 0x1) != 0 ? "bar" : "col");
                    WriteVal(writer, "grouping", grouping);
                    break;
            }
            foreach (ChartSeries series in m_series)
            {
                // idx and order share one value taken from ChartFormatId.
                string index = ChartFormatId.ChartFormatIdInstance.Next().ToString(CultureInfo.InvariantCulture);
                writer.WriteStartElement("ser", C);
                WriteVal(writer, "idx", index);
                WriteVal(writer, "order", index);
                // A literal series name wins over the first cell of the name range; either one is
                // written as a one-point string cache.
                string name = series.Name ?? CellText(series.NameReference);
                if (name != null)
                {
                    SortedDictionary<int, string> point = new SortedDictionary<int, string>();
                    point[0] = name;
                    WriteData(writer, "tx", series.NameReference, point, true);
                }
                // Cached values win; the workbook is read only when a cache is empty, and in that
                // case any non-number category cell makes the categories text.
                SortedDictionary<int, string> categories = series.CachedCategories;
                bool textCategories = series.TextCategories;
                if (categories.Count == 0)
                    categories = CellValues(series.CategoriesReference, out textCategories);
                SortedDictionary<int, string> values = series.CachedValues;
                if (values.Count == 0)
                    values = CellValues(series.ValuesReference, out _);
                // Categories are left out when none are found; values are always written, with a
                // ptCount of 0 when empty.
                if (categories.Count > 0)
                    WriteData(writer, m_chartType == Scatter ? "xVal" : "cat", series.CategoriesReference, categories, textCategories);
                WriteData(writer, m_chartType == Scatter ? "yVal" : "val", series.ValuesReference, values, false);
                writer.WriteEndElement();
            }
            if (m_chartType == Pie && m_pcDonut > 0)
                WriteVal(writer, "holeSize", m_pcDonut.ToString(CultureInfo.InvariantCulture));
            if (hasAxes)
            {
                // The chart-type element lists its two axes by id; the axes themselves follow it
                // inside plotArea.
                WriteVal(writer, "axId", catAxis.ToString(CultureInfo.InvariantCulture));
                WriteVal(writer, "axId", valAxis.ToString(CultureInfo.InvariantCulture));
            }
            writer.WriteEndElement();
            if (hasAxes)
            {
                // A scatter's x values are numbers, so its bottom axis is a second valAx.
                WriteAxis(writer, m_chartType == Scatter ? "valAx" : "catAx", catAxis, valAxis, "b", m_gridlines[0]);
                WriteAxis(writer, "valAx", valAxis, catAxis, "l", m_gridlines[1]);
            }
            writer.WriteEndElement();
            if (m_hasLegend)
            {
                writer.WriteStartElement("legend", C);
                WriteVal(writer, "legendPos", "r");
                WriteVal(writer, "overlay", "0");
                writer.WriteEndElement();
            }
            WriteVal(writer, "plotVisOnly", "1");
            // Closes chart and chartSpace; Flush pushes the finished element through to the
            // writer's underlying output.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Flush();
        }

        private static void WriteAxis(XmlWriter writer, string name, uint id, uint crossId, string position, bool gridlines)
        {
            writer.WriteStartElement(name, C);
            WriteVal(writer, "axId", id.ToString(CultureInfo.InvariantCulture));
            writer.WriteStartElement("scaling", C);
            WriteVal(writer, "orientation", "minMax");
            writer.WriteEndElement();
            WriteVal(writer, "delete", "0");
            WriteVal(writer, "axPos", position);
            if (gridlines)
                writer.WriteElementString("majorGridlines", C, string.Empty);
            writer.WriteStartElement("numFmt", C);
            writer.WriteAttributeString("formatCode", "General");
            writer.WriteAttributeString("sourceLinked", "1");
            writer.WriteEndElement();
            WriteVal(writer, "tickLblPos", "nextTo");
            // Each axis names the other as the axis it crosses.
            WriteVal(writer, "crossAx", crossId.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        private static void WriteData(XmlWriter writer, string name, CellReference reference, SortedDictionary<int, string> points, bool text)
        {
            writer.WriteStartElement(name, C);
            writer.WriteStartElement(text ? "strRef" : "numRef", C);
            // The formula is empty when the series had no range.
            writer.WriteElementString("f", C, reference != null ? reference.ToString() : string.Empty);
            writer.WriteStartElement(text ? "strCache" : "numCache", C);
            // ptCount is the highest point index plus one, so gaps stay gaps: points 0 and 2 give
            // a ptCount of 3 and two pt elements.
            int count = 0;
            foreach (int point in points.Keys)
                count = Math.Max(count, point + 1);
            WriteVal(writer, "ptCount", count.ToString(CultureInfo.InvariantCulture));
            foreach (KeyValuePair<int, string> point in points)
            {
                writer.WriteStartElement("pt", C);
                writer.WriteAttributeString("idx", point.Key.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString("v", C, point.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private static void WriteVal(XmlWriter writer, string name, string value)
        {
            writer.WriteStartElement(name, C);
            writer.WriteAttributeString("val", value);
            writer.WriteEndElement();
        }

        /// <summary>The kept cells of a range, numbered in row then column order.</summary>
        private SortedDictionary<int, string> CellValues(CellReference reference, out bool text)
        {
            SortedDictionary<int, string> points = new SortedDictionary<int, string>();
            text = false;
            if (reference == null || XlsDocument == null)
                return points;
            // Points are numbered across the range row by row. Cell rows are 0-based while
            // FirstPoint.RowIdx is 1-based, hence the RowIdx - 1. Example: range B2:C3 has
            // FirstPoint (2, 1) and width 2, so the cell at row 2, column 2 gets (2 - 1) * 2 + 2 -
            // 1 = 3.
            int width = reference.LastPoint.ColIdx - reference.FirstPoint.ColIdx + 1;
            foreach (ChartCellReference cell in XlsDocument.GetCellsFromReference(reference))
            {
                int point = (cell.RowIndex - (reference.FirstPoint.RowIdx - 1)) * width + cell.ColumnIndex - reference.FirstPoint.ColIdx;
                points[point] = cell.Value;
                // One non-number cell makes the whole set text.
                text |= !cell.IsNumber;
            }
            return points;
        }

        private string CellText(CellReference reference)
        {
            if (reference == null || XlsDocument == null)
                return null;
            // Only the first cell of the range is read, and it serves as the name.
            ChartCellReference cell = XlsDocument.GetCellFromReference(reference.SheetName, (ushort)reference.FirstPoint.RowIdx, (ushort)reference.FirstPoint.ColIdx);
            return cell == null ? null : cell.Value;
        }

        /// <summary>
        /// The range of a BRAI whose formula is one PtgRef3d or PtgArea3d ([MS-XLS] 2.4.29, 2.5.198).
        /// </summary>
        private CellReference ReadReference(byte[] data)
        {
            // rt 2 marks a range on a sheet, and the 2-byte formula length at offset 6 must not be
            // zero; any other case yields no reference.
            if (data.Length < 9 || data[1] != 2 || BitConverter.ToUInt16(data, 6) == 0)
                return null;
            // Masks the token's class bits and sets the reference class: 0x5A & 0x1F = 0x1A, and
            // 0x1A | 0x20 = 0x3A, the PtgRef3d value; 0x3B is PtgArea3d.
            byte ptg = (byte)(data[8] & 0x1F | 0x20);
            ushort ixti = BitConverter.ToUInt16(data, 9);
            // Without a workbook the sheet name is empty, and CellReference.ToString then leaves
            // out the sheet prefix.
            string sheet = XlsDocument != null ? XlsDocument.GetITXIString(ixti) : string.Empty;
            if (ptg == 0x3A && data.Length >= 15)
            {
                // Rows are stored 0-based and are made 1-based here; the mask drops the two
                // relative-reference bits at the top of the column field.
                AreaPoint point = new AreaPoint(BitConverter.ToUInt16(data, 11) + 1, BitConverter.ToUInt16(data, 13) & 0x3FFF);
                return new CellReference(sheet, point, point);
            }
            if (ptg == 0x3B && data.Length >= 19)
            {
                // PtgArea3d stores both rows (offsets 11 and 13) before both columns (15 and 17).
                return new CellReference(sheet,
                    new AreaPoint(BitConverter.ToUInt16(data, 11) + 1, BitConverter.ToUInt16(data, 15) & 0x3FFF),
                    new AreaPoint(BitConverter.ToUInt16(data, 13) + 1, BitConverter.ToUInt16(data, 17) & 0x3FFF));
            }
            return null;
        }

        /// <summary>Characters after the flags byte at pos (bit 0: 16-bit characters, else 8-bit).</summary>
        private static string ReadChars(byte[] data, ref int pos, int count)
        {
            if (pos >= data.Length)
                return string.Empty;
            // Bit 0 of the flags byte selects 2-byte characters.
            bool highByte = (data[pos++] & 0x01) != 0;
            StringBuilder text = new StringBuilder(count);
            // Stops after count characters or at the end of data, whichever comes first, so a
            // short body gives a shorter string; pos is left just past the last character read.
            for (int i = 0; i < count && pos + (highByte ? 1 : 0) < data.Length; i++)
            {
                text.Append(highByte ? BitConverter.ToChar(data, pos) : (char)data[pos]);
                pos += highByte ? 2 : 1;
            }
            return text.ToString();
        }

        /// <summary>
        /// One parsed series: its literal name, the ranges from its BRAI records, and the point
        /// values cached in the substream, keyed by point index.
        /// </summary>
        private class ChartSeries
        {
            public string Name;
            public CellReference NameReference;
            public CellReference ValuesReference;
            public CellReference CategoriesReference;
            public bool TextCategories;
            /// <summary>
            /// Sorted by point index, so WriteData writes the points in ascending order.
            /// </summary>
            public readonly SortedDictionary<int, string> CachedValues = new SortedDictionary<int, string>();
            public readonly SortedDictionary<int, string> CachedCategories = new SortedDictionary<int, string>();
        }
    }
}
