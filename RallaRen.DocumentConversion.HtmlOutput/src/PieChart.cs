/*
 * Builds the pie chart script from the first series only, turning each of its categories into a
 * data item with a name, value and color. Validate marks the chart invalid when that series has no
 * categories or when every category value parses to zero, so Write emits a placeholder instead of
 * a script. Otherwise the base type check also runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;



namespace RallaRen.DocumentConversion.HtmlOutput
{
    internal class PieChart : Chart
    {
        

        protected override void AppendTooltip(StringBuilder script)
        {
            script.Append("tooltip: {visible: true, template:  \"Series \\\"#= series.name #\\\" Point \\\"#= category #\\\"  Value: #= value # ( #= kendo.format('{0:P}', percentage) # ) \"},");
        }

        protected override StringBuilder GetSeriesData()
        {
            var data = new StringBuilder();
            if (SeriesList.Count == 0) return data;
            // Only the first series is written; any further series in SeriesList are left out of
            // the script.
            var serie = SeriesList.First();
            data.AppendFormat("{{ {0} }}", GetCategoriesData(serie));
            return data;
        }

        protected override StringBuilder GetCategoriesData(Series series)
        {
            var data = new StringBuilder();
            data.AppendFormat("name : \"{0}\" , data : [", HtmlUtils.JavaScriptStringEncode(series.Name));
            Category cat = series.Categories.Last();
            foreach (Category category in series.Categories)
            {
                // category.Name is inserted without added quotes because the Category constructor
                // already wrapped it in encoded double quotes. The value is encoded and written as
                // a quoted string.
                data.AppendFormat("{{ category : {0}, value : \"{1}\", color : \"{2}\" }}{3}", category.Name, HtmlUtils.JavaScriptStringEncode(category.Value),
                    category.Color, category != cat ? "," : "]");
            }

            return data;
        }

        public PieChart(Dictionary<string, string> attributes, HtmlElement parent) : base(attributes, parent)
        {
        }

        public override void Validate()
        {
            if (SeriesList.Count == 0) return;
            Series serie = SeriesList.First();
            if (serie.Categories.Count == 0)
            {
                m_IsInvalid = true;
                return;
            };
            bool zeroCategories = true;
            foreach (var category in serie.Categories)
            {
                double result = 0;
                // If the extracted text fails to parse, result stays 0, so that category counts as
                // zero. For example, if every category gives 0 the chart is invalid, while one
                // giving 3.5 keeps it valid.
                double.TryParse(RegexUtils.ExtractDouble(category.Value),out result);
                if (result != 0)
                {
                    zeroCategories = false;
                }
            }
            if (zeroCategories)
            {
                m_IsInvalid = true;
                return;
            }
            base.Validate();
        }
    }
}
