/*
 * Draws each stored series as horizontal bars. It adds one BarSeries per string-keyed
 * ChartDataElement, with Key as the independent value and Value as the dependent one.
 */
using System;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;
using System.Windows.Data;

namespace RallaRen.Silverlight
{
    public class SilverlightBarChart : SilverlightChartBase
    {
        public SilverlightBarChart(ChartType type)
            : base(type)
        {
        }
        public override void AddSeriesToChart(Chart m_visualElement)
        {
            foreach (ChartDataElement<string> ce in ChartData)
            {
                BarSeries barSeries = new BarSeries();
                barSeries.TransitionDuration = TimeSpan.Zero;
                // ItemsSource is bound to the series' own DataContext, so the ce.Data list
                // assigned below becomes its points, in stored order.
                barSeries.SetBinding(DataPointSeries.ItemsSourceProperty, new Binding());
                barSeries.DependentValueBinding = new Binding("Value");
                barSeries.IndependentValueBinding = new Binding("Key");
                barSeries.AnimationSequence = AnimationSequence.FirstToLast;
                barSeries.Title = ce.Title;
                barSeries.DataContext = ce.Data;
                m_visualElement.Series.Add(barSeries);
            }
        }
    }
}
