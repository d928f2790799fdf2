/*
 * Builds a WPF Path shape from the SilverlightSubPath figures added through AddSubPath. Its
 * styling comes from the fill rule, the miter limit, integer cap and join codes, and a parsed dash
 * string. Draw creates the Path, with one GeometryGroup holding a single PathGeometry of the
 * subpath figures, and maps the settings onto it. VisualElement, GetWidth, GetHeight, AddClip,
 * ComputeClipGeometry and ApplyDashArray read m_path, so Draw has to run first. Dashing is
 * deferred: Draw hands the path to its PageObject ancestor, and ApplyDashArray later assigns the
 * dash values and offset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;

namespace RallaRen.Silverlight
{
    public class SilverlightPath: ShapeBase
    {
        /// <summary>
        /// Figures are kept in the order AddSubPath receives them and are copied into new geometry
        /// on each Draw.
        /// </summary>
        public List<SilverlightSubPath> SubPaths;
        private System.Windows.Shapes.Path m_path;
        private GeometryGroup m_geometryGroup;
        private PathGeometry m_geom;
        FillRule m_fillRule = FillRule.Nonzero;
        double m_miterLimit = 1f;
        bool m_useDashArray = false;
        DoubleCollection m_dashArray = new DoubleCollection();
        /// <summary>
        /// Stays NaN until the DashArray setter parses an offset; the setter turns dashing on only
        /// once this holds a number.
        /// </summary>
        double m_dashArrayOffset = double.NaN;
        /// <summary>
        /// Integer codes mapped in Draw: joins 0 Miter, 1 Round, 2 Bevel; caps 0 Flat, 1 Round, 2
        /// Square; any other value falls back to Miter or Flat.
        /// </summary>
        int m_lineCapStyle;
        int m_lineJoinStyle;
        public double MiterLimit { get { return m_miterLimit; } set { m_miterLimit = value; } }
        public int LineCapStyle { get { return m_lineCapStyle; } set { m_lineCapStyle = value; } }
        public int LineJoinStyle { get { return m_lineJoinStyle; } set { m_lineJoinStyle = value; } }
        public FillRule FillRule { get { return m_fillRule; } set { m_fillRule = value; } }
        public string DashArray
        {
            get
            {
                // Rebuilds the text from the parsed values, so dashes 3 and 2 with offset 1.5 give
                // "[3 2 ] 1.5", and with no offset the tail reads NaN. Numbers use the current
                // culture, while the setter parses with the invariant culture.
                StringBuilder builder = new StringBuilder();
                builder.Append('[');
                foreach (double d in m_dashArray)
                {
                    builder.Append(d.ToString());
                    builder.Append(' ');
                }
                builder.Append(']');
                builder.Append(' ');
                builder.Append(m_dashArrayOffset.ToString());
                return builder.ToString();
            }
            set
            {
                // Null or empty turns dashing off but keeps the stored dash values.
                if (!String.IsNullOrEmpty(value))
                {
                    // Scans one character at a time. Digits and '.' build a number, and ']' or a
                    // space appends it to the dash list. Anything else, such as '[', is skipped.
                    // Whatever is left at the end becomes the offset, so "[3 2] 1.5" yields dashes
                    // 3 and 2 with offset 1.5.
                    int i = 0;
                    StringBuilder builder = new StringBuilder();
                    while (i < value.Length)
                    {
                        if (char.IsDigit(value[i]) || value[i] == '.')
                            builder.Append(value[i]);
                        else if (value[i] == ']' || value[i] == ' ')
                        {
                            if (builder.Length > 0)
                            {
                                // Values are appended to the existing collection, which is not
                                // cleared first.
                                m_dashArray.Add(Convert.ToDouble(builder.ToString(), CultureInfo.InvariantCulture));
                                builder = new StringBuilder();
                            }
                        }
                        ++i;
                    }
                    if (builder.Length > 0)
                        m_dashArrayOffset = Convert.ToDouble(builder.ToString(), CultureInfo.InvariantCulture);
                    // A string with no trailing offset, such as "[3 2]", still adds its values. If
                    // no offset was ever parsed, the offset stays NaN and dashing is not turned
                    // on.
                    if (!double.IsNaN(m_dashArrayOffset))
                        m_useDashArray = true;
                }
                else
                    m_useDashArray = false;
            }
        }
        public System.Windows.Shapes.Path Path
        {
            get { return m_path; }
        }
        public PathGeometry PathGeometry
        {
            get { return m_geom; }
        }
        private Canvas m_visualElement;


        public SilverlightPath(Dictionary<string, string> _attributes)
            : base(_attributes)
        {
            LayoutOptions = new LayoutOptions(_attributes);
            SubPaths = new List<SilverlightSubPath>();
            m_visualElement = new Canvas();
        }

        /// <summary>
        /// This created for conversion as we are implementing a dummy canvas to make it a child and subsequently have to call Loadvisualchildren(front,back) on pathobjects
        /// </summary>
        /// <param name="_attributes"></param>
        /// <param name="dummy"></param>
        public SilverlightPath(Dictionary<string, string> _attributes, Canvas dummy)
            : base(_attributes)
        {
            LayoutOptions = new LayoutOptions(_attributes);
            SubPaths = new List<SilverlightSubPath>();
            // Uses the caller's canvas instead of creating a new one.
            m_visualElement = dummy;
        }

        public override void Draw()
        {
            // Each call replaces the previous Path and geometry, so a clip set on the earlier Path
            // does not carry over.
            m_path = new System.Windows.Shapes.Path();
            m_geometryGroup = new GeometryGroup();
            m_geom = new PathGeometry();
            foreach (SilverlightSubPath s in SubPaths)
                m_geom.Figures.Add(s.Subpath);
            m_geom.FillRule = m_fillRule;
            // The rule is set on both the PathGeometry and the GeometryGroup that becomes
            // Path.Data, so the same rule applies at both levels.
            m_geometryGroup.FillRule = m_fillRule;
            m_geometryGroup.Children.Add(m_geom);
            m_path.Data = m_geometryGroup;
            m_path.Stroke = Stroke;
            m_path.StrokeThickness = StrokeThickness;
            m_path.Fill = Fill;
            m_path.StrokeMiterLimit = m_miterLimit;
            switch (m_lineJoinStyle)
            {
                case 0:
                    m_path.StrokeLineJoin = PenLineJoin.Miter;
                    break;
                case 1:
                    m_path.StrokeLineJoin = PenLineJoin.Round;
                    break;
                case 2:
                    m_path.StrokeLineJoin = PenLineJoin.Bevel;
                    break;
                default:
                    m_path.StrokeLineJoin = PenLineJoin.Miter;
                    break;
            }
            switch (m_lineCapStyle)
            {
                case 0://Flat
                    // One cap code sets the start, end and dash caps alike.
                    m_path.StrokeEndLineCap = m_path.StrokeStartLineCap = m_path.StrokeDashCap = PenLineCap.Flat; 
                    break;
                case 1://Round
                    m_path.StrokeEndLineCap = m_path.StrokeStartLineCap = m_path.StrokeDashCap = PenLineCap.Round;
                    break;
                case 2://Square
                    m_path.StrokeEndLineCap = m_path.StrokeStartLineCap = m_path.StrokeDashCap = PenLineCap.Square;
                    break;
                default://PenLineCap.Flat
                    m_path.StrokeEndLineCap = m_path.StrokeStartLineCap = m_path.StrokeDashCap = PenLineCap.Flat;
                    break;
            }
            if (m_useDashArray)
            {
                // Dashes are not assigned here; the path is handed to the enclosing PageObject,
                // and ApplyDashArray sets them later.
                PageObject pge = GetAncestor<PageObject>();
                pge.AddDashArrayPath(this);
            }
        }

        /// <summary>
        /// Implementing the abstract method from SilverlightObject. It 
        /// is to compute the offset needed to position the path.
        /// </summary>
        /// <param name="fe">The FrameworkElement to use to determine the offset</param>
        /// <returns>The computed offset for this path</returns>
        public override Point ComputeOffset(FrameworkElement fe)
        {
            // Path coordinates are used as they are, so the offset is zero.
            return new Point(0, 0);
        }

        /// <summary>
        /// This implementation adds its SilverlightSubPath to its list
        /// </summary>
        /// <param name="sp"></param>
        public void AddSubPath(SilverlightSubPath sp)
        {
            SubPaths.Add(sp);
        }

        /// <summary>
        /// Returns the Shape for this SilverlightPath
        /// </summary>
        public override FrameworkElement VisualElement
        {
            get
            {
                return m_path;
            }
        }

        public override void LoadVisualChildren()
        {
            // The path adds no visuals of its own here; it only forwards the call to its children.
            foreach (UIElementObject ic in Children)
                ic.LoadVisualChildren();
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (UIElementObject ic in Children)
                ic.LoadVisualChildren(front, back);
        }

        public override double GetWidth()
        {
            // Reads the geometry bounds, which leave out stroke thickness.
            return m_path.Data.Bounds.Width;
        }

        public override double GetHeight()
        {
            return m_path.Data.Bounds.Height;
        }

        public override void AddClip(SilverlightPath clipPath)
        {
            // The clip is a geometry copied from the other path by CopyPathGeom. m_path must
            // already exist, so Draw has to run on this path first.
            m_path.Clip = CopyPathGeom(clipPath);
        }

        internal Geometry ComputeClipGeometry()
        {
            // Lets this path act as a clip for another element through the same CopyPathGeom copy.
            return CopyPathGeom(this);
        }

        internal void ApplyDashArray()
        {
            // Does nothing unless the DashArray setter turned dashing on.
            if (!m_useDashArray)
                return;
            // The private VisualContentBounds value is stored in Tag before the dash pattern is
            // assigned, so it reflects the path without dashes.
            m_path.Tag = Utils.GetPrivatePropertyValue(m_path, "VisualContentBounds");
            m_path.StrokeDashArray = m_dashArray;
            m_path.StrokeDashOffset = m_dashArrayOffset;
        }
    }
}
