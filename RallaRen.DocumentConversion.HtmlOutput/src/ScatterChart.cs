/*
 * Fills the chart script hooks for a scatter chart: a tooltip template, x and y axes from the axis
 * info, a hidden legend, and per-series data written as [x, y] pairs with a marker style.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    class ScatterChart : Chart
    {
        string m_ScatterStyle;

        public ScatterChart(Dictionary<string, string> attributes, HtmlElement parent)
            : base(attributes, parent)
        {
            if (CheckAttributeKey("scatter-style"))
                m_ScatterStyle = GetAttributeValue("scatter-style");
        }

        protected override void AppendTooltip(StringBuilder script)
        {
            script.Append("tooltip: {visible: true, template:  \"Series \\\"#= series.name #\\\" Point \\\"#= value.x #\\\" (#= value.x #, #= value.y #)\"},");
        }

        protected override void AppendCategories(StringBuilder script)
        {
            // Without axis information no axis configuration is written.
            if (axisInfo == null)
                return;
            script.Append("xAxis: { labels: { " + axisInfo.VisibleX + " }, " + axisInfo.MaxX + "," + axisInfo.MinX + "," + axisInfo.OrientationX + "},");
            script.Append("yAxis: { labels: { " + axisInfo.VisibleY + " }, " + axisInfo.MaxY + "," + axisInfo.MinY + "," + axisInfo.OrientationY + "},");
        }

        protected override void AppendLegend(StringBuilder script)
        {
            script.Append("legend : {visible : false } , ");
        }

        protected override StringBuilder GetCategoriesData(Series series)
        {
            var seriesData = new StringBuilder();

            // A series with no categories yields an empty fragment.
            if (series.Categories.Count == 0)
                return seriesData;

            // A series' own scatter style wins, and the chart-level style from the constructor is
            // the fallback.
            var scatterStyle = series.ScatterStyle;
            if (!string.IsNullOrEmpty(scatterStyle))
                scatterStyle = Series.GetScatterStyleString(series.ScatterStyle);
            else
                scatterStyle = Series.GetScatterStyleString(m_ScatterStyle);

            // Name and colour are escaped because they are placed inside double-quoted script
            // strings.
            seriesData.AppendFormat("name : \"{0}\" , color : \"{1}\", {2} , data : [", EscapeJsString(series.Name), EscapeJsString(series.Color), scatterStyle);

            var lastCategory = series.Categories.Last();

            foreach (var category in series.Categories)
            {
                // The closing bracket is chosen by comparing each category with the last one, so
                // points (1,2) and (3,4) give data : [[ 1 , 2 ],[ 3 , 4 ]].
                seriesData.AppendFormat("[ {0} , {1} ]{2}", category.X, category.Y, category != lastCategory ? "," : "]");
            }
            return seriesData;
        }

        protected override string GetSeriesDefaultsString()
        {
            // The doubled braces are literal, giving seriesDefaults: {style}, around the
            // chart-level style.
            return string.Format("seriesDefaults: {{{0}}},", Series.GetScatterStyleString(m_ScatterStyle));
        }

        private static string EscapeJsString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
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
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
