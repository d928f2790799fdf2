/*
 * Draws each stored series as vertical columns. It adds one ColumnSeries per string-keyed
 * ChartDataElement, with Key as the independent value and Value as the dependent one.
 */
using System;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;
using System.Windows.Data;

namespace RallaRen.Silverlight
{
    public class SilverlightColumnChart : SilverlightChartBase
    {
        public SilverlightColumnChart(ChartType type)
            : base(type)
        {
        }
        public override void AddSeriesToChart(Chart m_visualElement)
        {
            foreach (ChartDataElement<string> ce in ChartData)
            {
                ColumnSeries csSeries = new ColumnSeries();
                csSeries.TransitionDuration = TimeSpan.Zero;
                // The empty Binding ties ItemsSource to DataContext, so setting DataContext to
                // ce.Data below is what fills the columns.
                csSeries.SetBinding(DataPointSeries.ItemsSourceProperty, new Binding());
                csSeries.DependentValueBinding = new Binding("Value");
                csSeries.IndependentValueBinding = new Binding("Key");
                csSeries.AnimationSequence = AnimationSequence.FirstToLast;
                csSeries.Title = ce.Title;
                csSeries.DataContext = ce.Data;
                m_visualElement.Series.Add(csSeries);
            }
        }
    }
}
