/*
 * Turns a chart element into a Kendo UI chart. Write emits a positioned div with a numbered id
 * and, when the chart is valid and has series, a script that calls kendoChart on that div when the
 * document is ready. The constructor reads title, legend, axis, plot-area margin and category-axis
 * attributes into fields; SeriesList is filled from outside and read when the script is built.
 * BuildScript appends the script sections in a fixed order through overridable Append and Get
 * methods, which BubbleChart and PieChart replace to change the series data, legend or axis.
 * Validate must run before Write for an invalid chart to yield a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using RallaRen.LayoutEngine;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// Holds one data point as strings copied from its attribute map; a key that is absent leaves
    /// its property null. Name is stored already JavaScript-encoded and wrapped in double quotes,
    /// so it can be placed directly into the script. Color is passed through Series.GetColor.
    /// </summary>
    internal class Category
    {
        public string X { get; }
        public string Y { get; }
        public string BubbleSize { get; }
        public string Value { get; }
        public string Name { get; }
        public string Color { get; }
        public string Visible { get; }

        public Category(Dictionary<string, string> attributes)
        {
            if(attributes.ContainsKey("name")) Name = string.Format("\"{0}\"", HtmlUtils.JavaScriptStringEncode(attributes["name"]));
            if (attributes.ContainsKey("value")) Value = attributes["value"];
            if (attributes.ContainsKey("visible")) Visible = attributes["visible"];
            if (attributes.ContainsKey("x")) X = attributes["x"];
            if (attributes.ContainsKey("y")) Y = attributes["y"];
            if (attributes.ContainsKey("bubble-size")) BubbleSize = attributes["bubble-size"];
            if (attributes.ContainsKey("color"))
                Color = Series.GetColor(attributes["color"]);
        }

    }

    /// <summary>
    /// Holds the axis limits, direction and visibility for X and Y, filled from the
    /// semicolon-separated "AxisInfo" attribute. The orientation properties hold ready script
    /// fragments such as "reverse: false".
    /// </summary>
    internal class AxisInfo
    {
        public string MaxX { get; set; }
        public string MinX { get; set; }
        public string OrientationX { get; set; }
        public string VisibleX { get; set; }
        public string MaxY { get; set; }
        public string MinY { get; set; }
        public string OrientationY { get; set; }
        public string VisibleY { get; set; }
    }

    internal class Chart : HtmlElement
    {
        private string m_title = string.Empty;
        private string chartAreaBackground = string.Empty;
        private string plotAreaBackground = string.Empty;
        private string legendPosition = string.Empty;
        /// <summary>
        /// Without the "legendBoundingBox" attribute this box keeps zero size, so IsEmpty is true.
        /// A box with a positive size switches AppendLegend to a custom position.
        /// </summary>
        private RectangleF _legendBoundingBox;
        private string _legendTextColor;
        private string axisTitles = string.Empty;
        protected AxisInfo axisInfo;
        private string axisCrossingValues = string.Empty;
        private string categoryAxisTitle = string.Empty;
        private string gridlinesVisibility = string.Empty;
        internal List<Series> SeriesList { get { return m_SeriesList; } set { m_SeriesList = value; } }
        protected string m_seriesType;
        private string m_Grouping;
        protected string m_categoryLabelsRotation;
        private List<Series> m_SeriesList = new List<Series>();
        private string m_AxisId = string.Empty;
        protected string showLegend = "true";
        private bool _isCategoryAxisVisible = true;
        private string _categoryAxisColor;
        /// <summary>
        /// Holds the numbers from "plot-area-margins", which AppendPlotArea reads as top, right,
        /// bottom and left. GetCategoriesName may reduce the left entry for bar charts.
        /// </summary>
        private float[] _plotAreaMargins;
        /// <summary>
        /// Set by Validate. When it is true, Write outputs a placeholder and BuildScript produces
        /// nothing.
        /// </summary>
        protected bool m_IsInvalid;

        public Chart()
        {

        }

        public Chart(Dictionary<string, string> attributes, HtmlElement parent) : base(attributes, parent)
        {

            if (CheckAttributeKey("type"))
            {
                string attValue = GetAttributeValue("type");
                // The raw type attribute is mapped through Series.GetSeriesType for script output.
                // Validate reads the raw value again.
                m_seriesType = Series.GetSeriesType(attValue);
            }
            if (CheckAttributeKey("grouping"))
            {
                m_Grouping = GetAttributeValue("grouping");
            }

            if (CheckAttributeKey("chartAreaBackground"))
            {
                chartAreaBackground = GetAttributeValue("chartAreaBackground");
            }

            if (CheckAttributeKey("plotAreaBackground"))
            {
                plotAreaBackground = GetAttributeValue("plotAreaBackground");
            }

            if (CheckAttributeKey("title"))
            {
                m_title = GetAttributeValue("title");
            }
            if (CheckAttributeKey("legendPosition"))
            {
                legendPosition = GetAttributeValue("legendPosition");
            }
            if (CheckAttributeKey("legendBoundingBox"))
            {
                // Expects four comma-separated numbers in the order x, y, width, height; with
                // fewer entries the indexing throws.
                var legendBounds = GetAttributeValue("legendBoundingBox").Split(',');
                _legendBoundingBox = new RectangleF((float)HtmlUtils.ParseDouble(legendBounds[0]), (float)HtmlUtils.ParseDouble(legendBounds[1]), (float)HtmlUtils.ParseDouble(legendBounds[2]), (float)HtmlUtils.ParseDouble(legendBounds[3]));
            }
            if (CheckAttributeKey("legendTextColor"))
            {
                _legendTextColor = GetAttributeValue("legendTextColor");
            }
            if (CheckAttributeKey("axisTitles"))
            {
                axisTitles = GetAttributeValue("axisTitles");
            }
            if (CheckAttributeKey("AxisInfo"))
            {
                // Expects eight semicolon-separated fields: maximum, minimum, orientation and
                // visibility for X, then the same four for Y. An orientation of exactly "minmax"
                // becomes "reverse: false", and any other text becomes "reverse: true".
                var data = GetAttributeValue("AxisInfo").Split(';');
                axisInfo = new AxisInfo
                {
                    MaxX = data[0],
                    MinX = data[1],
                    OrientationX = data[2] == "minmax" ? "reverse: false" : "reverse: true",
                    VisibleX = data[3],
                    MaxY = data[4],
                    MinY = data[5],
                    OrientationY = data[6] == "minmax" ? "reverse: false" : "reverse: true",
                    VisibleY = data[7]
                };
            }

            if (CheckAttributeKey("axisCrossingValues"))
            {
                axisCrossingValues = GetAttributeValue("axisCrossingValues");
            }

            if (CheckAttributeKey("gridlinesVisibility"))
            {
                this.gridlinesVisibility = GetAttributeValue("gridlinesVisibility");
            }

            if (CheckAttributeKey("categoryAxisTitle"))
            {
                this.categoryAxisTitle = GetAttributeValue("categoryAxisTitle");
            }

            if (CheckAttributeKey("category-labels-rotation"))
            {
                this.m_categoryLabelsRotation = GetAttributeValue("category-labels-rotation");
            }
            if (CheckAttributeKey("category-axis-visible"))
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case and throws on any
                // other text.
                this._isCategoryAxisVisible = Convert.ToBoolean(GetAttributeValue("category-axis-visible"));
            }
            if (CheckAttributeKey("plot-area-margins"))
            {
                var plotAreaMargins = GetAttributeValue("plot-area-margins").Split(',');
                // Each comma-separated entry is trimmed and converted with Convert.ToSingle, which
                // uses the current culture.
                this._plotAreaMargins = plotAreaMargins.Select(x => Convert.ToSingle(x.Trim())).ToArray();
            }
            if (CheckAttributeKey("category-axis-color"))
            {
                this._categoryAxisColor = GetAttributeValue("category-axis-color");
            }
        }

        /// <summary>
        /// Positions the div with left and top taken verbatim from the x and y attributes, followed
        /// by the base dimension string.
        /// </summary>
        string GetStyle()
        {
            StringBuilder style = new StringBuilder();
            if (CheckAttributeKey("x"))
                style.AppendFormat("left: {0}px;", GetAttributeValue("x"));
            if (CheckAttributeKey("y"))
                style.AppendFormat("top: {0}px;", GetAttributeValue("y"));
            style.Append(DimensionsToString());
            return style.ToString();
        }

        /// <summary>
        /// Wraps each series fragment in braces and separates the fragments with " , ". The
        /// separator is left off after the last series, which is found by reference. For example,
        /// two series give "{ A }  , { B } ". An empty list yields an empty builder.
        /// </summary>
        protected virtual StringBuilder GetSeriesData()
        {
            var data = new StringBuilder();
            if (m_SeriesList.Count == 0) return data;
            var serie = m_SeriesList.Last();
            foreach (var item in m_SeriesList)
            {
                data.AppendFormat("{{ {0} }} {1}", GetCategoriesData(item), item != serie ? " , " : "");
            }
            return data;
        }

        /// <summary>
        /// Builds one series object from its name, color, opacity, data field names, type settings,
        /// markers, labels, data array and grouping fragment. Scatter series are written as smooth
        /// lines on their axis, with the categories' Y values as data. Other types use the item
        /// literals from GetCategories plus an optional outline.
        /// </summary>
        protected virtual StringBuilder GetCategoriesData(Series series)
        {
            var data = new StringBuilder();
            data.AppendFormat("name : \"{0}\" , ", HtmlUtils.JavaScriptStringEncode(series.Name));
            data.AppendFormat("color : \"{0}\" , ", series.Color);
            data.AppendFormat("opacity : \"{0}\" , ", series.Opacity);
            data.AppendFormat("colorField : \"color\", ");
            data.AppendFormat("field : \"value\", ");
            if (series.Type == "line")
            {
                // A line series is tied to the value axis named by its AxisID.
                data.AppendFormat("axis : \"{0}\" , ", series.AxisID);
            }
            string[] categories = null;
            if (series.Type == "scatter")
            {
                data.AppendFormat("axis : \"{0}\" , ", series.AxisID);
                data.AppendFormat("type : \"{0}\" , ", "line");
                data.AppendFormat("style : \"{0}\" , ", "smooth");
                categories = series.Categories.Select(t => t.Y).ToArray();
            }
            else
            {
                data.AppendFormat("type : \"{0}\" , ", series.Type);
                if (series.OutlineColor != null)
                    data.AppendFormat("line : {{ color: \"{0}\", width: 2 }}, ", series.OutlineColor);
                categories = GetCategories(series);
            }

            // bool.ToString gives "True" or "False", so it is lowercased to match JavaScript
            // literals.
            data.AppendFormat("markers: {{visible: {0}}}, ", series.DataMarkers.ToString().ToLower());
            // Labels show only when a position is set and is not "none" in any letter case. The
            // emitted function also hides the label of any item whose color is 'none' or whose
            // value is 0. The "outsideEnd" variant adds a top padding of -20.
            var showLabels = !string.IsNullOrWhiteSpace(series.LabelPosition) &&
                             !series.LabelPosition.Equals("none", StringComparison.InvariantCultureIgnoreCase);
            data.AppendFormat(series.LabelPosition != "outsideEnd" ? "labels: {{visible: function(e) {{ if(e.dataItem.color == 'none' || e.value === 0) return false; if(e.dataItem.visible && {0}) return true; return false; }}, position: \"{1}\"}}, " : "labels: {{visible: function(e) {{ if(e.dataItem.color == 'none' || e.value === 0) return false; if(e.dataItem.visible && {0}) return true; return false; }}, position: \"{1}\", padding: {{ top: -20 }} }}, "
                , showLabels.ToString().ToLower(), series.LabelPosition);
            data.AppendFormat("data: [{0}]", string.Join(",", categories));
            data.Append(Series.GetGrouping(series.Grouping));

            return data;
        }

        /// <summary>
        /// Turns a series' categories into data-item literals with value, visible and color. When
        /// the distinct series (the first one per name) differ in category count, it walks
        /// positions 1 to max, matches each position to a category, and fills any gap with a zero,
        /// invisible item. For example, series with 3 and 5 categories each emit 5 items. When the
        /// counts are equal, each category is emitted in its own order.
        /// </summary>
        private string[] GetCategories(Series series)
        {

            // A category color of "none" becomes an empty string when the series has its own
            // color; otherwise "none" is kept. A null category or a null color gives an empty
            // string.
            string GetColor(Category category)
            {
                if (category?.Color == "none")
                {
                    if (!string.IsNullOrWhiteSpace(series.Color))
                    {
                        return "";
                    }
                    else
                    {
                        return category.Color;
                    }
                }
                return category?.Color ?? "";
            }

            var data = new List<string>();

            var seriesByName = new Dictionary<string, Series>();
            foreach (var serie in m_SeriesList)
            {
                if (!seriesByName.ContainsKey(serie.Name))
                {
                    seriesByName.Add(serie.Name, serie);
                }
            }
            // min and max are the smallest and largest category counts among the distinct series.
            var min = seriesByName.Min(x => x.Value.Categories.Count);
            var max = seriesByName.Max(x => x.Value.Categories.Count);
            if (min != max)
            {
                for (int idx = 1; idx <= max; idx++)
                {
                    // Category names are expected to be the position numbers "1", "2" and so on.
                    // The quotes added by Category are stripped before comparing, and
                    // SingleOrDefault throws if two categories match the same number.
                    var category = series.Categories.SingleOrDefault(x => x.Name.Replace("\"", "") == idx.ToString());

                    data.Add(category != null
                        ? "{ value: " + category.Value + ", visible: " + category.Visible + ", color: \"" + GetColor(category) + "\" }"
                        : "{ value: 0, visible: false, color: \"" + GetColor(null) + "\" }");
                }
            }
            else
            {
                foreach (var category in series.Categories)
                {
                    data.Add("{ value: " + category.Value + ", visible: " + category.Visible + ", color: \"" + GetColor(category) + "\" }");
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// Produces the comma-separated category labels of the first series. Without at least four
        /// plot-area margins, the quoted names are joined as they are. Otherwise any label wider
        /// than the limit is wrapped word by word, and the widest line width seen is tracked. For
        /// bar charts that width is then subtracted from the left margin. BuildScript calls
        /// AppendCategories before AppendPlotArea, so the reduced margin is the one written out.
        /// </summary>
        protected string GetCategoriesName()
        {
            if (m_SeriesList.Count == 0) return string.Empty;
            if (_plotAreaMargins == null || _plotAreaMargins.Length < 4)
            {
                return string.Join(",", m_SeriesList.First().Categories.Select(c => c.Name));
            }

            // The wrapping limit is 0.9 times the sum of the left and bottom margins. For example,
            // a left margin of 100 and a bottom margin of 0 give 90.
            var catAxisMarging = ((_plotAreaMargins[3] + _plotAreaMargins[2]) *0.9);
            var spaceSize = LayoutInfo.MeasureText(" ", LayoutInfo.DefaultFont);
            var data = new StringBuilder();
            float maxWidth = 0;
            foreach (var item in SeriesList.First().Categories)
            {
                var size = LayoutInfo.MeasureText(item.Name, LayoutInfo.DefaultFont);
                if (size.Width > catAxisMarging)
                {                   
                    var categoryText = new StringBuilder();
                    categoryText.Append("\"");
                    float lineWidth = 0;
                    // The quotes are stripped and the name is split on single spaces. Each token
                    // is measured in the default font with one space width added.
                    var measuredTokens = item.Name.Trim('"').Split(' ').Select((string t) => new { Token = t, Size = LayoutInfo.MeasureText(t, LayoutInfo.DefaultFont) + spaceSize });

                    foreach (var name in measuredTokens)
                    {
                        // A token that would push the line past the limit starts a new line. For
                        // example, with a limit of 90 and tokens measuring 40, 45 and 60, the
                        // first two share a line of width 85, and the third starts a new line.
                        if (lineWidth + name.Size.Width > catAxisMarging)
                        {
                            if (lineWidth > maxWidth)
                            {
                                maxWidth = lineWidth;
                            }
                            lineWidth = 0;
                            // "\\n" writes a backslash and n, an escape inside the JavaScript
                            // string literal. It survives AppendFunctionEnd, which replaces only
                            // real CR and LF characters.
                            categoryText.Append("\\n");
                        }
                        else if (categoryText.Length > 0)
                        {
                            categoryText.Append(" ");
                        }

                        lineWidth += name.Size.Width;
                        categoryText.Append(name.Token);
                    }
                    categoryText.Append("\"");
                    if (data.Length > 0)
                        data.Append(",");
                    data.Append(categoryText);
                }
                else
                {
                    if(size.Width > maxWidth)
                    {
                        maxWidth = size.Width;
                    }
                    if (data.Length > 0)
                        data.Append(",");
                    data.Append(item.Name);
                }

            }
            if(SeriesList.Count > 0 && SeriesList[0].Type == "bar")
            {
                // For bar charts the left margin shrinks by the widest measured label line.
                _plotAreaMargins[3] = _plotAreaMargins[3] - maxWidth;
            }          
            return data.ToString().Trim(',');
        }

        /// <summary>
        /// Gets the chart number from the enclosing HtmlPage; for example, a number of 3 gives
        /// "Chart3".
        /// </summary>
        protected string GetChartName()
        {
            int objectNumber = GetAncestor<HtmlPage>().GetChartNumber();
            return "Chart" + objectNumber;
        }

        /// <summary>
        /// The sections are always appended in this order. Subclasses change their content by
        /// overriding the virtual methods, not by changing the sequence.
        /// </summary>
        protected void BuildScript(StringBuilder script, string chartName)
        {
            if (m_IsInvalid) return;
            AppendFunctionStart(script, chartName);
            AppendChartArea(script);
            AppendTitle(script);
            AppendLegend(script);
            AppendSeriesDefaults(script);
            AppendSeries(script);
            AppendValueCategories(script);
            AppendCategories(script);
            AppendPlotArea(script);
            AppendFunctionEnd(script);
        }
        protected void AppendFunctionStart(StringBuilder script, string chartName)
        {
            script.AppendFormat("function createChart() {{$(\"#{0}\").kendoChart({{", chartName);
        }

        protected void AppendChartArea(StringBuilder script)
        {
            // chartAreaBackground is inserted unchanged inside the braces, so it must already be a
            // script fragment.
            script.Append("chartArea : {" + chartAreaBackground + "}, ");
        }

        protected void AppendPlotArea(StringBuilder script)
        {
            script.Append("plotArea : {");
            if (!string.IsNullOrEmpty(plotAreaBackground))
            {
                script.Append(plotAreaBackground);
                script.Append(",");
            }

            if (_plotAreaMargins != null)
            {
                script.Append("margin: {");
                script.Append("top:");
                script.Append(_plotAreaMargins[0]);
                script.Append(",");
                script.Append("right:");
                // When the margins match the pattern checked by IsDefaultMarginValues, the fixed
                // values 2, -7 and 4 replace right, bottom and left. Top is always written as
                // given.
                script.Append(IsDefaultMarginValues()? 2 : _plotAreaMargins[1]);
                script.Append(",");
                script.Append("bottom:");
                script.Append(IsDefaultMarginValues() ? -7: _plotAreaMargins[2]);
                script.Append(",");
                script.Append("left:");
                script.Append(IsDefaultMarginValues() ? 4 : _plotAreaMargins[3]);
                script.Append("}");
            }
            script.Append("}, ");
        }

        /// <summary>
        /// True only when top and left are exactly 0 and right and bottom both round to 8.667 at
        /// three decimals.
        /// </summary>
        private bool IsDefaultMarginValues()
        {
            var right = Math.Round(_plotAreaMargins[1],3);
            var bottom = Math.Round(_plotAreaMargins[2], 3);

            return (8.667 == right && 8.667 == bottom && _plotAreaMargins[0] == 0 && _plotAreaMargins[3] == 0);
        }
        protected void AppendTitle(StringBuilder script)
        {
            if (!string.IsNullOrEmpty(m_title))
            {
                script.AppendFormat("title : {{text:\"{0}\"}} , ", HtmlUtils.JavaScriptStringEncode(m_title));
            }
        }

        protected virtual void AppendLegend(StringBuilder script)
        {
            var values = new Dictionary<string, string>();
      
            // The legend is visible when a position was given or a bounding box was set. A box
            // replaces the position with "custom" and adds offsets, size and horizontal
            // orientation. With neither, only "visible: false" is written.
            var enabled = !string.IsNullOrEmpty(legendPosition) || !_legendBoundingBox.IsEmpty;
            values.Add("visible", enabled.ToString().ToLower());
            if (enabled)
            {
                values.Add("position", "\""+ (_legendBoundingBox.IsEmpty ? legendPosition : "custom") + "\"");
                if (!_legendBoundingBox.IsEmpty)
                {
                    values.Add("offsetX", _legendBoundingBox.X.ToString(CultureInfo.InvariantCulture));
                    values.Add("offsetY", _legendBoundingBox.Y.ToString(CultureInfo.InvariantCulture));
                    values.Add("width", _legendBoundingBox.Width.ToString(CultureInfo.InvariantCulture));
                    values.Add("height", _legendBoundingBox.Height.ToString(CultureInfo.InvariantCulture));
                    values.Add("orientation", "\"horizontal\"");
                } 
                if(!string.IsNullOrEmpty(_legendTextColor))
                {
                    values.Add("labels", string.Format("{{color: \"{0}\"}}", _legendTextColor));
                }
            }

            var stringValues = values.Select(x => string.Format("{0}: {1}", x.Key, x.Value)).ToArray();
            script.AppendFormat("legend : {{{0}}}, ", string.Join(", ", stringValues));
        }

        protected void AppendSeriesDefaults(StringBuilder script)
        {
            script.Append(GetSeriesDefaultsString());
        }

        protected virtual string GetSeriesDefaultsString()
        {
            // A column type gets a gap of 1.1. A donut adds size 5 and, from the first series, an
            // optional start angle and hole size. Every other type gets the generic form.
            if (m_seriesType == "column")
                return string.Format("seriesDefaults: {{type: \"{0}\", gap: 1.1, border: {{width: 0}}, labels: {{ {1} }} {2}}},", m_seriesType, GetSeriesLabels(m_SeriesList), m_seriesType == "donut" ? ", size: 5" : string.Empty);
            if (m_seriesType == "donut")
            {
                var firstSerie = m_SeriesList.First();
                var seriesDefaults = new StringBuilder();
                seriesDefaults.Append(string.Format("seriesDefaults: {{type: \"{0}\" , border: {{width: 0}}, labels: {{ {1} }} {2}", m_seriesType, GetSeriesLabels(m_SeriesList), m_seriesType == "donut" ? ", size: 5" : string.Empty));
                if (firstSerie.Angle.Length != 0)
                    seriesDefaults.Append(", startAngle: " + ToAngleKendo(firstSerie.Angle));
                if (firstSerie.HoleSize.Length != 0)
                    seriesDefaults.Append(", size: " + ToHoleSizeKendo(firstSerie.HoleSize));
                
                seriesDefaults.Append("},");
                return seriesDefaults.ToString();
            }
            return string.Format("seriesDefaults: {{type: \"{0}\" , border: {{width: 0}}, labels: {{ {1} }} {2}}},", m_seriesType, GetSeriesLabels(m_SeriesList), m_seriesType == "donut" ? ", size: 5" : string.Empty);
        }

        /// <summary>
        /// An integer hole size n maps to (100 - n) / 2 with integer division, so 50 gives 25 and
        /// 75 gives 12. Non-numeric text passes through unchanged.
        /// </summary>
        private static string ToHoleSizeKendo(string holeSize)
        {
            int result;
            if (!int.TryParse(holeSize, out result)) return holeSize;

            return ((100 - result) / 2).ToString();
        }

        /// <summary>
        /// Adds 90 to an integer angle, so 0 becomes 90 and 270 becomes 360. Non-numeric text is
        /// returned unchanged.
        /// </summary>
        private static string ToAngleKendo(string angle)
        {
            int result;
            if (!int.TryParse(angle, out result)) return angle;

            return (result + 90).ToString();
        }

        /// <summary>
        /// Position, background and format come from the first series only, while the text color
        /// function covers all series. "{0}," is removed from the format code, so "{0},#,##0"
        /// becomes "#,##0". At least one series is needed; Write builds the script only when
        /// SeriesList is not empty.
        /// </summary>
        protected virtual string GetSeriesLabels(IEnumerable<Series> series)
        {

            var format = series.First().FormatCode;
            if (format.Contains("{0},"))
            {
                format = format.Replace("{0},", "");
            }
            var data = new StringBuilder();
            data.Append("visible: " + (!series.First().LabelPosition.Equals("none")).ToString().ToLowerInvariant() +
                        ", position: \"" + series.First().LabelPosition+ "\", color: "
                        + GetSerieColorFunc(series) + ", background: \"" + series.First().LabelBackColor +
                        "\", format: \"" + format +
                        "\"");
            return data.ToString();
        }

        /// <summary>
        /// Emits a JavaScript function that returns the label text color of the first listed series
        /// whose name matches e.series.name, or '#000' when none matches. The newlines added by
        /// AppendLine are later turned into spaces by AppendFunctionEnd.
        /// </summary>
        private string GetSerieColorFunc(IEnumerable<Series> series)
        {
            var data = new StringBuilder("function(e){");
            foreach (var serie in series)
            {
                data.AppendLine("if(e.series.name=='" + HtmlUtils.JavaScriptStringEncode(serie.Name) + "'){ return '" + serie.LabelTextColor +
                                           "'; }");
            }
            data.Append("return '#000'");
            data.Append("}");

            return data.ToString();
        }

        protected void AppendSeries(StringBuilder script)
        {
            script.AppendFormat("series : [ {0} ],", GetSeriesData());
        }

        protected void AppendValueCategories(StringBuilder script)
        {
            // axisTitles is inserted verbatim as the contents of the valueAxes array.
            script.AppendFormat("valueAxes : [ {0} ], ", axisTitles);
        }

        protected virtual void AppendCategories(StringBuilder script)
        {
            var axisColor = "";
            if (!string.IsNullOrEmpty(this._categoryAxisColor))
            {
                axisColor = string.Format(", color: \"{0}\"", this._categoryAxisColor);
            }

            // The category axis title, gridline and crossing-value fragments are inserted verbatim
            // between commas, so each must already be a script fragment.
            script.AppendFormat(
                "categoryAxis: {{labels: {{rotation: {0}, visible: {1}{2}}} ,categories: [ {3} ],{4}, {5}, {6} }} , ",
                m_categoryLabelsRotation, _isCategoryAxisVisible.ToString().ToLower(), axisColor, GetCategoriesName(), categoryAxisTitle, gridlinesVisibility, axisCrossingValues);
        }
        protected virtual void AppendTooltip(StringBuilder script)
        {
            script.Append("tooltip: {visible: true, template:  \"Series \\\"#= series.name #\\\" Point \\\"#= category #\\\"  Value #=value #\"}, ");
        }
        protected void AppendFunctionEnd(StringBuilder script)
        {
            script.Append("});}");
            script.Append("$(document).ready(createChart);");
            script.Append("$(document).bind(\"kendo:skinChange\", createChart);");

            // Turns every CR and LF in the whole script into a space, including those from
            // GetSerieColorFunc, so the script is a single line.
            script.Replace('\r', ' ');
            script.Replace('\n', ' ');
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            HtmlTag div = XmlWriterHelper.MakeDiv("chartPG", GetStyle());
            // The same name goes into the div id and into the jQuery selector built by
            // AppendFunctionStart.
            string chartName = GetChartName();
            div.AddAttribute("id", chartName);
            div.StartTag(xmlWriter);
            // An invalid chart gets a placeholder, and a valid chart with no series gets an empty
            // div.
            if (m_IsInvalid)
            {
                WriteMissingElementPlaceholder(xmlWriter, "Chart");
            }
            else if(SeriesList.Count > 0)
            {
                HtmlTag script = new HtmlTag("script");
                script.StartTag(xmlWriter);
                StringBuilder sb = new StringBuilder();
                BuildScript(sb, chartName);
                script.WriteRawData(xmlWriter, sb.ToString());
                script.EndTag(xmlWriter);
            }
            div.EndTag(xmlWriter);
        }

        /// <summary>
        /// Marks the chart invalid only when the raw type attribute is exactly "Unsupported".
        /// </summary>
        public virtual void Validate()
        {
            if (CheckAttributeKey("type"))
            {
                var type = GetAttributeValue("type");
                if (type == "Unsupported") m_IsInvalid = true;
            }

        }
    }
}
