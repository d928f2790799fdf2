using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows;


namespace RallaRen.Silverlight
{
    /// <summary>
    /// Container class for charts
    /// </summary>
    public class ChartObject : ShapeBase
    {
        private Chart m_visualElement;
        private Rect m_boundingBox;
        private SilverlightChartBase m_chartElement;
        private bool m_isValid;

        /// <summary>
        /// ChartObject constructor
        /// Determines the type of chart to form and gets the location
        /// of the object, then stores the data in ChartElement.
        /// </summary>
        /// <param name="attributes"></param>
        public ChartObject(Dictionary<string, string> attributes)
            : base(attributes)
        {
            // The bounding box always starts at (0,0), so the translation applied when loading
            // adds no offset.
            double x = 0;
            double y = 0;
            // The "width" and "height" attributes are required. A missing key throws
            // KeyNotFoundException, and a non-numeric value makes double.Parse throw.
            double width = double.Parse(attributes["width"]);
            double height = double.Parse(attributes["height"]);

            m_visualElement = new Chart()
                                  {Width = width, 
                                  Height = height
                                  };
            m_boundingBox = new Rect(x, y, width, height);

            if (attributes.ContainsKey("type"))
            {
                m_chartElement = SilverlightChartFactory.CreateChart(attributes["type"]);
            }

            // The chart is invalid when "type" is absent or the factory returns null. In that case
            // AddData and AddSeries would dereference null, so callers are expected to check
            // isValid first.
            m_isValid = (m_chartElement == null ? false : true);

            this.LayoutOptions = new LayoutOptions();
        }

        /// <summary>
        /// Loads all child visual objects onto the top level canvas
        /// then loads all of the visual child outside of an SL Chart object
        /// </summary>
        public override void LoadVisualChildren()
        {
            // The series are added again on every call to either load method. Calling both, or
            // calling one twice, hands the chart's series to the same Chart again.
            AddChartSeries();

            MatrixTransform trans = new MatrixTransform()
                                        {
                                            Matrix = new Matrix(1, 0, 0, 1,
                                            m_boundingBox.X, m_boundingBox.Y)
                                        };

            m_visualElement.RenderTransform = trans;

            foreach (UIElementObject child in Children)
            {
                child.LoadVisualChildren();
            }
        }

        /// <summary>
        /// Loads all child visual objects onto the top level canvas
        /// then loads all of the visual child outside of an SL Chart object
        /// </summary>
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            AddChartSeries();

            MatrixTransform trans = new MatrixTransform()
            {
                Matrix = new Matrix(1, 0, 0, 1,
                m_boundingBox.X, m_boundingBox.Y)
            };

            m_visualElement.RenderTransform = trans;

            foreach (UIElementObject child in Children)
            {
                child.LoadVisualChildren(front, back);
            }
        }

        /// <summary>
        /// Gets the value for VisualElement (Chart)
        /// </summary>
        public override FrameworkElement VisualElement
        {
            get
            {
                return (FrameworkElement)m_visualElement;
            }
        }

        /// <summary>
        /// Gets the value for m_isvalid
        /// </summary>
        public bool isValid
        {
            get 
            {
                return m_isValid;
            }
        }

        #region SLChart methods
        /// <summary>
        /// Adds data to the underlying SLChart object
        /// </summary>
        /// <param name="name">name of the data</param>
        /// <param name="value">value of the data</param>
        public void AddData(string name, string value)
        {
            m_chartElement.AddData(name, value);
        }

        /// <summary>
        /// The value is always recorded. The size is parsed only for bubble charts, where
        /// float.Parse throws on text that is not a number.
        /// </summary>
        public void AddData(string name, string value, string size)
        {
            m_chartElement.AddData(name, value);
            if (m_chartElement is SilverlightBubbleChart)
            {
                ((SilverlightBubbleChart)m_chartElement).SizeList.Add(float.Parse(size));
            }
        }
        /// <summary>
        /// Adds a series to the underlying chart object
        /// </summary>
        /// <param name="title"></param>
        public void AddSeries(string title)
        {
            m_chartElement.AddSeries(title);
        }
        #endregion

        private void AddChartSeries()
        {
            if (m_chartElement != null)
            {
                m_chartElement.AddSeriesToChart(m_visualElement);
            }
        }

        public override void Draw()
        {
        }

        public override Point ComputeOffset(FrameworkElement fe)
        {
            return new Point(0, 0);
        }

        public override void AddClip(SilverlightPath clipPath)
        {
            m_visualElement.Clip = CopyPathGeom(clipPath);
        }
    }

    public class ClipPathObject : UIElementObject
    {
        public SilverlightPath ClipPath;
        Canvas rect = new Canvas();
        public override void LoadVisualChildren()
        {
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
        }

        public override FrameworkElement VisualElement
        {
            get
            {
                return rect;
            }
        }
    }
}
