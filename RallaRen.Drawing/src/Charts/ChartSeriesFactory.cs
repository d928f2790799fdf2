/*
 * Turns the chart group elements under a chart's plot area into one ChartSeriesBuilder each,
 * classifying every group by its OpenXML element type. ParseChartSeriesGroups drives the flow:
 * ParseSeriesGroups walks the plot area children and asks ParseChartType for each one's type, then
 * groups without series data are dropped. The returned list is never empty.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace RallaRen.Charts
{
	class ChartSeriesFactory
	{
		public static List<ChartSeriesBuilder> ParseChartSeriesGroups(ChartSpace chartSpace, ISchemeColorHandler schemeColorHandler)
		{
			var result = new List<ChartSeriesBuilder>();

			var plotArea = ChartUtils.GetPlotArea(chartSpace);
			ParseSeriesGroups(result, plotArea, schemeColorHandler);
			// Taken before filtering so that, if every group lacks data, the first parsed builder
			// can still be returned.
			var firstEmptyDummySeries = result.FirstOrDefault();


			result.RemoveAll(s => s.HasNoSeriesData);

			if (result.Count == 0 && firstEmptyDummySeries != null)
				result.Add(firstEmptyDummySeries);
			else if (result.Count == 0)
				result.Add(new ChartSeriesBuilder(null, ChartType.Unsupported, schemeColorHandler));

			return result;
		}

		private static void ParseSeriesGroups(List<ChartSeriesBuilder> result, PlotArea plotArea, ISchemeColorHandler schemeColorHandler)
		{
			if (plotArea == null)
				return;

			foreach (var child in plotArea.ChildElements)
			{
				// Doesnt matter whether it is Bar3D or bar2d -> in both cases same builder can be used
				var c = child as OpenXmlCompositeElement;
				if (c == null)
					continue;

				// Children of any other type come back as Unsupported and add no builder.
				var chartType = ParseChartType(c);
				if (chartType != ChartType.Unsupported)
				{
					// Note: multiple series groups may be mixed up in this chart.
					result.Add(new ChartSeriesBuilder(c, chartType, schemeColorHandler));
				}
			}
		}

		private static ChartType ParseChartType(OpenXmlCompositeElement child)
		{
			if (child is PieChart || child is Pie3DChart || child is OfPieChart)
				return ChartType.PieChart;

			if (child is BarChart || child is Bar3DChart)
			{
				var direction = child.GetFirstChild<BarDirection>();
				// A missing direction, a missing value or the bar direction gives BarChart; only
				// an explicit column direction gives ColumnChart.
				bool isVertical = direction?.Val != null && direction.Val.Value == BarDirectionValues.Column;
				return isVertical ? ChartType.ColumnChart : ChartType.BarChart;
			}

			if (child is LineChart || child is Line3DChart)
				return ChartType.LineChart;

			if (child is BubbleChart)
				return ChartType.BubbleChart;

			if (child is ScatterChart)
				return ChartType.ScatterChart;

			if (child is AreaChart || child is Area3DChart)
				return ChartType.AreaChart;

			if (child is DoughnutChart)
				return ChartType.DoughnutChart;

			if (child is StockChart)
				return ChartType.StockChart;

			if (child is RadarChart)
			{
				var radarStyle = child.GetFirstChild<RadarStyle>();
				// Without a radar style element the plain RadarChart type is used.
				bool filled = radarStyle != null && radarStyle.Val == RadarStyleValues.Filled;
				return filled ? ChartType.FilledRadarChart : ChartType.RadarChart;
			}

			if (child is SurfaceChart || child is Surface3DChart)
				return ChartType.LineChart; //No need to create special surface chart as it renders the same.
			return ChartType.Unsupported;
		}
	}
}
