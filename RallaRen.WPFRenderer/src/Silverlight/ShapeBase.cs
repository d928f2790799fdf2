/*
 * Turns a shape's string attribute dictionary into the layout and drawing settings that every
 * renderable shape shares. ShapeBase's constructor passes the same dictionary to LayoutOptions,
 * which decides inline or absolute placement, the anchor point and the alignment, and the
 * constructor then reads z-index itself. Subclasses keep the dictionary in m_attributes and read
 * their own keys later, in Draw. ShapeBase also gives subclasses helpers to use while drawing:
 * parsing six-number transforms and bounding boxes, and copying a clip path's geometry into new
 * objects. Each subclass must supply Draw, ComputeOffset, AddClip, VisualElement and
 * LoadVisualChildren.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Placement settings parsed once from the attribute dictionary. Only Anchor, the two
    /// relative-to values and AllowOverlap can be changed afterwards, through their setters.
    /// </summary>
    public class LayoutOptions
    {
        private Position m_position;
        private bool m_useTransform;

        private double m_x;
        private double m_y;
        private SilverlightHAlignment m_hAlign;
        private RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo m_hRelativeTo;
        private SilverlightVAlignment m_vAlign;
        private RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo m_vRelativeTo;
        /// <summary>
        /// Raw text of the allowOverlap attribute, stored as given. It stays null when the
        /// attribute is absent.
        /// </summary>
        private string m_AllowOverlap;

        public Position Position
        {
            get { return m_position; }
        }

        public bool UseTransform
        {
            get { return m_useTransform; }
        }

        /// <summary>
        /// Backed by m_x and m_y, so each get builds a new Point and each set overwrites both
        /// coordinates together.
        /// </summary>
        public Point Anchor {
            set { m_x = value.X; m_y = value.Y; }
            get { return new Point(m_x,m_y); }            
        }	

        public SilverlightHAlignment HAlign
        {
            get { return m_hAlign; }
        }
        
        public RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo HRelativeTo
        {
            get { return m_hRelativeTo; }
            set { m_hRelativeTo = value; }
        }
	

        public SilverlightVAlignment VAlign
        {
            get { return m_vAlign; }
        }

        public RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo VRelativeTo
        {
            get { return m_vRelativeTo; }
            set { m_vRelativeTo = value; }
        }	

        public string AllowOverlap
        {
            get { return m_AllowOverlap; }
            set { m_AllowOverlap = value; }
        }	

        /// <summary>
        /// Keys are read in a fixed order because later defaults depend on earlier results:
        /// h-relative-to and v-relative-to fall back on the alignment parsed just before them. Any
        /// pos other than absolute, including none, makes the shape inline and returns before x, y,
        /// alignment and relative-to are read. An inline shape therefore keeps the
        /// InitDefaultValues anchor (0,0), Absolute alignments and Char relative-to.
        /// </summary>
        public LayoutOptions(Dictionary<string, string> attributes)
        {
            // initialize the default x, y anchor and alignments
            InitDefaultValues();

            // use-transform
            if (attributes.ContainsKey("use-transform"))
            {
                // The comparison ignores case, so "TRUE" also turns the transform on. Any other
                // text leaves it false.
                m_useTransform = attributes["use-transform"].Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }

            // use-transform and allowOverlap are read before the pos check, so they apply to
            // inline shapes too.
            if (attributes.ContainsKey("allowOverlap"))
            {
                m_AllowOverlap = attributes["allowOverlap"];
            }

            // pos
            if (attributes.ContainsKey("pos") && attributes["pos"].Equals("absolute", StringComparison.InvariantCultureIgnoreCase))
            {
                m_position = Position.Absolute;
            }
            else
            {
                // absolute is the only position supported, default is inline
                m_position = Position.Inline;
                return;
            }

            // x
            if (attributes.ContainsKey("x"))
            {
                // TryParse writes 0 when it fails, so a malformed x or y gives a coordinate of 0.
                double.TryParse(attributes["x"], out m_x);
            }

            // y
            if (attributes.ContainsKey("y"))
            {
                double.TryParse(attributes["y"], out m_y);
            }

            // h-align
            if (attributes.ContainsKey("h-align"))
            {
                // Matching is case-sensitive. An unknown value leaves the Absolute alignment set
                // by InitDefaultValues.
                switch (attributes["h-align"])
                {
                    case "left": m_hAlign = SilverlightHAlignment.Left; break;
                    case "center": m_hAlign = SilverlightHAlignment.Center; break;
                    case "right": m_hAlign = SilverlightHAlignment.Right; break;
                    case "absolute": m_hAlign = SilverlightHAlignment.Absolute; break;
                }
            }

            // h-relative-to
            if (attributes.ContainsKey("h-relative-to"))
            {
                // Unlike the alignment switch, an unrecognised value here maps to Absolute instead
                // of being ignored.
                switch (attributes["h-relative-to"])
                {
                    case "margin": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Margin; break;
                    case "page": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Page; break;
                    case "column": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Column; break;
                    case "char": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Char; break;
                    case "text": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Text; break;
                    case "leftmargin": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.LeftMargin; break;
                    case "rightmargin": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.RightMargin; break;
                    case "insidemargin": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.InsideMargin; break;
                    case "outsidemargin": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.OutsideMargin; break;
                    case "cell": m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Cell; break;
                    default: m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Absolute; break;
                }
            }
            else
            {
                 // The default depends on the h-align result. For example, pos=absolute with
                 // h-align=center and no h-relative-to gives Margin, while no h-align at all keeps
                 // Absolute alignment and so gives Absolute.
                 if (m_hAlign != SilverlightHAlignment.Absolute)
                     m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Margin;
                 else
                     m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Absolute;
            }



            // v-align
            if (attributes.ContainsKey("v-align"))
            {
                switch (attributes["v-align"])
                {
                    case "top":  m_vAlign = SilverlightVAlignment.Top; break;
                    // The attribute value center maps to the Centered member.
                    case "center": m_vAlign = SilverlightVAlignment.Centered; break;
                    case "bottom": m_vAlign = SilverlightVAlignment.Bottom; break;
                    case "inside": m_vAlign = SilverlightVAlignment.Inside; break;
                    case "outside": m_vAlign = SilverlightVAlignment.Outside; break;
                    case "absolute": m_vAlign = SilverlightVAlignment.Absolute; break;
                }
            }

            // v-relative-to
            if (attributes.ContainsKey("v-relative-to"))
            {
                switch (attributes["v-relative-to"])
                {
                    case "margin": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Margin; break;
                    case "page": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Page; break;
                    case "text": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Text; break;
                    case "paragraph": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Paragraph; break;
                    case "line": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Line; break;
                    case "char": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Char; break;
                    case "topmargin": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.TopMargin; break;
                    case "bottommargin": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.BottomMargin; break;
                    case "insidemargin": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.InsideMargin; break;
                    case "outsidemargin": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.OutsideMargin; break;
                    case "cell": m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Cell; break;
                    default: m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Absolute; break;
                }
            }
            else
            {
                // Same fallback rule as the horizontal side, using the v-align result parsed
                // above.
                if (m_vAlign != SilverlightVAlignment.Absolute)
                    m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Margin;
                else
                    m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Absolute;
            }
        }

        /// <summary>
        /// This form starts absolutely positioned at (0,0), relative to Absolute on both axes, with
        /// AllowOverlap null. The attribute constructor instead defaults to inline and
        /// Char-relative.
        /// </summary>
        public LayoutOptions()
        {
            m_position = Position.Absolute;
            m_useTransform = false;
            m_x = 0;
            m_y = 0;
            m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Absolute;
            m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Absolute;
            m_hAlign = SilverlightHAlignment.Absolute;
            m_vAlign = SilverlightVAlignment.Absolute;
        }

        /// <summary>
        /// Baseline for the attribute constructor before any key is read. Every value whose key is
        /// missing or skipped comes from here.
        /// </summary>
        private void InitDefaultValues()
        {
            m_position = Position.Inline;
            m_useTransform = false;
            m_x = 0;
            m_y = 0;
            m_hRelativeTo = DocumentConversion.Output.Xml.HorizontalRelativeTo.Char;
            m_vRelativeTo = DocumentConversion.Output.Xml.VerticalRelativeTo.Char;
            m_hAlign = SilverlightHAlignment.Absolute;
            m_vAlign = SilverlightVAlignment.Absolute;
        }
    }

    /// <summary>
    /// Pairs a height with a list of text blocks. The constructor stores both as given.
    /// </summary>
    struct TextBoxProperties
    {
        public List<TextBlock> text;
        public double height;
        public TextBoxProperties(double _height, List<TextBlock> _text) { text = _text; height = _height; }
    }

    /// <summary>
    /// Root class for drawable shapes. The constructor parses layout and z-index at once, while
    /// each subclass builds its visual element in Draw.
    /// </summary>
    public abstract class ShapeBase : UIElementObject
    {
        public double StrokeThickness { get; set; }
        /// <summary>
        /// The same dictionary that was passed to the constructor. Subclasses read their drawing
        /// keys from it in Draw.
        /// </summary>
        protected Dictionary<string, string> m_attributes;
        internal LayoutOptions LayoutOptions;
        public Brush Stroke;
        public Brush Fill;

        protected int m_zIndex;
        public int ZIndex
        {
            get { return m_zIndex; }
        }

        /// <summary>
        /// CanvasMatrix starts as the identity from new Matrix(), and Transform as a new
        /// MatrixTransform.
        /// </summary>
        public Matrix CanvasMatrix;
        public MatrixTransform Transform;
        protected double m_rot;
        protected double m_centerY;
        protected double m_centerX;


        public abstract void Draw();
        public double Rotation
        {
            get
            {
                return m_rot;
            }
            set
            {
                m_rot = value;
            }
        }

        public double CenterX
        {
            get { return m_centerX; }
            set { m_centerX = value; }
        }
        public double CenterY
        {
            get { return m_centerY; }
            set { m_centerY = value; }
        }

        public abstract Point ComputeOffset(FrameworkElement fe);
        public abstract override void LoadVisualChildren();
        public abstract void AddClip(SilverlightPath clipPath);
        public abstract override FrameworkElement VisualElement { get; }

        /// <summary>
        /// Sets Stroke and Fill to empty solid brushes and both matrices to identity, so Draw can
        /// use them even when nothing else assigns them. A z-index that int.Parse rejects, such as
        /// "abc" or a number beyond the int range, becomes 0, the same as a missing key; "5" gives
        /// 5.
        /// </summary>
        public ShapeBase(Dictionary<string, string> _attributes)
        {
            m_attributes = _attributes;
            LayoutOptions = new LayoutOptions(_attributes);

            Stroke = new SolidColorBrush();
            Fill = new SolidColorBrush();
            Transform = new MatrixTransform();
            CanvasMatrix = new Matrix();
            
            // Z-Index
            if (m_attributes.ContainsKey("z-index"))
            {
                try
                {
                    m_zIndex = int.Parse(m_attributes["z-index"]);
                }
                catch (Exception)
                {
                    m_zIndex = 0;
                }
            }
            else
            {
                m_zIndex = 0;
            }
        }

        /// <summary>
        /// Shapes that do not override these report a size of 0.
        /// </summary>
        public virtual double GetWidth() { return 0; }
        public virtual double GetHeight() { return 0; }

        /// <summary>
        /// Splits on parentheses, commas and spaces, then reads the first six tokens as M11, M12,
        /// M21, M22, OffsetX and OffsetY. For example, "(1,0,0,1,10,20)" gives an identity matrix
        /// shifted by 10 and 20. Each of those tokens must be a number in the current culture, and
        /// fewer than six tokens makes the indexing throw.
        /// </summary>
        protected MatrixTransform ParseTransformAttribute(string element)
        {
            double[] matrix = new double[6];
            String[] splitElements = new String[] { ")", "(" , ",", " "};
            String[] subelements = element.Split(splitElements,StringSplitOptions.RemoveEmptyEntries);
            matrix[0] = Convert.ToDouble(subelements[0]);
            matrix[1] = Convert.ToDouble(subelements[1]);
            matrix[2] = Convert.ToDouble(subelements[2]);
            matrix[3] = Convert.ToDouble(subelements[3]);
            matrix[4] = Convert.ToDouble(subelements[4]);
            matrix[5] = Convert.ToDouble(subelements[5]);
            Matrix m = new Matrix(matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5]);
            return new MatrixTransform { Matrix = m };
        }

        /// <summary>
        /// Builds a new PathGeometry from new figures and segments copied out of the clip path, so
        /// the result shares no figure or segment objects with the source. Only each figure's
        /// StartPoint and its line, arc, quadratic and cubic Bezier segments are carried over;
        /// segments of any other type are not copied.
        /// </summary>
        protected PathGeometry CopyPathGeom(SilverlightPath _clipPath)
        {
            PathGeometry pathGeom = new PathGeometry();
            PathGeometry temp= _clipPath.PathGeometry;
            pathGeom.Figures = new PathFigureCollection();

            foreach (PathFigure fig in temp.Figures)
            {
                PathFigure f = new PathFigure();
                f.StartPoint = fig.StartPoint;
                foreach (PathSegment seg in fig.Segments)
                {
                    PathSegment segment;
                    if (seg is LineSegment)
                    {
                        LineSegment lineSeg = (LineSegment)seg;
                        segment = new LineSegment { Point = lineSeg.Point };
                        f.Segments.Add(segment);
                    }
                    else if (seg is ArcSegment)
                    {
                        ArcSegment arcSeg = (ArcSegment)seg;
                        segment = new ArcSegment { Point = arcSeg.Point, IsLargeArc = arcSeg.IsLargeArc, RotationAngle = arcSeg.RotationAngle, Size = arcSeg.Size, SweepDirection = arcSeg.SweepDirection };
                        f.Segments.Add(segment);   
                    }
                    else if (seg is QuadraticBezierSegment)
                    {
                        QuadraticBezierSegment arcSeg = (QuadraticBezierSegment)seg;
                        segment = new QuadraticBezierSegment { Point1 = arcSeg.Point1, Point2 = arcSeg.Point2 };
                        f.Segments.Add(segment);
                    }
                    else if (seg is BezierSegment)
                    {
                        BezierSegment arcSeg = (BezierSegment)seg;
                        segment = new BezierSegment { Point1 = arcSeg.Point1, Point2 = arcSeg.Point2, Point3 = arcSeg.Point3 };
                        f.Segments.Add(segment);   
                    }                   
                }
                pathGeom.Figures.Add(f);
            }
            return pathGeom;
        }

        /// <summary>
        /// Reads "x y width height" separated by spaces or commas; for example, "10,20 30 40" gives
        /// X=10, Y=20, Width=30, Height=40. Null or empty input returns a zero-sized Rect at the
        /// origin. Fewer than four tokens, or text that double.Parse rejects in the current
        /// culture, throws.
        /// </summary>
        public static Rect ParseBoundingBox(string bb)
        {
            if (string.IsNullOrEmpty(bb))
                return new Rect();

            char[] splitChars = new char[] {' ', ','};
            string[] rect = bb.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
            return new Rect(double.Parse(rect[0]), double.Parse(rect[1]), double.Parse(rect[2]), double.Parse(rect[3]));
        }
    }
}
