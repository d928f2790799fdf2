// Stand-in for the WPF Toolkit charting controls (System.Windows.Controls.DataVisualization.Charting),
// which no registry serves: a plain chart control holding its series, and series that hold their
// data bindings and title. It draws nothing of its own.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace System.Windows.Controls.DataVisualization.Charting
{
    public enum AnimationSequence { Simultaneous, FirstToLast, LastToFirst }

    public class Chart : Control
    {
        public Collection<DataPointSeries> Series { get; } = new Collection<DataPointSeries>();
    }

    public abstract class DataPointSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(DataPointSeries));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public Binding DependentValueBinding { get; set; }
        public Binding IndependentValueBinding { get; set; }
        public TimeSpan TransitionDuration { get; set; }
        public AnimationSequence AnimationSequence { get; set; }
        public object Title { get; set; }
    }

    public class PieSeries : DataPointSeries { }
    public class ColumnSeries : DataPointSeries { }
    public class BarSeries : DataPointSeries { }
    public class LineSeries : DataPointSeries { }
    public class AreaSeries : DataPointSeries { }
    public class ScatterSeries : DataPointSeries { }

    public class BubbleSeries : DataPointSeries
    {
        public Binding SizeValueBinding { get; set; }
    }
}
