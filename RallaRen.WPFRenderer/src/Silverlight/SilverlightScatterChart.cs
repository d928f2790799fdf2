/*
 * Draws each stored series as scattered points. It adds one ScatterSeries per float-keyed
 * ChartDataElement, placing each point at its numeric Key and Value.
 */
using System;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;
using System.Windows.Data;

namespace RallaRen.Silverlight
{
    public class SilverlightScatterChart : SilverlightChartBase
    {
        public SilverlightScatterChart(ChartType type)
            : base(type)
        {
        }
        public override void AddSeriesToChart(Chart m_visualElement)
        {
            // Elements are cast to ChartDataElement<float>, which holds because the ScatterChart
            // type makes the base class store float keys.
            foreach (ChartDataElement<float> ce in ChartData)
            {
                ScatterSeries scatterSeries = new ScatterSeries();
                scatterSeries.TransitionDuration = TimeSpan.Zero;
                scatterSeries.SetBinding(DataPointSeries.ItemsSourceProperty, new Binding());
                scatterSeries.DependentValueBinding = new Binding("Value");
                scatterSeries.IndependentValueBinding = new Binding("Key");
                scatterSeries.AnimationSequence = AnimationSequence.FirstToLast;

                scatterSeries.Title = ce.Title;
                scatterSeries.DataContext = ce.Data;
                m_visualElement.Series.Add(scatterSeries);
            }
        }
    }
}
