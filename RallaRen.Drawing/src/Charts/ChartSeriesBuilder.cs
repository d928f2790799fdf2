/*
 * Reads one Open XML chart-type element, such as a bar, pie, scatter or bubble chart, and writes
 * each of its series as a "series" element with "data" children through an XmlWriter. The
 * constructor does all the extraction up front: the scatter style, the grouping, the list of
 * series and, for pie charts, a per-series list of data-point colors. Write then walks that list
 * in order. For each series, AddDataToChart picks one of four Add...DataToChart methods by chart
 * type and cache layout. Each of these builds index-keyed point dictionaries and passes them to a
 * Write...Data method, which emits the attributes, label visibility and color. ChartWidth should
 * be set before Write, because column charts use it to wrap category names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using ExcelNumberFormat;
using Path = System.IO.Path;

namespace RallaRen.Charts
{
    /// <summary>
    /// Helper class for extracting the necessary information for building the chart from the Open XML Chart Element.
    /// </summary>
    internal class ChartSeriesBuilder
    {
        #region Fields
        /// <summary>
        /// Kept after construction so date conversion can find the enclosing base element that
        /// carries the Date1904 flag.
        /// </summary>
        private OpenXmlCompositeElement m_ChartElement;
        /// <summary>
        /// Direct "ser" children in document order. A series' position in this list is the
        /// seriesIndex used for titles, axis ids and m_DataPointColors.
        /// </summary>
        private List<OpenXmlElement> m_ChartSeries;
        /// <summary>
        /// Stays None for every chart that is not a ScatterChart.
        /// </summary>
        private ChartScatterStyle m_ScatterStyle;
        /// <summary>
        /// Keeps its default value when the chart element has neither a Grouping nor a BarGrouping
        /// child.
        /// </summary>
        private ChartGroupingStyle m_GroupingStyle;
        /// <summary>
        /// Used only for measuring: category-name wrapping and the width of a space. It is fixed at
        /// size 12 whatever text size the chart declares.
        /// </summary>
        private readonly Font m_Font = new Font(LayoutEngine.LayoutInfo.DefaultFontName, 12.0f);
        private ChartType m_ChartType;
        /// <summary>
        /// Decides where series colors are read from. It is set only when at least one series
        /// exists.
        /// </summary>
        private ChartColorArea m_ColorArea;
        /// <summary>
        /// Stroke reads colors from outlines and Fill reads them from fills. ChartUtils uses it
        /// when picking the SolidFill.
        /// </summary>
        private ChartColorType m_ColorType;
        /// <summary>
        /// One color list per series. It is allocated only when m_ColorArea is DataPoints and is
        /// null otherwise, so GetDataPointFill checks the area before indexing it.
        /// </summary>
        private List<SolidFill>[] m_DataPointColors;
        /// <summary>
        /// SizeF.Empty marks "not measured yet" for the lazy SpaceSize getter.
        /// </summary>
        private SizeF m_SpaceSize = SizeF.Empty;
        private ISchemeColorHandler m_SchemeColorHandler;

        /// <summary>
        /// Gets the style of the scatter chart
        /// </summary>
        public ChartScatterStyle ScatterStyle => m_ScatterStyle;

        /// <summary>
        /// Gets the Type of the Chart.
        /// </summary>
        public ChartType ChartType => m_ChartType;

        /// <summary>
        /// Gets the grouping style of the chart.
        /// </summary>
        public ChartGroupingStyle GroupingStyle => m_GroupingStyle;

        /// <summary>
        /// Gets a value indicating whether the builder has no data.
        /// </summary>
        public bool HasNoSeriesData => m_ChartSeries.Count == 0;

        /// <summary>
        /// Gets or sets the width of the Chart.
        /// </summary>
        public float ChartWidth { get; set; }

        /// <summary>
        /// Width and height of a single space in m_Font, which the line breaker receives in
        /// WrapCategoryName.
        /// </summary>
        private SizeF SpaceSize
        {
            get
            {
                // The measurement runs on the first access, and later wrapping calls reuse the
                // stored size.
                if (m_SpaceSize == SizeF.Empty)
                {
                    m_SpaceSize = LayoutEngine.LayoutInfo.MeasureText(" ", m_Font);
                }

                return m_SpaceSize;
            }
        }

        #endregion

        /// <summary>
        /// Creates a <see cref="ChartSeriesBuilder"/> object with the relevant parameters.
        /// </summary>
        /// <param name="chartElement">An element of type <see cref="BarChart"/>, <see cref="RadarChart"/>, <see cref="DoughnutChart"/>, <see cref="AreaChart"/>, <see cref="PieChart"/>, <see cref="Bar3DChart"/>, <see cref="LineChart"/>, <see cref="ScatterChart"/>, <see cref="BubbleChart"/>, <see cref="StockChart"/>, <see cref="SurfaceChart"/>, OR <see cref="SurfaceChart3D"/> </param>
        /// <param name="chartType">A <see cref="ChartType"/></param>
        /// <param name="schemeColorHandler">A <see cref="ISchemeColorHandler"/></param>
        public ChartSeriesBuilder(OpenXmlCompositeElement chartElement, ChartType chartType, ISchemeColorHandler schemeColorHandler)
        {
            // These four assignments come before the Unsupported check, so an unsupported chart
            // still has an empty, non-null series list and HasNoSeriesData is true.
            m_ChartElement = chartElement;
            m_ChartSeries = new List<OpenXmlElement>();
            m_ChartType = chartType;
            m_SchemeColorHandler = schemeColorHandler;

            // For unsupported charts the scatter style, grouping and color settings keep their
            // defaults, and WriteSeries writes nothing.
            if (chartType == ChartType.Unsupported)
                return;

            // The scatter style must be known before GetChartColorArea runs, because it decides
            // between Series and SeriesMarkers.
            m_ScatterStyle = GetScatterStyle(chartElement);
            ExtractGroupingProperties(chartElement);
            ExtractSeries(chartElement);

            // With no series there is nothing to color, so m_ColorArea and m_ColorType keep their
            // default values.
            if (HasNoSeriesData)
                return;

            m_ColorArea = GetChartColorArea(m_ChartType, m_ScatterStyle);
            m_ColorType = GetChartColorType(m_ChartType);
            // Only pie charts reach this branch, because GetChartColorArea returns DataPoints for
            // PieChart alone.
            if (m_ColorArea == ChartColorArea.DataPoints)
            {
                m_DataPointColors = new List<SolidFill>[m_ChartSeries.Count];
                // The array length equals the series count, so every seriesIndex that WriteSeries
                // passes later is a valid index.
                for (int i = 0; i != m_DataPointColors.Length; ++i)
                {
                    OpenXmlElement elem = m_ChartSeries[i];
                    m_DataPointColors[i] = ChartUtils.GetDataPointColors(elem, m_ColorType);
                }
            }
        }

        /// <summary>
        /// Example: a scatter chart whose style resolved to Marker takes its colors from each
        /// series' marker. A SmoothMarker or LineMarker scatter chart falls through to Series.
        /// </summary>
        private static ChartColorArea GetChartColorArea(ChartType chartType, ChartScatterStyle scatterStyle)
        {
            if (chartType == ChartType.PieChart)
                return ChartColorArea.DataPoints;
            if (chartType == ChartType.ScatterChart
                && scatterStyle == ChartScatterStyle.Marker)
                return ChartColorArea.SeriesMarkers;
            return ChartColorArea.Series;
        }

        /// <summary>
        /// Line, radar and scatter series are drawn as strokes, so their color comes from the
        /// outline. Every other type uses its fill.
        /// </summary>
        private static ChartColorType GetChartColorType(ChartType chartType)
        {
            if (chartType == ChartType.LineChart
                || chartType == ChartType.RadarChart
                || chartType == ChartType.ScatterChart)
                return ChartColorType.Stroke;
            return ChartColorType.Fill;
        }

        /// <summary>
        /// Extracts the child series and collects it in a collection.
        /// </summary>
        /// <param name="chartElement">A <see cref="OpenXmlCompositeElement"/></param>
        public void ExtractSeries(OpenXmlCompositeElement chartElement)
        {
            // Matches on local name only, so any direct child named "ser" counts and nested
            // elements do not. Each call appends, so calling it again after the constructor adds
            // the same series a second time.
            foreach(var x in chartElement.ChildElements)
            {
                if(x.LocalName == "ser")
                {
                    m_ChartSeries.Add(x);
                }
            }
        }


        /// <summary>
        /// Takes the first SolidFill anywhere under the paragraph properties. A scheme color inside
        /// it wins over an RGB hex child.
        /// </summary>
        private bool TryGetColor(ParagraphProperties paraProps, out string color)
        {
            var solidFill = paraProps.Descendants<SolidFill>().FirstOrDefault();
            if (solidFill != null)
            {
                var schemeColor = solidFill.Descendants<SchemeColor>().FirstOrDefault();
                if (schemeColor != null)
                {
                    // The scheme color is resolved through the handler. The first two characters
                    // of the resulting RGBColor string are dropped before "#" is prefixed.
                    var drawingColor = new DrawingColor2Type(m_SchemeColorHandler.GetColor(schemeColor.Val.Value));
                    color = "#" + drawingColor.RGBColor.Substring(2);
                    return true;
                }

                if (solidFill.RgbColorModelHex != null)
                {
                    // An RGB element without a value yields an empty string but still returns
                    // true, so the caller stops its search with an empty color.
                    color = solidFill.RgbColorModelHex.Val.HasValue ? "#" + solidFill.RgbColorModelHex.Val : "";
                    return true;
                }
            }

            // Returns false when there is no SolidFill, or when the fill has neither a scheme
            // color nor an RGB child.
            color = null;
            return false;
        }

        #region Private Methods

        /// <summary>
        /// Line and area charts carry Grouping and bar charts carry BarGrouping. The Grouping child
        /// is checked first, and the first child found decides the style.
        /// </summary>
        private void ExtractGroupingProperties(OpenXmlCompositeElement chartElement)
        {
            var grouping = chartElement.GetFirstChild<Grouping>();
            if (grouping != null)
            {
                m_GroupingStyle = ChartUtils.ParseGrouping(grouping);
                return;
            }
            var barGrouping = chartElement.GetFirstChild<BarGrouping>();
            if (barGrouping != null)
            {
                m_GroupingStyle = ChartUtils.ParseGrouping(barGrouping);
                return;
            }
        }

        /// <summary>
        /// Returns the scatterstyle of the chart if it is a scatter chart
        /// </summary>
        private ChartScatterStyle GetScatterStyle(OpenXmlCompositeElement chartElement)
        {
            // Non-scatter charts return None, which WriteSeries uses to leave out the
            // scatter-style attribute.
            if (!(chartElement is ScatterChart scatterChart))
            {
                return ChartScatterStyle.None;
            }

            // Marker is the fallback for each early return below.
            var result = ChartScatterStyle.Marker;
            var scatterStyle = scatterChart.ScatterStyle;
            if (scatterStyle == null)
            {
                return result;
            }

            // A Marker scatter style yields Marker and a Smooth style yields SmoothMarker, which
            // the HTML output draws as a smooth line without markers. Any other style value falls
            // through to the outline check below, which inspects only the first series.
            if (scatterStyle.Val == ScatterStyleValues.Marker)
            {
                return ChartScatterStyle.Marker;
            }

            if (scatterStyle.Val == ScatterStyleValues.Smooth)
            {
                return ChartScatterStyle.SmoothMarker;
            }

            // Only the first scatter series is inspected, so its outline decides the style for the
            // whole chart.
            var scatterChartSeries = scatterChart.GetFirstChild<ScatterChartSeries>();
            if (scatterChartSeries == null)
            {
                return result;
            }

            var chartShapeProperties = scatterChartSeries.GetFirstChild<ChartShapeProperties>();
            if (chartShapeProperties == null)
            {
                return result;
            }

            var outline = chartShapeProperties.GetFirstChild<Outline>();
            if (outline == null)
            {
                return result;
            }

            // Example: a LineMarker style whose first series outline holds a solidFill gives
            // LineMarker. The same outline with a gradient or no fill keeps Marker.
            var lineColor = outline.GetFirstChild<SolidFill>();
            if (lineColor != null)
            {
                result = ChartScatterStyle.LineMarker;
            }
            
            return result;
        }

        /// <summary>
        /// Adds the data portion of the chart.
        /// </summary>
        private void AddDataToChart(XmlWriter xmlWriter, OpenXmlCompositeElement ser, int seriesIndex)
        {
            // Bubble and scatter series are chosen by chart type because they carry x/y pairs
            // instead of category/value pairs.
            if (m_ChartType == ChartType.BubbleChart)
            {
                AddBubbleDataToChart(xmlWriter, ser, seriesIndex);
                return;
            }
            if (m_ChartType == ChartType.ScatterChart)
            {
                AddScatterDataToChart(xmlWriter, ser, seriesIndex);
                return;
            }

            // For other charts the count of numeric caches picks the path. Example: a bar series
            // with text categories and numeric values has exactly one cache and takes the
            // string-cache path. With numeric categories there are two caches, and zero or two
            // both go to AddNumberingCacheDataToChart.
            if (ser.Descendants<NumberingCache>().Count() == 1)
            {
                AddStringCacheDataToChart(xmlWriter, ser, seriesIndex);
            }
            else
            {
                AddNumberingCacheDataToChart(xmlWriter, ser, seriesIndex);
            }
        }

        /// <summary>
        /// Writes a series whose values are numeric and whose category names come from a string
        /// reference. It may add a "format-code" attribute to the open series element before the
        /// data children.
        /// </summary>
        private void AddStringCacheDataToChart(XmlWriter xmlWriter, OpenXmlCompositeElement ser, int seriesIndex)
        {
            NumberingCache numbCache = null;

            // The first call reads the category string reference and the value cache. If it fails,
            // the second call tries the Values caches alone. If both fail, no data is written for
            // the series.
            if (!ChartUtils.ExtractData(ser, out var strRef, ref numbCache) &&
                !ChartUtils.ExtractData(ser.Descendants<Values>(), ref numbCache))
                return;
            
            // The series-wide label format comes from the first DataLabels element. An empty
            // string means "none", and the checks below test for that.
            string dataLabelFormatCode = ser.Descendants<DataLabels>()?.FirstOrDefault()?.GetFirstChild<NumberingFormat>()?.FormatCode ?? "";
            
            Dictionary<uint, string> customFormatCodeDic = new Dictionary<uint, string>();

            // Collects per-point label formats keyed by point index. Dictionary.Add throws if two
            // data labels share an index.
            foreach (var d in ser.Descendants<DataLabel>())
            {
                var child = d as OpenXmlElement;
                var idx = child.GetFirstChild<Index>();
                var nf = child.GetFirstChild<NumberingFormat>();
                if (idx != null && nf != null)
                {
                    customFormatCodeDic.Add(idx.Val, nf.FormatCode);
                }
            }

            Dictionary<int, NumericPoint> valuesIdx = new Dictionary<int, NumericPoint>();

            // Without a FormatCode on the cache, the raw points are used unchanged and no
            // "format-code" attribute is written.
            var figFormatCode = numbCache.GetFirstChild<FormatCode>();
            if (figFormatCode == null)
                valuesIdx = ChartUtils.GetNumberingCacheMapping(numbCache);
            else
            {
                foreach (var number in ChartUtils.GetNumberingCacheMapping(numbCache))
                {
                    // The percentage test uses the series label format when there is one, and
                    // otherwise the cache's format code.
                    if (ChartUtils.IsPercentageFormatCode(dataLabelFormatCode == "" ? figFormatCode.Text : dataLabelFormatCode))
                    {
                        // Parsed with the invariant culture. Text that is not a number throws a
                        // FormatException here.
                        float percentageValue = Convert.ToSingle(number.Value.NumericValue.Text, System.Globalization.CultureInfo.InvariantCulture);
                        valuesIdx[number.Key] = new NumericPoint()
                        {
                            Index = number.Value.Index,
                            NumericValue = new NumericValue(ChartUtils.FormatPercentageValue(percentageValue,
                            customFormatCodeDic.Count > 0 ? figFormatCode.Text : dataLabelFormatCode))
                        };
                    }
                    else
                    {
                        // A null result means the point text is not a number, and the point is
                        // then copied through unformatted.
                        object numberValue = ChartUtils.GetNumber(number.Value.NumericValue.Text);

                        if (numberValue != null)
                        {
                            // The cache format is the default, and a per-point label format for
                            // the same index replaces it.
                            NumberFormat nf = new NumberFormat(figFormatCode.Text);

                            if (customFormatCodeDic.ContainsKey((uint)number.Key))
                            {
                                // Commas become spaces and percent signs are removed before
                                // formatting. Example: "#,##0.0%" becomes "# ##0.0".
                                nf = new NumberFormat(customFormatCodeDic[(uint)number.Key].Replace(",", " ").Replace("%", ""));
                            }

                            string formattedValue = nf.Format(numberValue, System.Globalization.CultureInfo.InvariantCulture);

                            valuesIdx[number.Key] = new NumericPoint()
                            {
                                Index = number.Value.Index,
                                NumericValue = new NumericValue(formattedValue)
                            };
                        }
                        else
                        {
                            valuesIdx[number.Key] = number.Value;
                        }
                    }
                }

                // Example: if every per-point format is "0.0", the attribute is "0.0". If they
                // differ, GetFormatCode returns "" and the attribute falls back to the cache's
                // format code.
                string labelFormatCode = dataLabelFormatCode == "" ? GetFormatCode(customFormatCodeDic) : dataLabelFormatCode;
                // XmlWriter needs attributes written before any child element, so this has to
                // happen before WriteNameValueData opens the "data" elements.
                xmlWriter.WriteAttributeString("format-code",
                    labelFormatCode.Length == 0 ? figFormatCode.InnerText : labelFormatCode);
            }

            // Category names keyed by point index. A value index with no name gets a number in
            // WriteNameValueData.
            var namesIdx = ChartUtils.GetStringCacheMapping(strRef);

            WriteNameValueData(xmlWriter, valuesIdx, namesIdx, seriesIndex, ser);
        }

        /// <summary>
        /// Looks at the first series only. It returns an empty string when there are no series and
        /// null when that series has no NumberingFormat.
        /// </summary>
        public string GetNumberingFormat()
        {
            if (m_ChartSeries.Count == 0)
            {
                return string.Empty;
            }

            var firstSerie = m_ChartSeries[0];
            var nf = firstSerie.Descendants<NumberingFormat>().FirstOrDefault();

            return nf?.FormatCode?.InnerText;
        }

        /// <summary>
        /// Returns the shared format only when every entry has the same value. Example: {0:"0%",
        /// 2:"0%"} gives "0%". An empty dictionary forms zero groups, and mixed formats form
        /// several, so both give "".
        /// </summary>
        private string GetFormatCode(Dictionary<uint, string> dic)
        {
            if (dic.GroupBy(x => x.Value).Count() != 1)
                return "";
            
            return dic.First().Value;
        }

        /// <summary>
        /// Handles series whose categories and values are both numeric caches. Each cache's
        /// grandparent decides which dictionary it fills.
        /// </summary>
        private void AddNumberingCacheDataToChart(XmlWriter xmlWriter, OpenXmlCompositeElement ser, int seriesIndex)
        {
            var categoryAxisDataElements = ser.Descendants<CategoryAxisData>();
            // A series without category data writes no data at all, not even the format-code
            // attribute.
            var catAxisData = categoryAxisDataElements.Count() > 0 ? categoryAxisDataElements.First() : null;

            if (catAxisData == null)
            {
                return;
            }

            // The caches are processed in document order, so when several caches target the same
            // dictionary, the last one wins.
            var numbCaches = new List<NumberingCache>(ser.Descendants<NumberingCache>());

            Dictionary<int, NumericPoint> values = new Dictionary<int, NumericPoint>(10);
            Dictionary<int, NumericPoint> names = new Dictionary<int, NumericPoint>(10);

            bool flaggedAttribute = false;

            foreach (var cache in numbCaches)
            {
                var formatCode = cache.GetFirstChild<FormatCode>();

                if (!flaggedAttribute)
                {
                    // The attribute comes from the first cache only; a first cache without a
                    // format code writes an empty attribute.
                    xmlWriter.WriteAttributeString("format-code", formatCode?.InnerText);
                    flaggedAttribute = true;
                }

                // Missing, General and percentage format codes take the raw cache path. Percentage
                // values are reformatted below.
                if (formatCode == null || formatCode.Text == "General" || ChartUtils.IsPercentageFormatCode(formatCode.Text))
                {
                    // A cache sits inside a numRef or numLit, so its grandparent is the cat or val
                    // element that says what it holds.
                    var parent = cache.Parent;
                    if (parent != null)
                        parent = parent.Parent;

                    if (parent != null)
                    {
                        if (parent is CategoryAxisData)
                        {
                            names = ChartUtils.GetNumberingCacheMapping(cache);
                            // Percentage category names get a trailing "%" appended. Percentage
                            // values below are formatted without it.
                            if (formatCode != null && ChartUtils.IsPercentageFormatCode(formatCode.Text))
                            {
                                var newPercentageNames = new Dictionary<int, NumericPoint>(names.Count);
                                foreach (var number in names)
                                {
                                    float percentageValue = Convert.ToSingle(number.Value.NumericValue.Text, System.Globalization.CultureInfo.InvariantCulture);

                                    newPercentageNames[number.Key] = new NumericPoint()
                                    {
                                        Index = number.Value.Index,
                                        NumericValue =
                                            new NumericValue(ChartUtils.FormatPercentageValue(percentageValue,
                                                formatCode.Text) + "%")
                                    };
                                }

                                names = newPercentageNames;
                            }
                        }

                        if (parent is Values)
                        {
                            values = ChartUtils.GetNumberingCacheMapping(cache);
                            if (formatCode != null && ChartUtils.IsPercentageFormatCode(formatCode.Text))
                            {
                                var newPercentageValues = new Dictionary<int, NumericPoint>(values.Count);
                                foreach (var number in values)
                                {
                                    float percentageValue = Convert.ToSingle(number.Value.NumericValue.Text, System.Globalization.CultureInfo.InvariantCulture);

                                    newPercentageValues[number.Key] = new NumericPoint()
                                    {
                                        Index = number.Value.Index,
                                        NumericValue =
                                            new NumericValue(ChartUtils.FormatPercentageValue(percentageValue,
                                                formatCode.Text))
                                    };
                                }

                                values = newPercentageValues;
                            }
                        }
                    }
                }
                else if (ChartUtils.IsDateFormatCode(formatCode.Text))
                {
                    foreach (var child in (OpenXmlElement)cache)
                    {
                        if (child is NumericPoint)
                        {
                            NumericPoint np = (NumericPoint)child;
                            // When the text does not parse, the serial stays 0, so the point shows
                            // the base date itself.
                            double timestampSeries = 0;
                            double.TryParse(np.NumericValue.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out timestampSeries);
                            
                            DateTime baseDate;
                            
                            OpenXmlElement baseElement = OOXmlUtil.GetBaseElement(m_ChartElement);
                            
                            // A Date1904 flag of "1" selects the 1904 date system. Otherwise the
                            // 1900-system base is used.
                            if (baseElement != null && baseElement.Descendants<Date1904>().Count() != 0 && baseElement.Descendants<Date1904>().First().Val == "1")
                                baseDate = new DateTime(1904,1,1);
                            else
                                baseDate = new DateTime(1899,12,30);
                            
                            // Example: a serial of 3.75 moves the base forward by 3.75 days. The
                            // .Date below drops the fractional time before formatting.
                            baseDate = baseDate.AddDays(timestampSeries);
                            NumericPoint datePoint = new NumericPoint()
                            {
                                Index = np.Index,
                                NumericValue = new NumericValue(ChartUtils.FormatDateValue(baseDate.Date, formatCode.Text))
                            };
                            
                            // Keyed by the point's own index, so a later cache for the same index
                            // replaces the earlier name.
                            names[(int)np.Index.Value] = datePoint;
                        }                        
                    }
                }
                else
                {
                    // unsupported Number Format Code.
                    Logger.Warn($"We don't support {formatCode.Text} cell formating. Data series skipped.");
                    // An unsupported format is logged, and the cache's raw points are still used
                    // as category names.
                    names = ChartUtils.GetNumberingCacheMapping(cache);
                }
            }

            // WriteData returns without output if either dictionary is empty. A series with only a
            // category cache therefore writes no data.
            WriteData(xmlWriter, values, names, seriesIndex, ser);
        }

        /// <summary>
        /// Writes x, y and bubble size for each point. X values fall back to ordinals when they are
        /// text, and sizes fall back to literals.
        /// </summary>
        private void AddBubbleDataToChart(XmlWriter xmlWriter, OpenXmlCompositeElement ser, int seriesIndex)
        {
            // A bubble series missing either xVal or yVal writes no data.
            if (!(ser.GetFirstChild<XValues>() is XValues xValues) ||
                !(ser.GetFirstChild<YValues>() is YValues yValues))
            {
                return;
            }

            var bSizes = ser.GetFirstChild<BubbleSize>();
            var xCaches = xValues.Descendants<NumberingCache>();
            // Only the first numeric cache under xVal is used. If there is none, a text cache can
            // stand in below.
            var xCache = xCaches.Count() == 0 ? null : xCaches.First();
            if (xCache == null)
            {
                var xStrCaches = xValues.Descendants<StringCache>();
                var xStrCache = xStrCaches.Count() == 0 ? null : xStrCaches.First();
                if (xStrCache != null)
                {
                    // Text x-values are replaced by a new numeric cache of 0-based ordinals.
                    // Example: a count of 3 gives points 0, 1 and 2 with values "0", "1" and "2".
                    xCache = new NumberingCache();
                    uint ptIdx = 0;
                    uint ptCount = 0;
                    if (xStrCache.GetFirstChild<PointCount>() != null)
                    {
                        ptCount = xStrCache.GetFirstChild<PointCount>().Val;
                    }
                    else
                    {
                        // A text cache without a point count ends the series with no data.
                        return;
                    }

                    PointCount pCount = new PointCount();

                    pCount.Val = ptCount;
                    xCache.AppendChild(pCount);

                    for (ptIdx = 0; ptIdx < ptCount; ptIdx++)
                    {
                        NumericPoint nPt = new NumericPoint();
                        nPt.NumericValue = new NumericValue(ptIdx.ToString());
                        nPt.Index = ptIdx;
                        xCache.AppendChild(nPt);
                    }
                }
            }

            var yCaches = yValues.Descendants<NumberingCache>();
            var yCache = yCaches.Count() == 0 ? null : yCaches.First();

            // A missing bubble size element is treated as having no caches.
            var bSizeCaches = bSizes?.Descendants<NumberingCache>() ?? Enumerable.Empty<NumberingCache>();
            var bSizeCache = bSizeCaches.Count() == 0 ? null : bSizeCaches.First();
            
            // The size cache may be missing, but both the x and y caches must be present.
            if (xCache == null || yCache == null)
                return;

            var xValuesIdx = ChartUtils.GetNumberingCacheMapping(xCache);
            var yValuesIdx = ChartUtils.GetNumberingCacheMapping(yCache);
            var bSzValuesIdx = ChartUtils.GetNumberingCacheMapping(bSizeCache);
            
            // An empty size map falls back to the first NumberLiteral under bubbleSize, when there
            // is one.
            if (bSzValuesIdx.Count == 0)
            {
                var numLits = bSizes?.Descendants<NumberLiteral>() ?? Enumerable.Empty<NumberLiteral>();
                bSzValuesIdx = ChartUtils.GetNumberLiteralMapping(numLits.Count() == 0 ? null : numLits.First());
            }

            WriteBubbleData(xmlWriter, xValuesIdx, yValuesIdx, bSzValuesIdx, seriesIndex);
        }

        /// <summary>
        /// Writes x/y pairs. A text axis is replaced by 1-based ordinals, and each axis falls back
        /// independently.
        /// </summary>
        private void AddScatterDataToChart(XmlWriter xmlWriter, OpenXmlCompositeElement ser, int seriesIndex)
        {
            if (!(ser.GetFirstChild<XValues>() is XValues xValues) || !(ser.GetFirstChild<YValues>() is YValues yValues))
            {
                return;
            }

            Dictionary<int, NumericPoint> xValuesIdx = null;
            Dictionary<int, NumericPoint> yValuesIdx = null;

            // The first numeric and the first text cache are read for each axis, and the numeric
            // one is preferred.
            var xCaches = xValues.Descendants<NumberingCache>();
            var xCache = xCaches.Count() == 0 ? null : xCaches.First();
            var xStrCaches = xValues.Descendants<StringCache>();
            var xStrCache = xStrCaches.Count() == 0 ? null : xStrCaches.First();
            var yCaches = yValues.Descendants<NumberingCache>();
            var yCache = yCaches.Count() == 0 ? null : yCaches.First();
            var yStrCaches = yValues.Descendants<StringCache>();
            var yStrCache = yStrCaches.Count() == 0 ? null : yStrCaches.First();

            if (xCache != null)
            {
                xValuesIdx = ChartUtils.GetNumberingCacheMapping(xCache);
            }
            else if (xStrCache != null) 
            {
                var xStringValueIdx = ChartUtils.GetStringCacheMapping(xStrCache.Descendants<StringPoint>());
                xValuesIdx = new Dictionary<int, NumericPoint>(10);
                // Example: three text x-values give keys 0, 1 and 2 with values "1", "2" and "3".
                // Unlike the bubble path, these ordinals start at 1.
                for (int i = 1; i <= xStringValueIdx.Count; i++)
                {
                    NumericPoint numberPoint = new NumericPoint();
                    numberPoint.Index = new UInt32Value((uint)(i - 1));
                    numberPoint.NumericValue = new NumericValue(i.ToString());

                    xValuesIdx.Add(i - 1, numberPoint);
                }
            }

            if (yCache != null)
            {
                yValuesIdx = ChartUtils.GetNumberingCacheMapping(yCache);
            }
            else if (yStrCache != null) 
            {
                var yStringValueIdx = ChartUtils.GetStringCacheMapping(yStrCache.Descendants<StringPoint>());
                yValuesIdx = new Dictionary<int, NumericPoint>(10);
                for (int i = 1; i <= yStringValueIdx.Count; i++)
                {
                    NumericPoint numberPoint = new NumericPoint();
                    numberPoint.Index = new UInt32Value((uint)(i - 1));
                    numberPoint.NumericValue = new NumericValue(i.ToString());

                    yValuesIdx.Add(i - 1, numberPoint);
                }
            }

            // If either axis has no usable cache, the series gets no data elements.
            if (xValuesIdx != null && yValuesIdx != null)
                WriteScatterData(xmlWriter, xValuesIdx, yValuesIdx, seriesIndex);
        }

        private void WriteBubbleData(XmlWriter xmlWriter, Dictionary<int, NumericPoint> xValuesIdx, Dictionary<int, NumericPoint> yValuesIdx, Dictionary<int, NumericPoint> bSzValuesIdx, int seriesIndex)
        {
            // dpIdx counts x entries in dictionary enumeration order, and that count, not the key,
            // selects the data-point color.
            int dpIdx = 0;
            foreach (var kv in xValuesIdx)
            {
                NumericPoint y;
                NumericPoint bSz;
                bool gotBsz = false;
                if (bSzValuesIdx.TryGetValue(kv.Key, out bSz))
                {
                    gotBsz = true;
                }
                // An x without a matching y still writes a point at 0,0 with only its color and no
                // bubble-size, so the point count stays the same.
                if (!yValuesIdx.TryGetValue(kv.Key, out y))
                {
                    Logger.Debug("Error parsing the data for chart");
                    xmlWriter.WriteStartElement("data");
                    xmlWriter.WriteAttributeString("x", 0.ToString());
                    xmlWriter.WriteAttributeString("y", 0.ToString());
                    var solidFill = GetDataPointFill(seriesIndex, dpIdx);
                    if (solidFill != null)
                    {
                        DrawingUtil.TranslateProperty(solidFill, xmlWriter, m_SchemeColorHandler, "color");
                    }

                    xmlWriter.WriteEndElement();
                }
                else
                {
                    xmlWriter.WriteStartElement("data");
                    xmlWriter.WriteAttributeString("x", kv.Value.NumericValue.Text);
                    xmlWriter.WriteAttributeString("y", y.NumericValue.Text);
                    if (gotBsz)
                    {
                        xmlWriter.WriteAttributeString("bubble-size", bSz.NumericValue.Text);
                    }
                    else
                    {
                        // Without a size for this key, every bubble gets size 1.
                        xmlWriter.WriteAttributeString("bubble-size", 1.ToString());
                    }

                    var solidFill = GetDataPointFill(seriesIndex, dpIdx);
                    if (solidFill != null)
                    {
                        DrawingUtil.TranslateProperty(solidFill, xmlWriter, m_SchemeColorHandler, "color");
                    }

                    xmlWriter.WriteEndElement();
                }

                dpIdx++;
            }
        }

        private void WriteScatterData(XmlWriter xmlWriter, Dictionary<int, NumericPoint> xValuesIdx, Dictionary<int, NumericPoint> yValuesIdx, int seriesIndex)
        {
            int dpIdx = 0;
            foreach (var kv in xValuesIdx)
            {
                NumericPoint y;
                // An x without a y is logged and skipped. dpIdx still advances so later points
                // keep their colors.
                if (!yValuesIdx.TryGetValue(kv.Key, out y))
                {
                    Logger.Debug("Error parsing the data for chart");
                }
                else
                {
                    xmlWriter.WriteStartElement("data");
                    xmlWriter.WriteAttributeString("x", kv.Value.NumericValue.Text);
                    xmlWriter.WriteAttributeString("y", y.NumericValue.Text);
                    var solidFill = GetDataPointFill(seriesIndex, dpIdx);
                    if (solidFill != null)
                    {
                        DrawingUtil.TranslateProperty(solidFill, xmlWriter, m_SchemeColorHandler, "color");
                    }

                    xmlWriter.WriteEndElement();
                }
                
                dpIdx++;
            }
        }

        /// <summary>
        /// Rounds value to 4 decimal places.
        /// </summary>
        /// <returns>Double represented as string.</returns>
        private string DefaultRounding(string value)
        {
            // Both the parse and the output use the invariant culture.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double doubleValue))
            {
                return value;
            }

            return Math.Round(doubleValue, 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one "data" element per value, named from the string cache when a name exists for
        /// the same key.
        /// </summary>
        private void WriteNameValueData(XmlWriter xmlWriter, Dictionary<int, NumericPoint> valuesIdx, Dictionary<int, StringPoint> strValIdx, int seriesIndex, OpenXmlCompositeElement ser)
        {
            int dPIdx = 0;
            // Custom per-point fills keyed by data-point index. SetSolidFills uses them when no
            // pie data-point color applies.
            var fillExtractedDict = ChartUtils.GetCustomSolidFillElements(ser.Descendants<DataPoint>());

            // Indexes of the data labels that carry an index value. An empty array makes every
            // point's label visible.
            uint[] labelsInfo = ser.Descendants<DataLabel>()
                                     .Where(x => x.Index.Val.HasValue).Select(x => (uint)x.Index.Val)
                                     .ToArray();

            foreach (var kv in valuesIdx)
            {
                xmlWriter.WriteStartElement("data");
                StringPoint strPt;
                if (!strValIdx.TryGetValue(kv.Key, out strPt))
                {
                    // Without a category name, the 1-based key becomes the name and the value is
                    // rounded. Example: key 0 with "2.500001" gives name "1" and value "2.5".
                    xmlWriter.WriteAttributeString("name", 
                                                   (kv.Key + 1).ToString());
                    xmlWriter.WriteAttributeString("value", DefaultRounding(kv.Value.NumericValue.Text));
                }
                else
                {
                    string name = strPt.NumericValue.Text;
                    if (m_ChartType == ChartType.ColumnChart)
                    {
                        // Column charts wrap each name to an equal share of the chart width.
                        // Example: a ChartWidth of 600 with 4 names gives 150.
                        name = WrapCategoryName(name, ChartWidth / strValIdx.Values.Count);
                    }
                    xmlWriter.WriteAttributeString("name", name);
                    // Values that do have a name are written as stored, without DefaultRounding.
                    xmlWriter.WriteAttributeString("value", kv.Value.NumericValue.Text);
                }

                // Here visibility is looked up by the point's key.
                SetLabelsVisibility(xmlWriter, labelsInfo, kv.Key);

                SetSolidFills(xmlWriter, seriesIndex, dPIdx, fillExtractedDict, kv);

                xmlWriter.WriteEndElement();
                dPIdx++;
            }
        }

        /// <summary>
        /// Writes category/value pairs from two numeric dictionaries. Nothing is written unless
        /// both dictionaries are non-null and non-empty.
        /// </summary>
        private void WriteData(XmlWriter xmlWriter, Dictionary<int, NumericPoint> values, Dictionary<int, NumericPoint> names, int seriesIndex, OpenXmlCompositeElement ser)
        {
            if (values == null || names == null || values.Count == 0 || names.Count == 0)
                return;

            int dPIdx = 0;
            var fillExtractedDict = ChartUtils.GetCustomSolidFillElements(ser.Descendants<DataPoint>());
            
            uint[] labelsInfo = ser.Descendants<DataLabel>()
                                     .Where(x => x.Index.Val.HasValue).Select(x => (uint)x.Index.Val)
                                     .ToArray();
            
            foreach (var kv in values)
            {
                xmlWriter.WriteStartElement("data");
                NumericPoint np;
                if (!names.TryGetValue(kv.Key, out np))
                {
                    // A value without a matching category gets its 1-based key as its name.
                    xmlWriter.WriteAttributeString("name", (kv.Key + 1).ToString());
                    xmlWriter.WriteAttributeString("value", kv.Value.NumericValue.Text);
                }
                else
                {
                    xmlWriter.WriteAttributeString("name", np.NumericValue.Text);
                    xmlWriter.WriteAttributeString("value", kv.Value.NumericValue.Text);
                }

                // Here visibility is looked up by the running position dPIdx, which matches the
                // key only when the keys are 0, 1, 2 and so on in order.
                SetLabelsVisibility(xmlWriter, labelsInfo, dPIdx);
                
                SetSolidFills(xmlWriter, seriesIndex, dPIdx, fillExtractedDict, kv);

                xmlWriter.WriteEndElement();
                dPIdx++;
            }
        }

        /// <summary>
        /// Pie data-point colors take precedence. Otherwise a custom fill for the point's key is
        /// written, or "none".
        /// </summary>
        private void SetSolidFills(XmlWriter xmlWriter, int seriesIndex, int dpIdx, Dictionary<uint, SolidFill> solidFills, KeyValuePair<int, NumericPoint> iter)
        {
            var solidFill = GetDataPointFill(seriesIndex, dpIdx);
            
            if (solidFill != null)
            {
                DrawingUtil.TranslateProperty(solidFill, xmlWriter, m_SchemeColorHandler, "color");
                return;
            }

            OverrideByCustomBarColor(xmlWriter, solidFills, (uint)iter.Key);
        }

        /// <summary>
        /// Example: labels {1, 3} make points 1 and 3 visible and every other point hidden. With no
        /// indexed labels, every point is visible.
        /// </summary>
        private static void SetLabelsVisibility(XmlWriter xmlWriter, uint[] labelsInfo, int dpIdx)
        {
            if (labelsInfo.Length == 0)
            {
                xmlWriter.WriteAttributeString("visible", "true");
                return;
            }
            
            if (labelsInfo.Contains((uint)dpIdx))
                xmlWriter.WriteAttributeString("visible", "true");
            else
                xmlWriter.WriteAttributeString("visible", "false");
        }

        /// <summary>
        /// Writes the custom bar color if one is found for the index, otherwise writes no color.
        /// </summary>
        /// <param name="xmlWriter"></param>
        /// <param name="fills"></param>
        /// <param name="index"></param>
        private void OverrideByCustomBarColor(XmlWriter xmlWriter, IReadOnlyDictionary<uint, SolidFill> fills, UInt32 index)
        {
            if (fills.TryGetValue(index, out var customSolidFill))
            {
                DrawingUtil.TranslateProperty(customSolidFill, xmlWriter, m_SchemeColorHandler, "color");
            }
            else
            {
                xmlWriter.WriteAttributeString("color", "none");
            }
        }

        /// <summary>
        /// Each explicit newline starts a new segment, and empty segments are dropped. Every
        /// segment is then broken to fit maxWidth, and the lines are joined with newlines.
        /// </summary>
        private string WrapCategoryName(string name, float maxWidth)
        {
            var lines = new List<string>();

            var breaks = name.Split(new []{'\n'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var br in breaks)
            {
                var lineBreakingUtils =
                    new LayoutEngine.LineBreakingAlgorithmUtils(br, maxWidth, true, true, true, true, m_Font, SpaceSize);
                while (lineBreakingUtils.HasMore())
                {
                    lines.Add(lineBreakingUtils.GetNextLine());
                }
            }

            return string.Join("\n", lines.ToArray());
        }
        #endregion

        /// <summary>
        /// The given handler colors series-level attributes, while data-point colors use the
        /// handler passed to the constructor.
        /// </summary>
        internal void Write(XmlWriter xmlWriter, ISchemeColorHandler schemeColorHandler)
        {
            WriteSeries(xmlWriter, schemeColorHandler);
        }

        private void WriteSeries(XmlWriter xmlWriter, ISchemeColorHandler schemeColorHandler)
        {
            // Unsupported charts write no series at all.
            if (m_ChartType == ChartType.Unsupported)
                return;

            // Counts series in list order and serves as the seriesIndex for data-point colors and
            // the index for default names and axis ids.
            int idx = 0;

            foreach (OpenXmlCompositeElement serie in m_ChartSeries)
            {
                xmlWriter.WriteStartElement("series");

                xmlWriter.WriteAttributeString("type", m_ChartType.ToString());

                string serName = ChartUtils.GetSeriesName(serie, idx);
                xmlWriter.WriteAttributeString("title", serName);

                string serAxisId = ChartUtils.GetAxisId(serie, idx);
                xmlWriter.WriteAttributeString("axis", serAxisId);
                xmlWriter.WriteAttributeString("grouping", m_GroupingStyle.ToString());
                xmlWriter.WriteAttributeString("opacity", "1");
                // Only scatter charts carry a scatter style other than None, so only they get this
                // attribute.
                if (m_ScatterStyle != ChartScatterStyle.None)
                {
                    xmlWriter.WriteAttributeString("scatter-style", m_ScatterStyle.ToString());
                }

                if (serie.Parent is DoughnutChart)
                {
                    var (angle, holeSize) = ChartUtils.GetDoughnutChartProperties(serie);

                    if (!string.IsNullOrEmpty(angle))
                        xmlWriter.WriteAttributeString("angle", angle);

                    // The hole-size attribute is guarded by the angle value, so it is written only
                    // when angle is non-empty.
                    if (!string.IsNullOrEmpty(angle))
                        xmlWriter.WriteAttributeString("hole-size", holeSize);
                }

                SolidFill fill = null;

                var chartShapeProperties = serie.GetFirstChild<ChartShapeProperties>();
                // Series colors come from the series shape properties. SeriesMarkers colors come
                // from the marker's own shape properties. DataPoints colors are written per data
                // element instead.
                if (m_ColorArea == ChartColorArea.Series)
                {
                    fill = ChartUtils.GetSolidFillElement(chartShapeProperties, m_ColorType);
                }
                else if (m_ColorArea == ChartColorArea.SeriesMarkers)
                {
                    var marker = serie.GetFirstChild<Marker>();
                    if (marker != null)
                    {
                        fill = ChartUtils.GetSolidFillElement(marker.GetFirstChild<ChartShapeProperties>(), m_ColorType);
                    }
                }

                if (fill != null)
                {
                    DrawingUtil.TranslateProperty(fill, xmlWriter, schemeColorHandler, "color");
                }

                var marker2 = serie.GetFirstChild<Marker>();
                // An explicit "none" marker symbol turns off data markers. A missing symbol writes
                // no attribute.
                if (marker2 != null && marker2.Symbol != null && marker2.Symbol.Val != null && marker2.Symbol.Val.Value == MarkerStyleValues.None)
                {
                    xmlWriter.WriteAttributeString("data-markers", "false");
                }

                // The outline color is written whenever an outline exists, using the same stroke
                // or fill choice as the series color.
                var outline = chartShapeProperties?.GetFirstChild<Outline>();
                if (outline != null)
                    DrawingUtil.TranslateProperty(ChartUtils.GetSolidFillElement(outline, m_ColorType), xmlWriter, schemeColorHandler, "outlineColor");

                var dataLabels = GetDataLabels(serie);
                if (dataLabels != null)
                {
                    // A manual layout forces "OutsideEnd" even when a position is given. Without
                    // either, "OutsideEnd" is also the default.
                    var (labelPosition, manualLayout) = ExtractSeriesLabelPosition(dataLabels, serie);
                    if (labelPosition != null || manualLayout != null)
                    {
                        xmlWriter.WriteAttributeString("labelPosition", manualLayout != null ? "OutsideEnd" : labelPosition.ToString());
                    }
                    else
                    {
                        xmlWriter.WriteAttributeString("labelPosition", "OutsideEnd");
                    }
                }

                // This attribute is always written and falls back to "#000" when no color is
                // found.
                xmlWriter.WriteAttributeString("labelTextColor", ExtractSeriesLabelTextColor(serie));

                //Add actual data for the chart
                AddDataToChart(xmlWriter, serie, idx);

                xmlWriter.WriteEndElement(); //</series>
                idx++;
            }
        }

        private DataLabels GetDataLabels(OpenXmlCompositeElement serie)
        {
            // Takes the first DataLabels anywhere under the series, or null.
            var dataLabels = serie.Descendants<DataLabels>().FirstOrDefault();
            if (dataLabels == null)
            {
                return null;
            }

            return dataLabels;
        }

        private (DataLabelPositionValues? labelPosition, ManualLayout manualLayout) ExtractSeriesLabelPosition(DataLabels dataLabels, OpenXmlCompositeElement serie)
        {
            if (dataLabels == null)
            {
                return default;
            }

            // A manual layout is looked up only when a DataLabelPosition exists. Without a
            // position, both tuple parts are null.
            var dataLabelPosition = dataLabels.Descendants<DataLabelPosition>().FirstOrDefault();
            if (dataLabelPosition != null)
            {
                var manualLayout = dataLabels.Descendants<ManualLayout>().FirstOrDefault();
                return (dataLabelPosition.Val.Value, manualLayout);
            }

            return default;
        }

        /// <summary>
        /// Searches the first DataLabels paragraph properties, then the first paragraph properties
        /// anywhere in the series, and falls back to "#000".
        /// </summary>
        public string ExtractSeriesLabelTextColor(OpenXmlCompositeElement serie)
        {
            string defaultTextColor = "#000";
            
            var dataLabels = serie.Descendants<DataLabels>().FirstOrDefault();
            if (dataLabels == null)
                return defaultTextColor;
            var paraProps = dataLabels.Descendants<ParagraphProperties>().FirstOrDefault();

            if (paraProps == null || !TryGetColor(paraProps, out var textColor)) 
            {
                // This second search also covers the case where the data-label properties exist
                // but yield no color.
                paraProps = serie.Descendants<ParagraphProperties>().FirstOrDefault();
                if (paraProps == null || !TryGetColor(paraProps, out textColor)) 
                {
                    return defaultTextColor;
                }
            }

            return textColor;
        }

        private SolidFill GetDataPointFill(int seriesIndex, int dpIndex)
        {
            // Returns colors only for pie charts. For every other color area it returns null, so
            // callers fall back to custom fills or series colors.
            if (m_ColorArea != ChartColorArea.DataPoints)
                return null;
            var dpFillList = m_DataPointColors[seriesIndex];
            // A position past the end of the series' color list returns null instead of throwing,
            // so points beyond the listed colors go uncolored here.
            if (dpIndex < 0 || dpIndex >= dpFillList.Count)
                return null;
            return dpFillList[dpIndex];
        }
    }
}
