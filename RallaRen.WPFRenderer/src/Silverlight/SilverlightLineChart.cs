/*
 * Draws each stored series as a line. It adds one LineSeries per string-keyed ChartDataElement,
 * with Key as the independent value and Value as the dependent one.
 */
using System;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;
using System.Windows.Data;

namespace RallaRen.Silverlight
{
    public class SilverlightLineChart : SilverlightChartBase
    {
        public SilverlightLineChart(ChartType type)
            : base(type)
        {
        }
        public override void AddSeriesToChart(Chart m_visualElement)
        {
            foreach (ChartDataElement<string> ce in ChartData)
            {
                LineSeries lineSeries = new LineSeries();
                lineSeries.TransitionDuration = TimeSpan.Zero;
                // ItemsSource follows DataContext through this empty Binding, so the line's points
                // come from ce.Data, assigned below, in stored order.
                lineSeries.SetBinding(DataPointSeries.ItemsSourceProperty, new Binding());
                lineSeries.DependentValueBinding = new Binding("Value");
                lineSeries.IndependentValueBinding = new Binding("Key");
                lineSeries.AnimationSequence = AnimationSequence.FirstToLast;
                lineSeries.Title = ce.Title;
                lineSeries.DataContext = ce.Data;
                m_visualElement.Series.Add(lineSeries);
            }
        }
    }
}
