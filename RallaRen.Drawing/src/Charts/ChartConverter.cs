/*
 * Turns an Open XML chart (a ChartSpace) into a "chart" XML element for the renderer. Convert
 * reads titles, backgrounds, legend, axis settings and series groups through ChartUtils and
 * ChartSeriesFactory into fields, and converts the user shapes of the chart drawing part with
 * DrawingConverter. SetCoordinates stores the bounding box that Write needs for the legend box,
 * plot margins and size, and Write reads the fields Convert fills, so both run before Write. Write
 * emits the attributes and series, closes the element, then draws the converted user shapes after
 * it. WriteAdditionalInfo deflates and base64-encodes the chart's XML into a src attribute.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;
using ExcelNumberFormat;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace RallaRen.Charts
{
    internal class ChartConverter : GraphicFrameChildren
    {
        private ChartSpace m_ChartSpace;

        private string m_Title = string.Empty;

        private string chartAreaBackground = string.Empty;

        private string plotAreaBackground = string.Empty;

        /// <summary>
        /// Filled together with axisTitles by ChartUtils.ParseAxisTitles; Write emits it as
        /// AxisInfo only when it is not the empty string.
        /// </summary>
        private string axisInfo;

        /// <summary>
        /// Computed in Write rather than Convert, because it depends on m_BoundingBox from
        /// SetCoordinates.
        /// </summary>
        private RectangleF _legendBoundingBox;

        /// <summary>
        /// Text that may hold "max: " and "min: " entries, each ended by a comma; Write reformats
        /// those values through UpdateMinMaxValues before emitting the attribute.
        /// </summary>
        private string axisTitles = string.Empty;

        private string _legendTextColor;

        private string legendPosition = string.Empty;

        private string axisCrossingValues = string.Empty;

        private string gridlinesVisibility = string.Empty;

        private string categoryAxisTitle = string.Empty;

        // category labels rotation
        private float m_CategoryLabelsRotation = 0.0f;

        /// <summary>
        /// One builder per series group; the first entry alone decides the chart type, grouping and
        /// scatter style and supplies the number format for min/max.
        /// </summary>
        private List<ChartSeriesBuilder> m_SeriesGroups;

        private RectangleF m_BoundingBox;

        /// <summary>
        /// Taken from the host handler when it has one, otherwise a new SchemeColorHandler, so it
        /// is never null after the constructor.
        /// </summary>
        private readonly ISchemeColorHandler m_SchemeColorHandler;

        private readonly IHostDocumentContentHandler m_ForeignDocumentHanlder;

        private bool _isCatAxisVisible = false;

        private string _categoryAxisColor;

        /// <summary>
        /// Level-1 paragraph properties of the presentation's default text style; stays null when
        /// the chart does not belong to a PresentationDocument.
        /// </summary>
        private readonly OpenXmlElement _defaultTextStyle;

        private bool _reverseOrder;

        /// <summary>
        /// Only wires up dependencies; no chart content is parsed until Convert. _chartSpace must
        /// not be null, since its ChartPart is read here.
        /// </summary>
        public ChartConverter(ChartSpace _chartSpace, IHostDocumentContentHandler foreignDocumentHanlder)
        {
            m_ChartSpace = _chartSpace;
            m_ForeignDocumentHanlder = foreignDocumentHanlder;

            if (foreignDocumentHanlder != null)
            {
                m_SchemeColorHandler = foreignDocumentHanlder.SchemeColorHandler;
            }

            m_SeriesGroups = new List<ChartSeriesBuilder>();

            if (m_SchemeColorHandler == null)
            {
                m_SchemeColorHandler = new SchemeColorHandler();
            }

            if (_chartSpace.ChartPart is not null && _chartSpace.ChartPart.OpenXmlPackage is DocumentFormat.OpenXml.Packaging.PresentationDocument document)
            {
                _defaultTextStyle = document.PresentationPart.Presentation.DefaultTextStyle.Level1ParagraphProperties;
            }
        }

        public override void Convert()
        {
            chartAreaBackground = ChartUtils.ParseChartArea(m_ChartSpace);
            plotAreaBackground = ChartUtils.ParsePlotAreaBackground(m_ChartSpace);

            m_Title = ChartUtils.ParseChartTitle(m_ChartSpace);

            legendPosition = ChartUtils.ParseLegendPosition(m_ChartSpace);

            _legendTextColor = ChartUtils.ParseTextColor(_defaultTextStyle, m_SchemeColorHandler);

            categoryAxisTitle = ChartUtils.CategoryAxisTitles(m_ChartSpace);
            axisCrossingValues = ChartUtils.GetAxisCrossingValues(m_ChartSpace);
            gridlinesVisibility = ChartUtils.GetGridlinesVisibility(m_ChartSpace);
            m_CategoryLabelsRotation = ChartUtils.ParseCategoryLabelsRotation(m_ChartSpace);
            _isCatAxisVisible = ChartUtils.GetCategoryAxisLabelsVisibility(m_ChartSpace);
            (axisTitles, axisInfo) = ChartUtils.ParseAxisTitles(m_ChartSpace, _defaultTextStyle, m_SchemeColorHandler);
            _categoryAxisColor =  ChartUtils.ParseCategoryAxisColor(m_ChartSpace, _defaultTextStyle, m_SchemeColorHandler);
            // Replaces the empty list created in the constructor.
            m_SeriesGroups = ChartSeriesFactory.ParseChartSeriesGroups(m_ChartSpace, m_SchemeColorHandler);
            _reverseOrder = ChartUtils.ReverseOrder(m_ChartSpace);

            // convert the shapes of the chart drawing part
            if (m_ChartSpace is not null && m_ChartSpace.ChartPart is not null && m_ChartSpace.ChartPart.ChartDrawingPart is not null)
            {
                // Each user-shape entry is reduced to its first child that is a shape, connection
                // shape or picture; anything else is logged and skipped.
                foreach (var userShapeContent in m_ChartSpace.ChartPart.ChartDrawingPart.UserShapes)
                {
                    var shape = userShapeContent.ChildElements.FirstOrDefault(x => x is DocumentFormat.OpenXml.Drawing.ChartDrawing.Shape || x is DocumentFormat.OpenXml.Drawing.ChartDrawing.ConnectionShape || x is DocumentFormat.OpenXml.Drawing.ChartDrawing.Picture);
                    if (shape == null)
                    {
                        Logger.Debug("Unsupported shape in chart drawing user shapes, skipping.");
                        continue;
                    }

                    // The test below skips the shape when any of these properties has hidden="1"
                    // or, because && binds tighter than ||, any attribute whose value begins with
                    // "Parallelogram", whatever its name.
                    var nonVisualDrawingPropertiesList = shape.Elements<DocumentFormat.OpenXml.Drawing.ChartDrawing.NonVisualShapeProperties>().SelectMany(x => x.Elements<DocumentFormat.OpenXml.Drawing.ChartDrawing.NonVisualDrawingProperties>());


                    // Shapes containing "hidden" attribute are not intended to be rendered and can, by default, be ignored.
                    if (!nonVisualDrawingPropertiesList.Any(x => x.GetAttributes().Any(y => y.LocalName == "hidden" && y.Value == "1" || y.Value.StartsWith("Parallelogram"))))
                    {

                        // Only results reporting IsValid are kept, paired with their converter so
                        // Write can call Draw on them later.
                        var converter = DrawingConverter.Create(shape, m_ForeignDocumentHanlder);
                        var convertedDrawing = converter.Convert(0);

                        if (convertedDrawing.IsValid)
                        {
                            m_ChartDrawingsConversionData.Add(new()
                            {
                                Converter = converter,
                                ConversionResult = convertedDrawing,
                            });

                        }
                    }
                }
            }
        }

        private readonly List<DrawingConversionData> m_ChartDrawingsConversionData = new List<DrawingConversionData>();

        /// <summary>
        /// Only stores the box; Write uses it for the legend bounding box, plot-area margins, width
        /// and height and each series' ChartWidth.
        /// </summary>
        public override void SetCoordinates(RectangleF bb)
        {
            m_BoundingBox = bb;
        }

        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("chart");
            xmlWriter.WriteAttributeString("title", m_Title);
            xmlWriter.WriteAttributeString("chartAreaBackground", chartAreaBackground);
            xmlWriter.WriteAttributeString("plotAreaBackground", plotAreaBackground);
            // ToLower uses the current culture.
            xmlWriter.WriteAttributeString("legendPosition", legendPosition.ToLower());
            _legendBoundingBox = ChartUtils.ParseLegendBoundingBox(m_ChartSpace, m_BoundingBox);
            if (!_legendBoundingBox.IsEmpty)
            {
                // Formatted with the invariant culture, so decimals always use a point and the
                // four numbers stay comma-separated.
                xmlWriter.WriteAttributeString("legendBoundingBox", System.FormattableString.Invariant($"{_legendBoundingBox.X},{_legendBoundingBox.Y},{_legendBoundingBox.Width},{_legendBoundingBox.Height}"));
            }
            if (!string.IsNullOrEmpty(_legendTextColor))
            {
                xmlWriter.WriteAttributeString("legendTextColor", _legendTextColor);
            }
            if (axisInfo != "")
            {
                xmlWriter.WriteAttributeString("AxisInfo", axisInfo);
            }
            axisTitles = UpdateMinMaxValues(axisTitles, m_SeriesGroups.Count > 0 ? m_SeriesGroups[0] : null);
            xmlWriter.WriteAttributeString("axisTitles", axisTitles);
            xmlWriter.WriteAttributeString("axisCrossingValues", axisCrossingValues);
            xmlWriter.WriteAttributeString("categoryAxisTitle", categoryAxisTitle);
            xmlWriter.WriteAttributeString("gridlinesVisibility", gridlinesVisibility);

            // Uses the current culture, unlike the invariant legend box above; the booleans below
            // are written as "True" or "False".
            xmlWriter.WriteAttributeString("category-labels-rotation", m_CategoryLabelsRotation.ToString());
            xmlWriter.WriteAttributeString("category-axis-visible", _isCatAxisVisible.ToString());
            xmlWriter.WriteAttributeString("reverseOrder", _reverseOrder.ToString());

            if (!string.IsNullOrEmpty(_categoryAxisColor))
            {
                xmlWriter.WriteAttributeString("category-axis-color", _categoryAxisColor);
            }

            // plot area margins
            float[] margins = ChartUtils.ParsePlotAreaMargins(m_ChartSpace, m_BoundingBox);
            if (margins != null)
            {
                // Margins are joined with ", "; the attribute is omitted when ChartUtils returns
                // null.
                xmlWriter.WriteAttributeString("plot-area-margins", string.Join(", ", margins));
            }

            if (m_SeriesGroups.Count > 0)
            {
                ChartSeriesBuilder firstChartSerie = m_SeriesGroups[0];
                xmlWriter.WriteAttributeString("type", firstChartSerie.ChartType.ToString());
                xmlWriter.WriteAttributeString("grouping", firstChartSerie.GroupingStyle.ToString());
                if (firstChartSerie.ChartType == ChartType.ScatterChart)
                {
                    xmlWriter.WriteAttributeString("scatter-style", firstChartSerie.ScatterStyle.ToString());
                }
            }
            else
            {
                // Without any series group the chart is marked Unsupported and no grouping is
                // written.
                xmlWriter.WriteAttributeString("type", ChartType.Unsupported.ToString());
            }

            //chart size
            xmlWriter.WriteAttributeString("width", m_BoundingBox.Width.ToString());
            xmlWriter.WriteAttributeString("height", m_BoundingBox.Height.ToString());
            // Position is always 0,0; the chart is placed relative to its own box.
            xmlWriter.WriteAttributeString("x", 0.ToString());
            xmlWriter.WriteAttributeString("y", 0.ToString());

            foreach (ChartSeriesBuilder serieBuild in m_SeriesGroups)
            {
                // Width is pushed into each builder just before it writes, since it comes from
                // SetCoordinates.
                serieBuild.ChartWidth = m_BoundingBox.Width;
                serieBuild.Write(xmlWriter, m_SchemeColorHandler);
            }

            xmlWriter.WriteEndElement();

            // User shapes are drawn after the chart element is closed, so they appear as its
            // siblings rather than its children.
            foreach (DrawingConversionData drawingData in m_ChartDrawingsConversionData)
            {
                drawingData.Converter.Draw(xmlWriter, drawingData.ConversionResult);
            }
        }

        /// <summary>
        /// Returns source unchanged when it is blank, there is no builder, or the format is empty.
        /// If max is present but not numeric, it returns at once and min is left as it was.
        /// </summary>
        private string UpdateMinMaxValues(string source, ChartSeriesBuilder chartSeriesBuilder)
        {
            if (string.IsNullOrWhiteSpace(source) || chartSeriesBuilder == null)
                return source;

            // Both values are read before any replacement; each is "" when its anchor or the comma
            // after it is missing.
            string maxValue = GetAxisTitleValue("max: ", source);
            string minValue = GetAxisTitleValue("min: ", source);
            string numberingFormat = chartSeriesBuilder.GetNumberingFormat();
            if (numberingFormat is null || numberingFormat.Length == 0)
                return source;

            var excelNumberFormat = new NumberFormat(numberingFormat);
            // Min and max are reformatted only for percent number formats. With format "0%" and
            // max "0.5", the formatter gives "50%", the sign is stripped, and "0.5" becomes "50".
            // Only the value right after its anchor is replaced.
            if (maxValue.Length != 0 && numberingFormat.Contains("%"))
            {
                if (!StringToNumberConverter.TryConvertToNumber<double>(maxValue, out var maxValueNumber))
                    return source;

                string formattedMaxNumber = excelNumberFormat.Format(maxValueNumber, CultureInfo.InvariantCulture);
                source = ReplaceAxisTitleValue("max: ", source, (formattedMaxNumber.Replace("%", "")));
            }

            // Works on source as already changed for max; ReplaceAxisTitleValue locates the min
            // anchor again, so a changed max length does not matter.
            if (minValue.Length != 0 && numberingFormat.Contains("%"))
            {
                if (!StringToNumberConverter.TryConvertToNumber<double>(minValue, out var minValueNumber))
                    return source;

                string formattedMinNumber = excelNumberFormat.Format(minValueNumber, CultureInfo.InvariantCulture);
                source = ReplaceAxisTitleValue("min: ", source, (formattedMinNumber.Replace("%", "")));
            }

            return source;
        }

        /// <summary>
        /// For anchor "max: " and value "min: 0, max: 0.5," the old value is "0.5", start points
        /// just after "max: ", and with replacement "50" the result is "min: 0, max: 50,". Only the
        /// first occurrence of the anchor is changed.
        /// </summary>
        private string ReplaceAxisTitleValue(string anchor, string value, string replacement)
        {
            string oldValue = GetAxisTitleValue(anchor, value);
            if (oldValue.Length == 0)
                return value;

            int start = value.IndexOf(anchor) + anchor.Length;
            return value.Substring(0, start) + replacement + value.Substring(start + oldValue.Length);
        }

        /// <summary>
        /// Returns the text between the anchor and the next comma, e.g. "max: 0.5, min: 0," gives
        /// "0.5" for "max: ". Returns "" when the anchor is absent or no comma follows it,
        /// including a final entry without a trailing comma.
        /// </summary>
        private string GetAxisTitleValue(string anchor, string value)
        {
            int index = value.IndexOf(anchor);
            if (index == -1)
                return "";

            int secondIndex = value.IndexOf(",", index + anchor.Length);
            if (secondIndex == -1)
                return "";

            return value.Substring(index + anchor.Length, secondIndex - index - anchor.Length);
        }

        public override void WriteAdditionalInfo(XmlWriter xmlWriter)
        {
            // The whole chart XML is embedded, encoded as UTF-8 bytes.
            byte[] input = System.Text.Encoding.UTF8.GetBytes(m_ChartSpace.OuterXml);

            MemoryStream output = new MemoryStream();
            // Disposing the deflater flushes its last compressed bytes, so the buffer is read only
            // after the using block; MemoryStream.ToArray still works once the stream is closed.
            using (DeflaterOutputStream dos = new DeflaterOutputStream(output))
            {
                dos.Write(input, 0, input.Length);
            }

            var src = System.Convert.ToBase64String(output.ToArray());
            // The value is "data:," followed directly by the base64 text, with no media type or
            // ";base64" marker.
            xmlWriter.WriteAttributeString("src", $"data:,{src}");
        }

        /// <summary>
        /// Pairs a DrawingConverter with the result of its Convert call, so Write can draw each
        /// kept user shape.
        /// </summary>
        private struct DrawingConversionData
        {
            public DrawingConverter Converter;

            public DrawingData ConversionResult;
        }
    }
}
