/*
 * Holds chart data and turns it into toolkit Chart series. SilverlightChartFactory maps a
 * chart-type name to a subclass of SilverlightChartBase, whose constructor chooses string-keyed or
 * float-keyed storage by chart type. Callers open a series with AddSeries and append points with
 * AddData, which parses text into floats. AddSeriesToChart then turns each stored ChartDataElement
 * into one series on the Chart. The bubble subclass also pairs each point with a SizeList entry by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// One bubble point: Key and Value are its coordinates and Size is its bubble size, matching
    /// the property names BubbleSeries binds to.
    /// </summary>
    public class BubbleData
    {
        public float Value
        {
            get; set;
        }
        public float Key
        {
            get; set;
        }
        public float Size
        {
            get; set;
        }

    }

    public class BubbleDataCollection : System.Collections.ObjectModel.Collection<BubbleData>
    {
        /// <summary>
        /// Default constructor, creates an empty Collection.
        /// </summary>
        public BubbleDataCollection()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="src">
        /// The BubbleDataCollection containing BubbleData items to copy into
        /// this collection.
        /// </param>
        public BubbleDataCollection(BubbleDataCollection src)
        {
            // Copies item references, not the BubbleData objects, so both collections share the
            // same points; a null source gives an empty collection.
            if (src != null)
            {
                foreach (BubbleData value in src)
                {
                    this.Add(value);
                }
            }
        }


        public void AddData(BubbleData bd)
        {
            this.Add(bd);
        }
    }

    public class SilverlightBubbleChart : SilverlightChartBase
    {
        /// <summary>
        /// Bubble sizes by point position, shared by all series: the point at index n in any series
        /// takes SizeList[n]. It must hold at least as many entries as the longest series.
        /// </summary>
        public List<float> SizeList;
        public SilverlightBubbleChart(ChartType type)
            : base(type)
        {
            SizeList = new List<float>();
        }

        public override void AddSeriesToChart(Chart m_visualElement)
        {
            foreach (ChartDataElement<float> ce in ChartData)
            {
                BubbleSeries bubbleSeries = new BubbleSeries();
                bubbleSeries.TransitionDuration = TimeSpan.Zero;
                bubbleSeries.SetBinding(DataPointSeries.ItemsSourceProperty, new Binding());
                bubbleSeries.DependentValueBinding = new Binding("Value");
                bubbleSeries.IndependentValueBinding = new Binding("Key");
                bubbleSeries.SizeValueBinding = new Binding("Size");
                bubbleSeries.AnimationSequence = AnimationSequence.FirstToLast;


                // i starts at -1 and is pre-incremented, so the first point reads SizeList[0], and
                // it resets for each series. A series of 3 points reads SizeList[0] to [2]; a
                // shorter SizeList throws ArgumentOutOfRangeException.
                int i = -1;
                BubbleDataCollection bubble = new BubbleDataCollection();
                foreach (KeyValuePair<float, float> value in ce.Data)
                {
                    bubble.AddData(new BubbleData { Value = value.Value, Key = value.Key, Size = SizeList[++i] });
                }

                bubbleSeries.Title = ce.Title;
                // Points reach this series through ItemsSource, not through DataContext as in the
                // other series types.
                bubbleSeries.ItemsSource = new BubbleDataCollection(bubble);
                m_visualElement.Series.Add(bubbleSeries);
            }
        }
    }

    /// <summary>
    /// One named series: an ordered list of (key, value) points. T is the key type: string for
    /// category charts and float for bubble and scatter charts.
    /// </summary>
    public class ChartDataElement<T>
    {
        private List<KeyValuePair<T, float>> m_data;
        private string m_title;

        public ChartDataElement(string title)
        {
            this.m_title = title;
            m_data = new List<KeyValuePair<T, float>>();
        }

        public void AddData(T name, float value)
        {
            m_data.Add(new KeyValuePair<T, float>(name, value));
        }

        public string Title
        {
            get { return m_title; }
        }

        public List<KeyValuePair<T, float>> Data
        {
            get { return m_data; }
        }
    }

    /// <summary>
    /// Each instance fills one of the two lists, chosen in the constructor. m_dataType records
    /// which list is used, and AddSeries, AddData, ChartData and ReverseCollection all switch on
    /// it.
    /// </summary>
    public abstract class SilverlightChartBase
    {
        private enum ChartDataType
        {
            String,
            Float
        }



        protected List<ChartDataElement<string>> m_chartDataStr;
        protected List<ChartDataElement<float>> m_chartDataFloat;
        protected ChartType m_type;
        private ChartDataType m_dataType;


        public abstract void AddSeriesToChart(Chart m_visualElement);

        protected SilverlightChartBase(ChartType type)
        {
            this.m_type = type;
            // A ChartType outside these cases leaves both lists null and leaves m_dataType at its
            // default, String.
            switch (m_type)
            {
                case ChartType.PieChart:
                case ChartType.ColumnChart:
                case ChartType.BarChart:
                case ChartType.LineChart:
                case ChartType.AreaChart:
                    m_chartDataStr = new List<ChartDataElement<string>>();
                    m_dataType = ChartDataType.String;
                    break;
                case ChartType.BubbleChart:
                case ChartType.ScatterChart:
                    m_chartDataFloat = new List<ChartDataElement<float>>();
                    m_dataType = ChartDataType.Float;
                    break;
            }
        }

        public void AddSeries(string title)
        {
            switch (m_dataType)
            {
                case ChartDataType.String:
                    m_chartDataStr.Add(new ChartDataElement<string>(title));
                    break;
                case ChartDataType.Float:
                    m_chartDataFloat.Add(new ChartDataElement<float>(title));
                    break;
            }
        }

        /// <summary>
        /// Appends to the most recently added series, so AddSeries must be called first; with no
        /// series the index is -1 and the indexer throws. Text that float.TryParse cannot read with
        /// the current culture becomes 0, so ('Q1', 'abc') stores ('Q1', 0).
        /// </summary>
        public void AddData(string name, string value)
        {
            float dataValue = 0.0f;
            float.TryParse(value, out dataValue);
            switch (m_dataType)
            {
                case ChartDataType.String:
                    m_chartDataStr[m_chartDataStr.Count - 1].AddData(name, dataValue);
                    break;
                case ChartDataType.Float:
                    // Float charts parse the name as well, so ('2.5', '10') stores key 2.5 and
                    // value 10.
                    float dataName = 0.0f;
                    float.TryParse(name, out dataName);

                    m_chartDataFloat[m_chartDataFloat.Count - 1].AddData(dataName, dataValue);
                    break;
            }
        }

        /// <summary>
        /// Returned as a non-generic IList so subclasses can enumerate either list. Each subclass
        /// casts the elements to the ChartDataElement type its chart type stores.
        /// </summary>
        protected System.Collections.IList ChartData
        {
            get
            {
                switch (m_dataType)
                {
                    case ChartDataType.String:
                        return m_chartDataStr;
                    case ChartDataType.Float:
                        return m_chartDataFloat;
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Reverses the order of the series in place, not the points inside each series.
        /// </summary>
        protected void ReverseCollection()
        {
            switch (m_dataType)
            {
                case ChartDataType.String:
                    m_chartDataStr.Reverse();
                    break;
                case ChartDataType.Float:
                    m_chartDataFloat.Reverse();
                    break;
            }
        }
    }

    public class SilverlightChartFactory
    {
        /// <summary>
        /// Maps a type name to its chart class by exact, case-sensitive match. 'DoughnutChart' is
        /// drawn as a pie chart, and any other name, including null, returns null.
        /// </summary>
        public static SilverlightChartBase CreateChart(string type)
        {
            switch (type)
            {
                case "PieChart":
                case "DoughnutChart":
                    return new SilverlightPieChart(ChartType.PieChart);
                case "ColumnChart":
                    return new SilverlightColumnChart(ChartType.ColumnChart);
                case "BarChart":
                    return new SilverlightBarChart(ChartType.BarChart);
                case "LineChart":
                    return new SilverlightLineChart(ChartType.LineChart);
                case "BubbleChart":
                    return new SilverlightBubbleChart(ChartType.BubbleChart);
                case "ScatterChart":
                    return new SilverlightScatterChart(ChartType.ScatterChart);
                case "AreaChart":
                    return new SilverlightAreaChart(ChartType.AreaChart);
                default:
                    return null;

            }
        }
    }
}
