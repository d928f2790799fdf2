/*
 * Draws each stored series as an area on a toolkit Chart. It adds one AreaSeries per string-keyed
 * ChartDataElement, plotting Key as the independent value and Value as the dependent one.
 */
using System;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;
using System.Windows.Data;

namespace RallaRen.Silverlight
{
    public class SilverlightAreaChart : SilverlightChartBase
    {
        public SilverlightAreaChart(ChartType type)
            : base(type)
        {
        }

        public override void AddSeriesToChart(Chart m_visualElement)
        {
            foreach (ChartDataElement<string> ce in ChartData)
            {
                AreaSeries areaSeries = new AreaSeries();
                areaSeries.TransitionDuration = TimeSpan.Zero;
                // An empty Binding makes ItemsSource follow the series' DataContext, so assigning
                // ce.Data below is what supplies the points.
                areaSeries.SetBinding(DataPointSeries.ItemsSourceProperty, new Binding());
                areaSeries.DependentValueBinding = new Binding("Value");
                areaSeries.IndependentValueBinding = new Binding("Key");
                areaSeries.AnimationSequence = AnimationSequence.FirstToLast;
                areaSeries.Title = ce.Title;
                areaSeries.DataContext = ce.Data;
                m_visualElement.Series.Add(areaSeries);
            }
        }
    }
}
