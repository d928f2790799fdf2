/*
 * Writes all series as one data array in which each row holds, for one category, the value of
 * every series in order. The first series fixes the row count, so every other series needs at
 * least that many categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    class StockChart : Chart
    {
        protected override StringBuilder GetSeriesData()
        {
            //handle open-high-low-close chart
            var thirdDataAreOpeningValues = (SeriesList.Count() == 3);

            var seriesData = new StringBuilder();
            seriesData.Append("{data : [");
            //first list is a list of categories
            var numberOfCategories = SeriesList[0].Categories.Count();
            var lastSeries = SeriesList.Last();
            for (int numCat = 0; numCat < numberOfCategories; numCat++)
            {
                seriesData.Append("[");
                // With exactly three series, a 0 opening value leads each row, as in [0,10 ,5 ,8
                // ], and rows are separated by commas.
                if (thirdDataAreOpeningValues)
                    seriesData.Append("0,");
                foreach (var series in SeriesList)
                {
                    seriesData.AppendFormat("{0} {1}", series.Categories[numCat].Value, series != lastSeries ? "," : "]");
                }
                seriesData.AppendFormat("{0}", numCat != numberOfCategories - 1 ? "," : "");
            }
            seriesData.Append("]}");
            return seriesData;
        }

        /// <summary>
        /// Left empty, so no tooltip is written.
        /// </summary>
        protected override void AppendTooltip(StringBuilder script)
        {
        }

        public StockChart(Dictionary<string, string> attributes, HtmlElement parent)
            : base(attributes, parent)
        {
        }
    }
}
