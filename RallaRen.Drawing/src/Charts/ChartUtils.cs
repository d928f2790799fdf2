/*
 * Reads an Open XML chart space with the DocumentFormat.OpenXml types and turns it into values a
 * renderer can use: category labels and numeric points keyed by point index, series names, fill
 * colors, layout rectangles and margins, and text fragments in JavaScript object-literal form for
 * axes, gridlines and backgrounds. Most public methods start from the ChartSpace, reach the plot
 * area through GetPlotArea and return an empty string, null, an empty rectangle or false when a
 * level is missing. Series-level helpers take a series element and read its children or its parent
 * chart-type element. Two helpers change the document they read: multi-level category text is
 * merged into the first-level points, and GetStringCacheMapping appends zero-width spaces to
 * repeated labels. No state is kept between calls apart from one compiled regex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RallaRen.DocumentConversion;
using DocumentFormat.OpenXml;

namespace RallaRen.Charts
{
    /// <summary>
    /// Holds only static helpers; each method works on the elements passed to it, and the only
    /// static field is a read-only regex.
    /// </summary>
    internal static class ChartUtils
    {
        /// <summary>
        /// Extracts the data from the series.
        /// </summary>
        /// <param name="ser">The series object.</param>
        /// <param name="strCachePoints">The list of category axis labels for this chart.</param>
        /// <param name="numCache">The series values.</param>
        /// <returns>Success/failure if all data.</returns>
        public static bool ExtractData(OpenXmlCompositeElement ser,
            out IEnumerable<DocumentFormat.OpenXml.Drawing.Charts.StringPoint> strCachePoints,
            ref DocumentFormat.OpenXml.Drawing.Charts.NumberingCache numCache)
        {
            // A null series returns false with no category points, and numCache keeps whatever the
            // caller passed in.
            if (ser == null)
            {
                strCachePoints = null;
                return false;
            }

            // Only the first category-axis-data element under the series is used. Without one the
            // series is reported as unusable even if it has values.
            var categoryAxisData = ser.Descendants<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData>();
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData catAxisData = categoryAxisData.Count() > 0 ? categoryAxisData.First() : null;
            if (catAxisData == null)
            {
                strCachePoints = null;
                return false;
            }

            // Points may be found in a String Cache...
            strCachePoints = GetPointsFromStringCache(catAxisData.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringCache>().FirstOrDefault());
            // Sources are tried in order: string cache, string literal, multi-level string cache,
            // and the first non-null one wins. A string cache that exists but holds no points
            // gives an empty sequence rather than null, so the later sources are then skipped.
            if (strCachePoints == null)
            {
                // Or a String Literal...
                strCachePoints = GetPointsFromStringLiteral(catAxisData.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringLiteral>().FirstOrDefault());
            }
            if (strCachePoints == null)
            {
                // Or a Multi-Level String Cache...
                strCachePoints = GetPointsFromMultilevelStringCache(catAxisData.Descendants<DocumentFormat.OpenXml.Drawing.Charts.MultiLevelStringCache>().FirstOrDefault());
            }

            // Getting the numbering cache should be a lot more straightforward.
            var numCaches = ser.Descendants<DocumentFormat.OpenXml.Drawing.Charts.NumberingCache>();
            // The numbering cache is the first one found anywhere beneath the series, in document
            // order. It is assigned before the category result is tested, so the caller still sees
            // it after a false return.
            numCache = numCaches.Count() > 0 ? numCaches.First() : null;
            // True needs both parts: categories from one of the three sources and a numbering
            // cache.
            if (numCache == null || strCachePoints == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a string reference cache element to a set of points.
        /// </summary>
        /// <param name="strCache"></param>
        /// <returns></returns>
        private static IEnumerable<DocumentFormat.OpenXml.Drawing.Charts.StringPoint> GetPointsFromStringCache(DocumentFormat.OpenXml.Drawing.Charts.StringCache strCache)
        {
            // Null here tells ExtractData to try the next category source.
            if (strCache == null)
            {
                return null;
            }
            // Returns the live point elements, not copies, in document order. The sequence is
            // lazy, so it reflects the cache when it is enumerated, and any edit to these points
            // changes the chart document itself.
            return strCache.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringPoint>();
        }

        /// <summary>
        /// Converts a string literal element into a set of points.
        /// </summary>
        /// <param name="stringLiteral"></param>
        /// <returns></returns>
        private static IEnumerable<DocumentFormat.OpenXml.Drawing.Charts.StringPoint> GetPointsFromStringLiteral(DocumentFormat.OpenXml.Drawing.Charts.StringLiteral stringLiteral)
        {
            if (stringLiteral == null)
            {
                return null;
            }
            // Literal points are deep-cloned into a new list, so later edits to them, such as the
            // uniqueness suffix added by GetStringCacheMapping, never reach the document. Only
            // direct children that are string points are taken; other children, such as the point
            // count, are skipped.
            var literalPoints = new List<DocumentFormat.OpenXml.Drawing.Charts.StringPoint>();
            foreach (OpenXmlElement e in stringLiteral.ChildElements)
            {
                if (e is DocumentFormat.OpenXml.Drawing.Charts.StringPoint)
                {
                    literalPoints.Add((DocumentFormat.OpenXml.Drawing.Charts.StringPoint)e.CloneNode(true));
                }
            }
            return literalPoints;
        }

        /// <summary>
        /// Converts a multi-level string cache to a set of points.
        /// </summary>
        /// <param name="strCache">The incoming String Cache, known to be a multi-level string cache.</param>
        /// <returns>The strings contained within the string cache.</returns>
        private static IEnumerable<DocumentFormat.OpenXml.Drawing.Charts.StringPoint> GetPointsFromMultilevelStringCache(DocumentFormat.OpenXml.Drawing.Charts.MultiLevelStringCache strCache)
        {
            // Null tells ExtractData that no category source was found.
            if (strCache == null)
            {
                return null;
            }

            // Find the first level (i.e., the bottom level).
            var firstLevel = strCache.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Level>().FirstOrDefault();
            // Only the first level's points become result entries. If the cache has no level at
            // all, null is returned and the series ends up with no categories.
            if (firstLevel != null) {

                // Find all the string contained within it.
                Dictionary<uint, DocumentFormat.OpenXml.Drawing.Charts.StringPoint> indexedStrings = firstLevel.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringPoint>().ToDictionary(p => p.Index.Value);

                // Walk up each additional level, concatenating with a \n each other.
                foreach (var higherLevel in strCache.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Level>().Skip(1))
                {
                    // Each higher-level point is matched by index to a first-level point, and its
                    // text is appended after a newline. For example, first level index 0 "Q1" and
                    // second level index 0 "North" give "Q1\nNorth". First-level points with no
                    // match keep their own text. A higher-level index missing from the first level
                    // throws, as does a repeated first-level index when the dictionary is built.
                    foreach (var strPoint in higherLevel.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringPoint>()) 
                    {
                        // The live first-level elements are changed in place, so the chart
                        // document now holds the merged labels. Calling this again on the same
                        // cache appends the higher levels a second time.
                        indexedStrings[strPoint.Index.Value].NumericValue.Text = indexedStrings[strPoint.Index.Value].NumericValue.Text + "\n";
                        indexedStrings[strPoint.Index.Value].NumericValue.Text = indexedStrings[strPoint.Index.Value].NumericValue.Text + strPoint.NumericValue.Text;
                    }
                }

                // Output concatenated strings.
                return indexedStrings.Values;
            }
            return null;

        }

        /// <summary>
        /// Extracts the data from the series.
        /// </summary>
        /// <param name="values">The series object.</param>
        /// <param name="numCache">The series values.</param>
        /// <returns>Success/failure if all data.</returns>
        public static bool ExtractData(IEnumerable<DocumentFormat.OpenXml.Drawing.Charts.Values> values, ref DocumentFormat.OpenXml.Drawing.Charts.NumberingCache numCache)
        {
            // This overload works on value elements already collected by the caller. A null
            // collection returns false without touching numCache.
            if (values == null)
            {
                return false;
            }
            // Only the first value element is read; an empty collection returns false.
            DocumentFormat.OpenXml.Drawing.Charts.Values val = values.Count() > 0 ? values.First() : null;
            if (val == null)
            {
                return false;
            }
            // Values given as a number literal rather than a number reference have no numbering
            // cache here. The result is false and numCache is left as it was.
            if (val.NumberReference == null)
            {
                return false;
            }
            // numCache is overwritten before the null test. A reference with no cache therefore
            // sets the caller's variable to null and returns false.
            numCache = val.NumberReference.NumberingCache;
            if (numCache == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the series name.
        /// </summary>
        /// <param name="ser">The series element.</param>
        /// <param name="seriesIndex">The series index.</param>
        /// <returns></returns>
        public static string GetSeriesName(OpenXmlCompositeElement ser, int seriesIndex)
        {
            // The fallback name is one-based, so index 0 becomes "Series 1" and index 2 "Series
            // 3". An empty cached name also triggers it.
            var name = GetSeriesNameImpl(ser, seriesIndex);
            if (string.IsNullOrEmpty(name))
            {
                name = "Series " + (seriesIndex + 1);
            }
            return name;
        }

        /// <summary>
        /// Gets the series name.
        /// </summary>
        /// <param name="ser">The series element.</param>
        /// <param name="seriesIndex">An optional argument.</param>
        /// <returns></returns>
        private static string GetSeriesNameImpl(OpenXmlCompositeElement ser, int seriesIndex)
        {
            // The lookup follows series text, then string reference, then string cache, then first
            // point. A miss at any step returns the empty string, which GetSeriesName replaces
            // with the fallback. Series text that is not held in a string reference therefore
            // always produces the fallback.
            var name = string.Empty;

            var seriesTextElement = ser.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.SeriesText>();
            if (seriesTextElement == null)
            {
                return name;
            }
            var stringReference = seriesTextElement.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.StringReference>();
            if (stringReference == null)
            {
                return name;
            }
            var cache = stringReference.StringCache;
            if (cache == null)
            {
                return name;
            }
            var strPoint = cache.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.StringPoint>();
            // Any non-null text is returned, including an empty one, which the caller then
            // replaces with the fallback.
            if (strPoint != null && strPoint.NumericValue != null && strPoint.NumericValue.Text != null)
            {
                name = strPoint.NumericValue.Text;
            }

            return name;
        }

        /// <summary>
        /// Parses the doughnut chart properties from the element.
        /// </summary>
        /// <param name="ser">The series element.</param>
        /// <returns>The parameters for the doughnut chart (firstSliceAngle, holeSize).</returns>
        public static (string, string) GetDoughnutChartProperties(OpenXmlCompositeElement ser)
        {
            // The first-slice angle and hole size sit on the chart-type element that holds the
            // series, so they are read from the series' parent. Each item is null when its element
            // or value is missing. A null series throws.
            var parent = ser.Parent;
            var firstSliceAngle = parent.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.FirstSliceAngle>()?.Val?.ToString();
            var holeSize = parent.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.HoleSize>()?.Val?.ToString();

            return (firstSliceAngle, holeSize);
        }

        /// <summary>
        /// Gets the ValueAxis id.
        /// </summary>
        /// <param name="ser">The series element.</param>
        /// <param name="seriesIndex">The series index.</param>
        /// <returns></returns>
        public static string GetAxisId(OpenXmlCompositeElement ser, int seriesIndex)
        {
            // When no matching axis is found, the same "Series N" text as for names is used. The
            // result may therefore be that text rather than an axis id.
            var id = GetAxisIdImpl(ser, seriesIndex);
            if (string.IsNullOrEmpty(id))
            {
                id = "Series " + (seriesIndex + 1);
            }
            return id;
        }

        /// <summary>
        /// Gets the ValueAxis id.
        /// </summary>
        /// <param name="ser">The series element.</param>
        /// <param name="seriesIndex">An optional argument.</param>
        /// <returns></returns>
        private static string GetAxisIdImpl(OpenXmlCompositeElement ser, int seriesIndex)
        {
            var id = string.Empty;

            // The series' parent, the chart-type element, lists the ids of the axes its series
            // use. The parent of that element holds the axis definitions themselves.
            var parent = ser.Parent;

            List<DocumentFormat.OpenXml.Drawing.Charts.AxisId> axisIds = new List<DocumentFormat.OpenXml.Drawing.Charts.AxisId>();
            foreach (OpenXmlElement elem in parent.ChildElements)
            {
                    if (elem is DocumentFormat.OpenXml.Drawing.Charts.AxisId)
                    {
                        axisIds.Add((DocumentFormat.OpenXml.Drawing.Charts.AxisId)elem);
                    }
            }

            OpenXmlElement grandparent = parent.Parent;

            List<DocumentFormat.OpenXml.Drawing.Charts.ValueAxis> valueAxes = new List<DocumentFormat.OpenXml.Drawing.Charts.ValueAxis>();
            // Only value axes positioned left or right are candidates; value axes at the top or
            // bottom are ignored. A value axis without a position element throws here.
            foreach (OpenXmlElement elem in grandparent.ChildElements)
            {
                if (elem is DocumentFormat.OpenXml.Drawing.Charts.ValueAxis)
                {
                    var position = elem.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisPosition>();

                    if (position.Val.InnerText == "l" || position.Val.InnerText == "r")
                    {
                        valueAxes.Add((DocumentFormat.OpenXml.Drawing.Charts.ValueAxis)elem);
                    }
                }
            }

            // Every candidate is checked against every id, and later matches overwrite earlier
            // ones. So the last matching candidate in document order wins. Example: left axis 100
            // and right axis 200, both referenced, give "200".
            foreach (var va in valueAxes)
            {
                foreach (var ai in axisIds)
                {
                    if (va.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisId>().Val.InnerText == ai.Val.InnerText)
                    {
                        id = ai.Val.InnerText;
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Tries to extract the solidfill element for a given series.
        /// </summary>
        /// <param name="spPr"></param>
        /// <returns></returns>
        public static DocumentFormat.OpenXml.Drawing.SolidFill GetSolidFillElement(OpenXmlCompositeElement spPr, ChartColorType colorType)
        {
            // A null shape-properties element means the series or point sets no fill, so null is
            // returned.
            if (spPr == null)
            {
                return null;
            }

            // For strokes the fill comes from the outline child. For any other color type it is
            // the shape's own solid fill. Gradient, pattern or no-fill children are not examined
            // and give null.
            if (colorType == ChartColorType.Stroke)
            {
                var outline = spPr.GetFirstChild<DocumentFormat.OpenXml.Drawing.Outline>();
                if (outline == null)
                {
                    return null;
                }

                // Null when the outline has no solid fill.
                return outline.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>();
            } 
            else 
            {
                return spPr.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>();
            }
                
            
        }

        /// <summary>
        /// Tries to extract the solidfill elements for a set of custom data points.
        /// </summary>
        /// <param name="dPts">The set of data points.</param>
        /// <returns>A mapping of data point indices to their solid fill elements.</returns>
        public static Dictionary<uint, DocumentFormat.OpenXml.Drawing.SolidFill> GetCustomSolidFillElements(IEnumerable<DocumentFormat.OpenXml.Drawing.Charts.DataPoint> dPts)
        {
            // Create a list of elements to be populated with additional index-fill pairs
            Dictionary<uint, DocumentFormat.OpenXml.Drawing.SolidFill> fills = new Dictionary<uint, DocumentFormat.OpenXml.Drawing.SolidFill>();

            // Foreach dPt in the set,
            foreach (var dPt in dPts)
            {
                // The cast only widens the type so the generic Descendants search can be used.
                var dPtElement = (OpenXmlElement)dPt;

                // Find the first index element
                var dPtIndex = dPtElement.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Index>().FirstOrDefault();

                // Find the first fill element
                var dPtFill = dPtElement.Descendants<DocumentFormat.OpenXml.Drawing.SolidFill>().FirstOrDefault();

                // Add both to the fill dictionary
                if (dPtIndex != null && dPtFill != null)
                {
                    // Each data point's own index keys its fill. A point missing either an index
                    // or a solid fill is skipped, and two points with the same index throw. Both
                    // elements are taken as the first found among all descendants in document
                    // order, so a solid fill inside an outline is used when it is the first one
                    // reached.
                    fills.Add(UInt32Value.ToUInt32(dPtIndex.Val), dPtFill);
                }
            }

            return fills;
        }

        /// <summary>
        /// Obtains a dictionary indexed by the point index.
        /// </summary>
        /// <param name="NumberingCache">The Numbering Cache to lookup.</param>
        /// <returns>An indexed set of Numeric points.</returns>
        public static Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.NumericPoint> GetNumberingCacheMapping(DocumentFormat.OpenXml.Drawing.Charts.NumberingCache NumberingCache)
        {
            // Define a dictionary with a modest initial capacity, likely to be the most common length of numeric descendants, to be faster.
            Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.NumericPoint> values = new Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.NumericPoint>(10);

            // If the incoming numbering cache (and thus all its descendants) defined,
            if (NumberingCache != null)
            {
                // Foreach numeric point in that cache,
                foreach (var nPoint in NumberingCache.Descendants<DocumentFormat.OpenXml.Drawing.Charts.NumericPoint>())
                {
                    // Keys come from each point's idx value, not its position, so gaps are kept:
                    // points 0, 1 and 3 give keys 0, 1 and 3 with no key 2. A repeated index
                    // throws. A point without idx fails when Index.Value is read. A null cache
                    // gives an empty dictionary.
                    var index = (int)nPoint.Index.Value;
                    values.Add(index, nPoint);
                }

            }

            // Return the resulting indexed dictionary.
            return values;
        }

        /// <summary>
        /// Obtains a dictionary indexed by the point index.
        /// </summary>
        /// <param name="NumberLiteral">The Number Literal to lookup.</param>
        /// <returns>An indexed set of Numeric points.</returns>
        public static Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.NumericPoint> GetNumberLiteralMapping(DocumentFormat.OpenXml.Drawing.Charts.NumberLiteral NumberLiteral)
        {
            // Define a dictionary with a modest initial capacity, likely to be the most common length of numeric descendants, to be faster.
            Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.NumericPoint> values = new Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.NumericPoint>(10);

            // If the incoming number literal (and thus all its descendants) defined,
            if (NumberLiteral != null)
            {
                // Foreach numeric point in that literal,
                foreach (var nPoint in NumberLiteral.Descendants<DocumentFormat.OpenXml.Drawing.Charts.NumericPoint>())
                {
                    // Uses the same keying, duplicate rule and empty result as the numbering-cache
                    // mapping, applied to literal values.
                    var index = (int)nPoint.Index.Value;
                    values.Add(index, nPoint);
                }

            }

            // Return the resulting indexed dictionary.
            return values;
        }

        /// <summary>
        /// Obtains a dictionary with all the unique strings in the set.
        /// </summary>
        /// <param name="stringCache">The string points to lookup.</param>
        /// <returns>An indexed set of string points.</returns>
        public static Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.StringPoint> GetStringCacheMapping(IEnumerable<DocumentFormat.OpenXml.Drawing.Charts.StringPoint> stringCache)
        {
            // Define a dictionary with a modest initial capacity, likely to be the most common length of string descendants, to be faster.
            Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.StringPoint> values = new Dictionary<int, DocumentFormat.OpenXml.Drawing.Charts.StringPoint>(10);

            // If the string cache has some values,
            if (stringCache != null)
            {
                // Foreach point in the string cache,
                foreach (var strp in stringCache)
                {
                    // Keys are the points' idx values, so the dictionary can be sparse, as with
                    // the numeric mappings.
                    var index = (int)strp.Index.Value;

                    // Although we don't have the indices, we can just add dummy characters to the end of consecutive values to preserve uniqueness if necessary.
                    while (values.Values.Where(t => t.NumericValue.Text == strp.NumericValue.Text).Count() > 0)
                    {
                        // Each repeat of an earlier label gets one more zero-width space until no
                        // stored label matches. For example, three "A" labels become "A", "A" plus
                        // one zero-width space, and "A" plus two, so they stay distinct strings
                        // while looking the same. The text is changed on the point itself, which
                        // for string-cache points is the document element. Each test scans all
                        // stored values, so the cost grows with the square of the label count.
                        strp.NumericValue.Text = strp.NumericValue.Text + "\u200B";
                    }

                    // A repeated index still throws here, even after the text has been made
                    // unique.
                    values.Add(index, strp);
                }

            }

            // Return the resulting indexed dictionary.
            return values;
        }

        /// <summary>
        /// Parses the grouping and sets the value in charting properties.
        /// </summary>
        /// <param name="grouping">The grouping.</param>
        public static ChartGroupingStyle ParseGrouping(DocumentFormat.OpenXml.Drawing.Charts.Grouping grouping)
        {
            // A missing element or missing value yields Standard, as does any value not listed.
            if (grouping != null && grouping.Val != null)
            {
                switch (grouping.Val.Value)
                {
                    case DocumentFormat.OpenXml.Drawing.Charts.GroupingValues.PercentStacked:
                        return ChartGroupingStyle.PercentStacked;
                    case DocumentFormat.OpenXml.Drawing.Charts.GroupingValues.Stacked:
                        return ChartGroupingStyle.Stacked;
                    case DocumentFormat.OpenXml.Drawing.Charts.GroupingValues.Standard:
                        return ChartGroupingStyle.Standard;
                }
            }
            return ChartGroupingStyle.Standard;
        }

        /// <summary>
        /// Parses the grouping and sets the value in charting properties.
        /// </summary>
        /// <param name="barGrouping">The bar grouping.</param>
        public static ChartGroupingStyle ParseGrouping(DocumentFormat.OpenXml.Drawing.Charts.BarGrouping barGrouping)
        {
            // Bar groupings add Clustered. A missing element or value still falls back to
            // Standard, not Clustered.
            if (barGrouping != null && barGrouping.Val != null)
            {
                switch (barGrouping.Val.Value)
                {
                    case DocumentFormat.OpenXml.Drawing.Charts.BarGroupingValues.Clustered:
                        return ChartGroupingStyle.Clustered;
                    case DocumentFormat.OpenXml.Drawing.Charts.BarGroupingValues.PercentStacked:
                        return ChartGroupingStyle.PercentStacked;
                    case DocumentFormat.OpenXml.Drawing.Charts.BarGroupingValues.Stacked:
                        return ChartGroupingStyle.Stacked;
                    case DocumentFormat.OpenXml.Drawing.Charts.BarGroupingValues.Standard:
                        return ChartGroupingStyle.Standard;
                }
            }
            return ChartGroupingStyle.Standard;
        }


        /// <summary>
        /// Gets the plot area.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        public static DocumentFormat.OpenXml.Drawing.Charts.PlotArea GetPlotArea(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            // A null chart space throws here. Null is returned when there is no chart or no plot
            // area.
            DocumentFormat.OpenXml.Drawing.Charts.Chart chart = chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>();

            if (chart == null)
            {
                return null;
            }
            return chart.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.PlotArea>();
        }

        /// <summary>
        /// Returns the first category axis' label rotation in degrees, or 0 when any element on the
        /// path is missing. A null chart space throws through GetPlotArea.
        /// </summary>
        public static float ParseCategoryLabelsRotation(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            float rotation = 0f;

            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);
            if (plotArea == null)
            {
                return rotation;
            }

            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis catAxis = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>();
            if (catAxis == null)
            {
                return rotation;
            }

            DocumentFormat.OpenXml.Drawing.Charts.TextProperties catAxisProps = catAxis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.TextProperties>();

            if (catAxisProps == null)
            {
                return rotation;
            }

            DocumentFormat.OpenXml.Drawing.BodyProperties bodyProps = catAxisProps.GetFirstChild<DocumentFormat.OpenXml.Drawing.BodyProperties>();

            if (bodyProps == null || bodyProps.Rotation == null)
            {
                return rotation;
            }

            // DrawingML angles are in 60000ths of a degree, so the range kept is -90 to +90
            // degrees; -2700000, for instance, is -45 degrees in that unit. A rotation outside the
            // range leaves 0.
            if (bodyProps.Rotation.Value >= -5400000 && bodyProps.Rotation.Value <= 5400000)
            {
                rotation = DrawingUtil.OOST_AngleToDegrees(bodyProps.Rotation.Value);
            }

            return rotation;
        }

        /// <summary>
        /// Returns an upper-case "#RRGGBB" string for the text's solid fill, or null so callers can
        /// chain a fallback with ??.
        /// </summary>
        public static string ParseTextColor(OpenXmlElement textProperties, ISchemeColorHandler schemeColorHandler)
        {
            if (textProperties == null)
            {
                return null;
            }

            // The first default-run-properties element in document order decides the color. Later
            // paragraphs or levels are not consulted.
            var defaultRunProperties = textProperties.Descendants<DocumentFormat.OpenXml.Drawing.DefaultRunProperties>().FirstOrDefault();
            if (defaultRunProperties == null)
            {
                return null;
            }

            var fillElement = defaultRunProperties.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>();
            if (fillElement != null)
            {
                // Only a solid fill is used. A missing fill or an empty hex result gives null.
                var hexString = DrawingUtil.ParseColor(fillElement, schemeColorHandler);
                if (!string.IsNullOrEmpty(hexString))
                {
                    // The hex from ParseColor gets a '#' prefix, is parsed by
                    // ColorTranslator.FromHtml and is re-emitted from its red, green and blue
                    // channels. For example, "1f4e79" becomes "#1F4E79".
                    Color transformedColor = ColorTranslator.FromHtml("#" + hexString);
                    return string.Format("#{0:X2}{1:X2}{2:X2}", transformedColor.R, transformedColor.G, transformedColor.B);
                }
            }

            return null;
        }

        /// <summary>
        /// An empty string means there is no plot area or category axis. Null means neither the
        /// axis nor the default style supplied a color.
        /// </summary>
        public static string ParseCategoryAxisColor(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace, OpenXmlElement defaultTextStyle, ISchemeColorHandler schemeColorHandler)
        {
            var result = "";
            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);

            if (plotArea == null)
            {
                return result;
            }

            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis catAxis = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>();
            if (catAxis == null)
            {
                return result;
            }

            // The axis' own text properties are tried first, then the chart-wide default text
            // style.
            return ParseTextColor(catAxis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.TextProperties>(), schemeColorHandler) ?? ParseTextColor(defaultTextStyle, schemeColorHandler);
        }

        /// <summary>
        /// Reads only the chart space's own shape properties, the outer chart area, and returns a
        /// background property fragment.
        /// </summary>
        public static string ParseChartArea(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            if (chartSpace == null)
            {
                return string.Empty;
            }

            // Every path except a null chart space yields a fragment of the form background: "..."
            // . The value is filled in only for an RGB solid fill that carries a non-zero alpha.
            string ProperColor = string.Empty;

            if (chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties>() != null)
            {
                var ChartShapeProperties = chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties>();
                if (ChartShapeProperties.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>() != null)
                {
                    var Color = ChartShapeProperties.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>();
                    if (Color.RgbColorModelHex != null && Color.RgbColorModelHex.Val.Value != null)
                    {
                        var Opacity = Color.RgbColorModelHex.GetFirstChild<DocumentFormat.OpenXml.Drawing.Alpha>();

                        // Alpha is in thousandths of a percent, so Val 50000 becomes an opacity of
                        // 0.5, which is passed to ColorBlender with the '#'-prefixed hex. A fill
                        // with no alpha element or alpha 0, a scheme color, or any other non-RGB
                        // color gets an empty background value.
                        if (Opacity != null && Opacity.Val != null && Opacity.Val != 0)
                        {
                            ColorBlender colorBlender = new ColorBlender("#" + Color.RgbColorModelHex.Val.Value, Opacity.Val.Value * 0.00001);
                            var ProperBackColorvalue = colorBlender.GetBlendedColor();
                            ProperColor = "background: \"" + ProperBackColorvalue + "\"";
                        }
                        else
                        {
                            ProperColor = "background: \"\"";
                        }
                    }
                    else
                    {
                        ProperColor = "background: \"\"";
                    }
                }
                else
                {
                    ProperColor = "background: \"\"";
                }
            }
            else
            {
                ProperColor = "background: \"\"";
            }
            return ProperColor;
        }

        /// <summary>
        /// Builds the same kind of background fragment as ParseChartArea, from the plot area
        /// instead of the chart space.
        /// </summary>
        public static string ParsePlotAreaBackground(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            if (chartSpace == null)
            {
                return string.Empty;
            }

            if (chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>() == null)
            {
                return string.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.PlotArea PlotAreaElement = GetPlotArea(chartSpace);

            if (PlotAreaElement == null)
            {
                return string.Empty;
            }

            string result = string.Empty;


            // Only an RGB solid fill on the plot area's shape properties is used, and its hex is
            // written after '#' unchanged. Alpha is not applied here, and scheme colors give an
            // empty background value.
            if (PlotAreaElement.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.ShapeProperties>() != null)
            {
                var ShapePropertiesElement = PlotAreaElement.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.ShapeProperties>();
                if (ShapePropertiesElement.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>() != null)
                {
                    var Color = ShapePropertiesElement.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>();
                    if (Color.RgbColorModelHex != null && Color.RgbColorModelHex.Val.Value != null)
                    {
                        result = "background: \"#" + Color.RgbColorModelHex.Val.Value + "\"";
                    }
                    else
                    {
                        result = "background: \"\"";
                    }
                }
                else
                {
                    result = "background: \"\"";
                }
            }
            else
            {
                result = "background: \"\"";
            }

            return result;

        }

        /// <summary>
        /// Parses the plot area offsets.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        /// <param name="chartBounds">The bounding rectangle for the chart.</param>
        /// <returns>An array of relative positions.</returns>
        /// <remarks>Ordering is <see cref="ChartSpacingStyle"/></remarks>
        public static float[] ParsePlotAreaMargins(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace, RectangleF chartBounds)
        {
            // Returns null, not an array, whenever margins cannot be computed, so callers must
            // test for null.
            if (chartSpace == null)
            {
                return null;
            }

            if (chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>() == null)
            {
                return null;
            }

            var plotArea = GetPlotArea(chartSpace);
            // Only a plot area with a manual layout produces margins.
            if (plotArea == null || plotArea.Layout == null || plotArea.Layout.ManualLayout == null)
            {
                return null;
            }

            DocumentFormat.OpenXml.Drawing.Charts.ManualLayout manualLayout = plotArea.Layout.ManualLayout;
            if (manualLayout == null)
            {
                return null;
            }

            // Both lookups go through the first category axis. Either is null when that axis or
            // element is missing, and LeavePositionAsIs treats a missing position as "use the
            // chart edge".
            var axPos = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisPosition>();
            var autolabeled = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled>();
            // ParseBoundingBox uses only the width and height of chartBounds, so bbox is measured
            // from the origin. The right and bottom margins are taken against chartBounds.Right
            // and Bottom.
            var bbox = ParseBoundingBox(manualLayout, chartBounds);
            // The order is top, right, bottom, left. Top uses the layout edge only when the
            // category axis is not at the bottom and auto-labeling is not switched off with "0".
            // Left checks the position alone. Right and bottom are gaps to the chart edge, clamped
            // at 0. Example: bounds 0,0,400,300 with bbox X 40, Y 30, width 320 and height 240
            // give right 40 and bottom 30.
            var margins = new float[] {
                LeavePositionAsIs(axPos, autolabeled) ? bbox.Top : chartBounds.Top,
                Math.Max(chartBounds.Right - bbox.Right, 0),
                Math.Max(chartBounds.Bottom - bbox.Bottom, 0),
                LeavePositionAsIs(axPos) ? bbox.Left : chartBounds.Left,
            };

            // Hotfix: If left, right, and bottom have equivalent offsets, assume there was an intentional -20 offset to widen the chart
            if (Math.Round(margins[1], 3) == Math.Round(margins[2], 3) && Math.Round(margins[2], 3) == Math.Round(margins[3], 3))
            {
                // The comparison rounds to three decimals, so 20.0004 and 19.9996 count as equal.
                // Only the left entry is replaced.
                margins[3] = -20;
            }

            return margins;
        }

        private static bool LeavePositionAsIs(DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axPos, DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled autoLabeled = null)
        {
            // True only for a known position that is not bottom, so left, right and top keep the
            // layout edge. A missing position gives false. A supplied auto-label element whose
            // text is "0" also gives false.
            if (axPos == null)
            {
                return false;
            }
            if ((autoLabeled != null) && "0" == (string)autoLabeled.Val)
            {
                return false;
            }
            return (DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues)axPos.Val != DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues.Bottom;
        }

        /// <summary>
        /// Parses the legend bounding box.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        /// <param name="chartBounds">The inner constraint rectangle.</param>
        /// <returns>A rectangle within that constraint, if one exists for the legend.</returns>
        public static RectangleF ParseLegendBoundingBox(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace, RectangleF chartBounds)
        {
            // An empty rectangle is returned when the legend has no manual layout, or when any
            // element on the way is missing.
            if (chartSpace == null)
            {
                return RectangleF.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.Chart chart = chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>();
            if (chart == null)
            {
                return RectangleF.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.Legend legend = chart.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Legend>();
            if (legend == null)
            {
                return RectangleF.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.Layout layout = legend.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Layout>();
            if (layout == null || layout.ManualLayout == null)
            {
                return RectangleF.Empty;
            }

            // The legend box is computed with the same Factor/Edge rules as the plot area.
            return ParseBoundingBox(layout.ManualLayout, chartBounds);
        }

        /// <summary>
        /// Parses a bounding box.
        /// </summary>
        /// <param name="manualLayout">The bounding box's manual layout capsule</param>
        /// <param name="chartBounds">The outside constraint</param>
        /// <returns>The inside constraint</returns>
        private static RectangleF ParseBoundingBox(DocumentFormat.OpenXml.Drawing.Charts.ManualLayout manualLayout, RectangleF chartBounds)
        {
            // Collect all of the values from the incoming set of values
            var leftMode = GetLayoutMode(manualLayout.LeftMode);
            // Missing modes default to Factor and missing numbers to 0, through GetLayoutMode and
            // GetFloatValue.
            var chartLeftOffset = GetFloatValue(manualLayout.Left);

            var topMode = GetLayoutMode(manualLayout.TopMode);
            var chartTopOffset = GetFloatValue(manualLayout.Top);

            var widthMode = GetLayoutMode(manualLayout.WidthMode);
            var chartWidth = GetFloatValue(manualLayout.Width);

            var heightMode = GetLayoutMode(manualLayout.HeightMode);
            var chartHeight = GetFloatValue(manualLayout.Height);

            // Calculate X, Y, Width, Height from them
            RectangleF bbox = new RectangleF();
            // For X and Y, Factor mode measures from the far side: X = width × (1 − w − x).
            // Example: width 400, w 0.8 and x 0.05 give 400 × 0.15 = 60. Edge mode uses the offset
            // directly, so x 0.1 gives 40.
            bbox.X = leftMode == DocumentFormat.OpenXml.Drawing.Charts.LayoutModeValues.Factor ?
                chartBounds.Width * (1f - chartWidth - chartLeftOffset)
                :
                chartBounds.Width * chartLeftOffset;

            bbox.Y = topMode == DocumentFormat.OpenXml.Drawing.Charts.LayoutModeValues.Factor ?
                chartBounds.Height * (1f - chartHeight - chartTopOffset)
                :
                chartBounds.Height * chartTopOffset;

            // In Factor mode w and h scale the bounds. In Edge mode they give the far edge's
            // fraction, and the near edge is subtracted: with x 0.1 (X 40) and w 0.9, width is 360
            // − 40 = 320.
            bbox.Width = widthMode == DocumentFormat.OpenXml.Drawing.Charts.LayoutModeValues.Factor ?
                chartWidth * chartBounds.Width
                :
                chartWidth * chartBounds.Width - bbox.X;

            bbox.Height = heightMode == DocumentFormat.OpenXml.Drawing.Charts.LayoutModeValues.Factor ?
                chartHeight * chartBounds.Height
                :
                chartHeight * chartBounds.Height - bbox.Y;

            return bbox;

        }

        /// <summary>
        /// Parses the chart title.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        public static string ParseChartTitle(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            // An empty string is returned for a missing chart space, chart or title element. Null
            // is possible when a pie, doughnut or scatter series has no cached name.
            string title = null;
            if (chartSpace == null)
            {
                return string.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.Chart chart = chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>();
            if (chart == null)
            {
                return string.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.Title chartTitle = chart.Title;
            if (chartTitle == null)
            {
                return string.Empty;
            }

            // A title element with no text makes the code derive a title. Pie and doughnut charts
            // (pie checked first) and scatter charts use their first series' cached name; any
            // other chart gets "Chart Title". A missing plot area throws here.
            if (chartTitle.InnerText == "")
            {
                DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);
                DocumentFormat.OpenXml.Drawing.Charts.PieChart pieChart = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.PieChart>();
                DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart doughChart = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.DoughnutChart>();
                if ( pieChart == null && doughChart == null)
                {
                    DocumentFormat.OpenXml.Drawing.Charts.ScatterChart scatterChart = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.ScatterChart>();

                    if (scatterChart == null)
                    {
                        title = "Chart Title";
                    }
                    else
                    {
                        // InnerText joins the text of every cached point, so a name spread over
                        // several points runs together with no separator. Any missing level gives
                        // null.
                        title = scatterChart.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.ScatterChartSeries>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.SeriesText>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.StringReference>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.StringCache>()?.InnerText;
                    }
                }
                else
                {
                    // Doughnut charts hold PieChartSeries elements too, so one variable serves
                    // both. The new instance is always replaced. A chart with no series leaves it
                    // null, and the next line then throws.
                    DocumentFormat.OpenXml.Drawing.Charts.PieChartSeries pieSeries = new DocumentFormat.OpenXml.Drawing.Charts.PieChartSeries();
                    if (pieChart == null)
                    {
                        pieSeries = doughChart.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.PieChartSeries>();
                    }
                    else
                    {
                        pieSeries = pieChart.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.PieChartSeries>();
                    }
                    title = pieSeries.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.SeriesText>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.StringReference>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.StringCache>().InnerText;
                }
            }
            else
            {
                title = chartTitle.InnerText;
            }

            return title;
        }

        /// <summary>
        /// Parses the legend position.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        public static string ParseLegendPosition(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            if (chartSpace == null)
            {
                return string.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.Chart chart = chartSpace.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>();
            // This placeholder has no value, so a chart without a legend falls through to the
            // empty-string return below.
            DocumentFormat.OpenXml.Drawing.Charts.LegendPosition legendPosition = new DocumentFormat.OpenXml.Drawing.Charts.LegendPosition();

            if (chart == null)
            {
                return string.Empty;
            }

            if (chart.Legend != null) {
                legendPosition = chart.Legend.LegendPosition;
            }

            // A legend without a position element, or a position without a value, also gives an
            // empty string. Otherwise the enum value's text is returned.
            if (legendPosition == null || legendPosition.Val == null)
            {
                return string.Empty;
            }

            return legendPosition.Val.Value.ToString();
        }

        /// <summary>
        /// Parses the axis titles.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        public static (string, string) ParseAxisTitles(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace, OpenXmlElement defaultTextStyle, ISchemeColorHandler schemeColorHandler)
        {
            // Returns two strings. The first is comma-joined object-literal text with one object
            // per value axis. The second is a semicolon-separated list of scale bounds,
            // orientation and visibility, filled only when the plot area has exactly two value
            // axes. Both are empty when there is no chart space or plot area.
            if (chartSpace == null)
            {
                return (string.Empty, "");
            }
            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);
            if (plotArea == null)
            {
                return (string.Empty, "");
            }

            string result = string.Empty;
            // Axes are kept in plot-area order. The index below counts them in that order, and
            // only the axis at index 0 can be shown.
            List<DocumentFormat.OpenXml.Drawing.Charts.ValueAxis> axes = plotArea.ChildElements.OfType<DocumentFormat.OpenXml.Drawing.Charts.ValueAxis>().ToList();
            string maxWithAxises = "";
            bool checkAxisCount = axes.Count == 2;
            int index = 0;
            foreach (DocumentFormat.OpenXml.Drawing.Charts.ValueAxis axis in axes)
            {
                string fontStyle = string.Empty;
                string ftSize = string.Empty;
                string titleText = string.Empty;
                string axisName = string.Empty;
                string majorUnit = string.Empty;
                string minorUnit = string.Empty;
                string maximumValue = string.Empty;
                string minimumValue = string.Empty;
                string minorGridLines = string.Empty;
                string majorGridLines = string.Empty;
                string gridLinesSettings = string.Empty;
                List<string> axisValueSettingsList = new List<string>();

                // An axis whose delete element says false is written in full. A deleted axis, or
                // one with no delete element, takes the else branch and becomes a hidden axis that
                // still carries its scale, name and gridlines.
                if (axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Delete>() != null && (axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Delete>().Val == false))
                {

                    // All four positions pass this test. An axis without a position element throws
                    // here.
                    if (axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisPosition>().Val.InnerText == "r" || axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisPosition>().Val.InnerText == "l" || axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisPosition>().Val.InnerText == "b" || axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisPosition>().Val.InnerText == "t")
                    {
                        result += "{";

                        if (axis.Title != null && axis.Title.ChartText != null)
                        {
                            // Only the first run of the first paragraph in the rich text decides
                            // italics and size. The title text itself is the whole title's
                            // InnerText.
                            DocumentFormat.OpenXml.Drawing.RunProperties RunElem = axis.Title.ChartText.FirstChild?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Paragraph>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Run>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.RunProperties>();
                            if (RunElem?.Italic != null && RunElem.Italic == true)
                            {
                                fontStyle = "italic";
                            }
                            if (RunElem?.FontSize != null)
                            {
                                // Font size is stored in hundredths of a point, and 3 points are
                                // added before conversion: sz 1400 becomes 17 points passed to
                                // PointsToPixels. Without a size, 16px is used.
                                ftSize = DrawingUtil.PointsToPixels((float)RunElem.FontSize.Value / 100 + 3).ToString() + "px";
                            }
                            else
                            {
                                ftSize = "16px";
                            }
                            titleText = axis.Title.InnerText;
                            // The title text is escaped for a JavaScript double-quoted string
                            // before being embedded in the title object with its font description.
                            titleText = "title:{text: \"" + EncodeJsString(titleText) + "\", font:\" bold " + fontStyle + " " + ftSize + " Arial,Helvetica,sans-serif \"}";
                            axisValueSettingsList.Add(titleText);
                        }

                        if (axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisId>() != null)
                        {
                            
                            // The axis id text is used unescaped as the name. It is the same text
                            // GetAxisId returns, so the two can be matched.
                            axisName = "name: \"" + axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisId>().Val.InnerText + "\"";
                            axisValueSettingsList.Add(axisName);
                        }

                        if (axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MajorUnit>() != null)
                        {
                            majorUnit = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MajorUnit>().Val.InnerText;
                        }
                        if (axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MinorUnit>() != null)
                        {
                            minorUnit = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MinorUnit>().Val.InnerText;
                        }
                        // Minor is added before major whatever their document order, and both
                        // values are copied as raw text.
                        if (!String.IsNullOrEmpty(minorUnit))
                        {
                            axisValueSettingsList.Add("minorUnit: " + minorUnit);
                        }
                        if (!String.IsNullOrEmpty(majorUnit))
                        {
                            axisValueSettingsList.Add("majorUnit: " + majorUnit);
                        }

                        DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numFormat = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat>();

                        var parameters = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Scaling>();
                        // The scaling element is required here; an axis without one throws.
                        DocumentFormat.OpenXml.Drawing.Charts.MaxAxisValue maxAxisVal = parameters.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MaxAxisValue>();
                        DocumentFormat.OpenXml.Drawing.Charts.MinAxisValue minAxisVal = parameters.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MinAxisValue>();
                        DocumentFormat.OpenXml.Drawing.Charts.Orientation axisOrientation = parameters.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Orientation>();
                        DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabePosition = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition>();
                        // Tick labels count as on only when a position element exists and its
                        // value is not "none".
                        bool isOn = tickLabePosition != null && (string)tickLabePosition.Val != "none";
                        if (maxAxisVal != null)
                        {
                            // For a percent-formatted axis with a source-linked format, the stored
                            // bound is scaled by 100 to a whole percent: 0.75 becomes 75, with
                            // Convert.ToInt32 rounding. Otherwise the text is copied unchanged.
                            maximumValue = "max: " + (IsPercentageAxis(axis) && numFormat != null && numFormat.SourceLinked ? Convert.ToInt32(Convert.ToSingle(maxAxisVal.Val.InnerText, System.Globalization.CultureInfo.InvariantCulture) * 100).ToString() : maxAxisVal.Val.InnerText);
                            axisValueSettingsList.Add(maximumValue);
                            // Bounds go into the second string only when there are exactly two
                            // value axes. Both branches append the same text, so the order is the
                            // first axis' max and min, then the second axis'.
                            if (checkAxisCount && axis == axes[0])
                            {
                                maxWithAxises = maxWithAxises + maximumValue + ";";
                            }
                            if (checkAxisCount && axis == axes[1])
                            {
                                maxWithAxises = maxWithAxises + maximumValue + ";";
                            }
                        }
                        if (minAxisVal != null)
                        {
                            minimumValue = "min: " + (IsPercentageAxis(axis) && numFormat != null && numFormat.SourceLinked ? Convert.ToInt32(Convert.ToSingle(minAxisVal.Val.InnerText, System.Globalization.CultureInfo.InvariantCulture) * 100).ToString() : minAxisVal.Val.InnerText);
                            axisValueSettingsList.Add(minimumValue);
                            if (checkAxisCount && axis == axes[0])
                            {
                                maxWithAxises = maxWithAxises + minimumValue + ";";
                            }
                            if (checkAxisCount && axis == axes[1])
                            {
                                maxWithAxises = maxWithAxises + minimumValue + ";";
                            }
                        }
                        // Once the second string holds anything, each visible axis appends its
                        // lower-cased orientation and its label visibility. A single axis with max
                        // 100 and min 0 would add "max: 100;min: 0;" followed by those two
                        // entries.
                        if ((!String.IsNullOrEmpty(maxWithAxises) && axisOrientation.Val != null))
                        {
                            maxWithAxises = maxWithAxises + axisOrientation.Val.Value.ToString().ToLower() + ";";
                            maxWithAxises = maxWithAxises + "visible: " + isOn.ToString().ToLower() + ";";
                        }

                        // Gridline flags are written as the literal JavaScript words true or
                        // false.
                        minorGridLines = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MinorGridlines>() == null ? "false" : "true";
                        majorGridLines = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines>() == null ? "false" : "true";

                        axisValueSettingsList.Add("minorGridLines: {visible: " + minorGridLines + "}");
                        axisValueSettingsList.Add("majorGridLines: {visible: " + majorGridLines + "}");

                        // The factor of 100 applies only to percent axes whose format is not
                        // source-linked, and it is used only by the template below.
                        var displayUnit = (IsPercentageAxis(axis) && numFormat != null && !numFormat.SourceLinked) ? 100 : 1;

                        // GetDisplayUnit returns 1 when the axis has no built-in display unit,
                        // which selects the plain format branch.
                        var displayUnitValue = GetDisplayUnit(axis);
                        string useTemplate = "";
                        if (displayUnitValue != 1)
                        {
                            // Braces are doubled so string.Format leaves {0} for kendo.format.
                            // With display unit 10000 and factor 1 the template reads
                            // value/10000*1.
                            useTemplate = string.Format("template: \"#= kendo.format('{{0}}',value/{0}*{1}) #\"", displayUnitValue, displayUnit);
                            axisValueSettingsList.Add("labels:{format:\" {0}" + (IsPercentageAxis(axis) ? "%" : "") + " \", padding: 8,font:\" 16px Arial,Helvetica,sans-serif \", " + useTemplate + " }");
                        }
                        else
                        {
                            // Without a format code the labels use "{0}". A code containing quotes
                            // has them removed before escaping. Otherwise "0%" is rewritten so the
                            // value slot precedes the percent sign, for example "0%" becomes
                            // "{0}%".
                            var destnatedFormat = numFormat?.FormatCode?.Value ?? "{0}";
                            if (destnatedFormat.Contains("\""))
                            {
                                destnatedFormat = destnatedFormat.Replace("\"","");
                                destnatedFormat = EncodeJsString(destnatedFormat).Replace("{0}%", "\\\"%\\\"");
                            }
                            else
                            {
                                destnatedFormat = EncodeJsString(destnatedFormat).Replace("0%","{0}%");
                            }
                            axisValueSettingsList.Add("labels:{format:\" " + destnatedFormat + " \", padding: 8,font:\" 16px Arial,Helvetica,sans-serif \", " + useTemplate + " }");
                        }

                        // The axis' text properties are tried first, then the default text style.
                        // Nothing is added when neither has a solid color.
                        var textColor = ParseTextColor(axis.TextProperties, schemeColorHandler) ?? ParseTextColor(defaultTextStyle, schemeColorHandler);
                        if (!string.IsNullOrEmpty(textColor))
                        {
                            axisValueSettingsList.Add("color:\"" + textColor + "\"");
                        }

                        // Only the axis at index 0 follows its tick-label setting; every later
                        // visible axis is hidden. The index counts every value axis, deleted ones
                        // included.
                        if (index == 0)
                        {
                            axisValueSettingsList.Add("visible: " + isOn.ToString().ToLower());
                        }
                        else 
                        {
                            axisValueSettingsList.Add("visible: false");
                        }

                        // Each object ends with "},", so the result carries a comma after the last
                        // axis too.
                        result += string.Join(",", axisValueSettingsList);
                        result += "},";
                    }
                }
                else
                {
                    // A hidden axis emits only bounds, name and gridlines, always with
                    // visible:false. Example: {max: 100,min: 0,visible:false, name: "500"
                    // ,minorGridLines: {visible: false}, majorGridLines: {visible: true}},
                    DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numFormat = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat>();

                    var parameters = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Scaling>();
                    DocumentFormat.OpenXml.Drawing.Charts.MaxAxisValue maxAxisVal = parameters.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MaxAxisValue>();
                    DocumentFormat.OpenXml.Drawing.Charts.MinAxisValue minAxisVal = parameters.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MinAxisValue>();

                    string tempFontvalue = "";

                    if (parameters == null)
                    {
                        continue;
                    }

                    if (maxAxisVal != null)
                    {
                        maximumValue = "max: " + (IsPercentageAxis(axis) && numFormat != null && numFormat.SourceLinked ? Convert.ToInt32(Convert.ToSingle(maxAxisVal.Val.InnerText, System.Globalization.CultureInfo.InvariantCulture) * 100).ToString() : maxAxisVal.Val.InnerText);
                        axisValueSettingsList.Add(maximumValue);
                        tempFontvalue = tempFontvalue + maximumValue + ",";
                        
                    }
                    if (minAxisVal != null)
                    {
                        minimumValue = "min: " + (IsPercentageAxis(axis) && numFormat != null && numFormat.SourceLinked ? Convert.ToInt32(Convert.ToSingle(minAxisVal.Val.InnerText, System.Globalization.CultureInfo.InvariantCulture) * 100).ToString() : minAxisVal.Val.InnerText);
                        axisValueSettingsList.Add(minimumValue);
                        tempFontvalue = tempFontvalue + minimumValue + ",";
                    }

                    minorGridLines = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MinorGridlines>() == null ? "false" : "true";
                    majorGridLines = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines>() == null ? "false" : "true";
                    gridLinesSettings = gridLinesSettings + ",minorGridLines: {visible: " + minorGridLines + "},";
                    gridLinesSettings = gridLinesSettings + " majorGridLines: {visible: " + majorGridLines + "}";

                    // Without an axis id nothing is emitted for the hidden axis, although its
                    // index is still counted.
                    if (axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisId>() != null)
                    {
                        result = result + "{" + tempFontvalue + "visible:false, name: \"" + axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.AxisId>().Val.InnerText + "\" " + gridLinesSettings + "},";
                    }
                }
                // The index advances once per axis, whichever branch ran.
                index++;
            }

            return (result, maxWithAxises);
        }

        /// <summary>
        /// Parses the category axis titles.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        public static string CategoryAxisTitles(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            string result = string.Empty;
            if (chartSpace == null)
            {
                return string.Empty;
            }
            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);
            if (plotArea == null)
            {
                return string.Empty;
            }
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis axis = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>();
            if (axis != null && axis.Title != null)
            {
                result = axis.Title.InnerText;
            }

            // Always returns a title fragment, even without a title. The text is escaped and
            // followed by a space inside the quotes, e.g. title:{ text:"Month "}. A missing chart
            // space or plot area returns an empty string instead.
            return "title:{ text:\"" + EncodeJsString(result) + " \"}";
        }

        private static string EncodeJsString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\'': sb.Append("\\'"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                        {
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the crossing list with one entry for each left- or right-positioned value axis,
        /// in plot-area order.
        /// </summary>
        public static string GetAxisCrossingValues(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            if (chartSpace == null)
            {
                return string.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);
            if (plotArea == null)
            {
                return string.Empty;
            }

            List<DocumentFormat.OpenXml.Drawing.Charts.ValueAxis> axes = new List<DocumentFormat.OpenXml.Drawing.Charts.ValueAxis>();
            string axisCrossingValues = string.Empty;

            foreach (OpenXmlElement elem in plotArea.ChildElements)
            {
                if (elem is DocumentFormat.OpenXml.Drawing.Charts.ValueAxis)
                {
                    axes.Add((DocumentFormat.OpenXml.Drawing.Charts.ValueAxis)elem);
                }
            }

            foreach (DocumentFormat.OpenXml.Drawing.Charts.ValueAxis axis in axes)
            {
                // A left axis crosses at 0 and a right axis at Infinity; top or bottom axes add
                // nothing. Left then right gives "axisCrossingValues:[0,Infinity,]". An axis
                // without a position element throws.
                if ((string)axis.AxisPosition.Val == "l")
                {
                    axisCrossingValues += "0,";
                }

                if ((string)axis.AxisPosition.Val == "r")
                {
                    axisCrossingValues += "Infinity,";
                }
            }

            return "axisCrossingValues:[" + axisCrossingValues + "]";
        }

        /// <summary>
        /// Gets the grid lines value on.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        /// <returns></returns>
        public static string GetGridlinesVisibility(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            if (chartSpace == null)
            {
                return string.Empty;
            }

            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);
            if (plotArea == null)
            {
                return string.Empty;
            }
            // Only the first category axis is read. No axis counts as both gridlines off.
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis axis = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>();
            string majorGridlinesOn = string.Empty;
            string minorGridlinesOn = string.Empty;
            string returnObj = string.Empty;

            if (axis != null && axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MinorGridlines>() != null)
            {
                minorGridlinesOn = "true";
            }
            else
            {
                minorGridlinesOn = "false";
            }

            if (axis != null && axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines>() != null)
            {
                majorGridlinesOn = "true";
            }
            else
            {
                majorGridlinesOn = "false";
            }

            // The result always has the form "minorGridLines: {visible: X}, majorGridLines:
            // {visible: Y}", with X and Y true or false.
            returnObj = returnObj + "minorGridLines: {visible: " + minorGridlinesOn + "}";
            returnObj = returnObj + ",";
            returnObj = returnObj + " majorGridLines: {visible: " + majorGridlinesOn + "}";

            if (String.IsNullOrEmpty(returnObj))
            {
                returnObj = "minorGridLines: {visible:  false }," +
                "majorGridLines: {visible:  false }";
            }

            return returnObj;
        }

        /// <summary>
        /// Gets the datapoint color list.
        /// </summary>
        /// <param name="seriesElement">The series element.</param>
        /// <returns></returns>
        public static List<DocumentFormat.OpenXml.Drawing.SolidFill> GetDataPointColors(OpenXmlElement seriesElement, ChartColorType colorType)
        {
            // Entries follow the order of the dPt children, not their idx values. A point whose
            // shape properties lack the requested solid fill adds null, and a point with no shape
            // properties adds nothing.
            List<DocumentFormat.OpenXml.Drawing.SolidFill> values = new List<DocumentFormat.OpenXml.Drawing.SolidFill>();

            foreach (OpenXmlElement e in seriesElement.ChildElements)
            {
                // Data points are matched by element local name rather than by type.
                if (e.LocalName == "dPt")
                {
                    foreach (OpenXmlElement oElem in e.ChildElements)
                    {
                        DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties spPr = oElem as DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties;
                        if (spPr != null)
                        {
                            DocumentFormat.OpenXml.Drawing.SolidFill fillColor = GetSolidFillElement(spPr, colorType);
                            values.Add(fillColor);
                            // Only the first shape-properties child of each point is used.
                            break;
                        }
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Gets the category axis labels visibility.
        /// </summary>
        /// <param name="chartSpace">The chart space.</param>
        public static bool GetCategoryAxisLabelsVisibility(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            if (chartSpace == null)
            {
                return false;
            }
            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = GetPlotArea(chartSpace);
            if (plotArea == null)
            {
                return false;
            }
            // False when the category axis or its tick-label element is missing. True for any
            // position other than none.
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPos = plotArea.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition>();

            return (tickLabelPos != null) && (tickLabelPos.Val != DocumentFormat.OpenXml.Drawing.Charts.TickLabelPositionValues.None);
        }

        /// <summary>
        /// Determines whether the axis is a percentage axis.
        /// </summary>
        /// <param name="axis">The axis.</param>
        private static bool IsPercentageAxis(DocumentFormat.OpenXml.Drawing.Charts.ValueAxis axis)
        {
            // if this is a percentage axis
            DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numberingFormat = axis.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat>();
            // Delegates to IsPercentageFormatCode, so only codes ending in % or "%" count: "0.0%"
            // and "0%;-0%" both qualify.
            return numberingFormat != null && numberingFormat.FormatCode != null && IsPercentageFormatCode(numberingFormat.FormatCode.Value);
        }

        /// <summary>
        /// Tries int first, using the current culture, so "42" returns a boxed int. Then it tries
        /// double with the invariant culture, so "4.5" and "1e3" return a boxed double. Anything
        /// else returns null.
        /// </summary>
        public static object GetNumber(string value)
        {
            int number;
            if (int.TryParse(value, out number))
            {
                return number;
            }
            double doubleNum;
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out doubleNum))
            {
                return doubleNum;
            }
            return null;
        }

        /// <summary>
        /// Matches digits, a dot and more digits, as in "12.50". It is compiled once and shared by
        /// all calls.
        /// </summary>
        private static readonly Regex DECIMAL_COUNT_REGEX = new Regex(@"\d+\.\d+", RegexOptions.Compiled);

        /// <summary>
        /// The second test catches a quoted percent sign such as 0"%", which ends with a quote
        /// rather than %. Null is never a percentage.
        /// </summary>
        public static bool IsPercentageFormatCode(string formatCode)
        {
            return formatCode != null &&
                (formatCode.EndsWith(@"%") || formatCode.EndsWith(@"""%"""));
        }

        /// <summary>
        /// The test is case-sensitive. "dd/mm/yyyy" and "mmm-yy" pass, "hh:mm" and "mm:ss" fail
        /// because of h or s, and "DD" fails. A null code throws.
        /// </summary>
        public static bool IsDateFormatCode(string formatCode)
        {
            // guess that's it's a date format expression if is has one instance of any of the characters 'd','m' or 'y' and no instances of the characters 'h' or 's'
            return (formatCode.Contains('d') || formatCode.Contains('m') || formatCode.Contains('y')) && !formatCode.Contains('h') && !formatCode.Contains('s');
        }

        /// <summary>
        /// Every lower-case m becomes M, so "dd/mm/yyyy" is formatted as day/MM/year using the
        /// current culture.
        /// </summary>
        public static string FormatDateValue(DateTime value, string formatCode)
        {
            // Excel date formatting is not shared by .NET - mm is month not minutes, so need to replace
            return value.ToString(formatCode.Replace('m', 'M'));
        }

        /// <summary>
        /// The value is scaled by 100 and only trailing % signs are removed, so 0.256 with "0.0%"
        /// gives "25.6" with no percent sign, in the current culture.
        /// </summary>
        public static string FormatPercentageValue(float value, string formatCode)
        {
            return (value * 100).ToString(formatCode.TrimEnd('%'));
        }

        /// <summary>
        /// True only when the first category axis' scaling orientation is MaxMin. A missing chart
        /// space, chart, plot area, axis or scaling gives false.
        /// </summary>
        public static bool ReverseOrder(DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace)
        {
            var scaling = chartSpace?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>()
                ?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.PlotArea>()
                ?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis>()
                ?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Scaling>();

            var value = scaling?.Orientation.Val;

            return value != null && value.HasValue && value.Value == DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MaxMin;
        }

        /// <summary>
        /// Factor is returned when no mode is written, and ParseBoundingBox then uses its Factor
        /// formulas.
        /// </summary>
        private static DocumentFormat.OpenXml.Drawing.Charts.LayoutModeValues GetLayoutMode(DocumentFormat.OpenXml.Drawing.Charts.LayoutModeType type)
        {
            if (type != null && type.Val != null)
            {
                return type.Val.Value;
            }
            return DocumentFormat.OpenXml.Drawing.Charts.LayoutModeValues.Factor;
        }

        /// <summary>
        /// A missing value counts as 0. The double is narrowed to float.
        /// </summary>
        private static float GetFloatValue(DocumentFormat.OpenXml.Drawing.Charts.DoubleType value)
        {
            if (value != null && value.Val != null)
            {
                return Convert.ToSingle(value.Val.Value);
            }
            return 0;
        }

        /// <summary>
        /// The built-in unit's integer enum value is used as a count of zeros after "1", and the
        /// result is multiplied by 100. A value of 2 gives "100", so 100 × 100 = 10000; a value of
        /// 0 gives 100. No display-unit element gives 1, which ParseAxisTitles treats as no
        /// scaling.
        /// </summary>
        private static int GetDisplayUnit(DocumentFormat.OpenXml.Drawing.Charts.ValueAxis valueAxis)
        {
            var unit = valueAxis?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.DisplayUnits>()?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.BuiltInUnit>()?.Val?.Value;

            var exponent = unit == null ? (int?)null : (int)unit;

            return exponent == null ? 1 : Convert.ToInt32("1" + string.Concat(Enumerable.Repeat("0", exponent.Value))) * 100;
        }
    }
}
