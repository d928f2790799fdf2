/*
 * Draws each stored series as a pie. It adds one PieSeries per string-keyed ChartDataElement,
 * sizing each slice by Value and labelling it by Key.
 */
using System;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;
using System.Windows.Data;

namespace RallaRen.Silverlight
{
    public class SilverlightPieChart : SilverlightChartBase
    {
        public SilverlightPieChart(ChartType type)
            : base(type)
        {
        }
        public override void AddSeriesToChart(Chart m_visualElement)
        {
            // Reads m_chartDataStr directly rather than ChartData; for the PieChart type both
            // refer to the same string-keyed list.
            foreach (ChartDataElement<string> ce in m_chartDataStr)
            {
                PieSeries pieSeries = new PieSeries();
                pieSeries.TransitionDuration = TimeSpan.Zero;
                pieSeries.SetBinding(DataPointSeries.ItemsSourceProperty, new Binding());
                pieSeries.DependentValueBinding = new Binding("Value");
                pieSeries.IndependentValueBinding = new Binding("Key");
                pieSeries.AnimationSequence = AnimationSequence.FirstToLast;
                pieSeries.Title = ce.Title;
                pieSeries.DataContext = ce.Data;
                m_visualElement.Series.Add(pieSeries);
            }
        }
    }
}
