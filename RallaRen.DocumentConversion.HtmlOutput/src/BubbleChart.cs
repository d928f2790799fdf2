/*
 * Specializes the chart script for bubble charts. The category axis section is left empty and the
 * legend is hidden. Each series becomes a data array of points whose x, y and size come from its
 * categories, and every point is colored with the series color.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    internal class BubbleChart : Chart
    {
        protected override void AppendCategories(StringBuilder script)
        {
        }

        protected override void AppendLegend(StringBuilder script)
        {
            script.Append("legend : {visible : false } , ");
        }

        protected override void AppendTooltip(StringBuilder script)
        {
            script.Append("tooltip: {visible: true, template:  \"Series \\\"#= series.name #\\\" Point \\\"#= value.x #\\\" (#= value.x #, #= value.y #) Size #=value.size #\"},");
        }

        protected override StringBuilder GetCategoriesData(Series series)
        {
            StringBuilder data = new StringBuilder();
            data.AppendFormat("name : \"{0}\" , data : [", HtmlUtils.JavaScriptStringEncode(series.Name));
            // The last category is taken first so the loop can close the array with "]" after it
            // instead of a comma. For example, three points give "{..},{..},{..}]". Last() throws
            // if the series has no categories.
            Category cat = series.Categories.Last();
            foreach (Category category in series.Categories)
            {
                data.AppendFormat("{{ x : {0}, y : {1}, size : {2}, category : \"\", color : \"{3}\" }}{4}", category.X,
                    category.Y, category.BubbleSize, series.Color, category != cat ? "," : "]");
            }

            return data;
        }

        public BubbleChart(Dictionary<string, string> attributes, HtmlElement parent) : base(attributes, parent)
        {
        }
    }
}
