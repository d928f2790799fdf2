using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// One figure of a path (the "sub-path" element): a start point followed by line, curve and
    /// arc segments. Arrow heads asked for by a line become extra closed figures in ArrowHeads,
    /// which the parser appends to the parent path.
    /// </summary>
    public class SilverlightSubPath : UIElementObject
    {
        private const double ArrowLength = 6;
        private readonly PathFigure m_figure = new PathFigure();
        private Point m_current;

        public SilverlightSubPath(Dictionary<string, string> attributes)
        {
            if (attributes.ContainsKey("is-closed"))
                m_figure.IsClosed = bool.Parse(attributes["is-closed"]);
            m_figure.IsFilled = !attributes.ContainsKey("is-filled") || bool.Parse(attributes["is-filled"]);
        }

        public SilverlightSubPath(PathFigure figure)
        {
            m_figure = figure;
        }

        public PathFigure Subpath { get { return m_figure; } }
        public List<PathFigure> ArrowHeads { get; private set; }
        public string DashArray { get; set; }
        public int LineCapStyle { get; set; }
        public int LineJoinStyle { get; set; }
        public double MiterLimit { get; set; }

        public void SetStartPoint(double x, double y)
        {
            m_figure.StartPoint = m_current = new Point(x, y);
        }

        public void AddLine(double x2, double y2, bool startArrowHead, bool endArrowHead)
        {
            var from = m_current;
            var to = new Point(x2, y2);
            m_figure.Segments.Add(new LineSegment(to, true));
            m_current = to;
            if (startArrowHead) AddArrowHead(to, from);
            if (endArrowHead) AddArrowHead(from, to);
        }

        public void AddCurve(double cp1X, double cp1Y, double cp2X, double cp2Y, double x2, double y2)
        {
            m_current = new Point(x2, y2);
            m_figure.Segments.Add(new BezierSegment(new Point(cp1X, cp1Y), new Point(cp2X, cp2Y), m_current, true));
        }

        public void AddQuadraticBezier(double x2, double y2, double cp1X, double cp1Y)
        {
            m_current = new Point(x2, y2);
            m_figure.Segments.Add(new QuadraticBezierSegment(new Point(cp1X, cp1Y), m_current, true));
        }

        /// <summary>
        /// Arc of the ellipse inscribed in boundingBox, ending at destination; an arc of more than
        /// 180 degrees takes the long way round.
        /// </summary>
        public void AddArcTo(Rect boundingBox, Point destination, double angleLength, bool isClockwise)
        {
            m_current = destination;
            m_figure.Segments.Add(new ArcSegment(destination, new Size(boundingBox.Width / 2, boundingBox.Height / 2), 0,
                Math.Abs(angleLength) > 180, isClockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
        }

        /// <summary>
        /// A filled triangle with its tip at tip, pointing along from -> tip.
        /// </summary>
        private void AddArrowHead(Point from, Point tip)
        {
            var direction = tip - from;
            if (direction.Length == 0) return;
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            var baseCenter = tip - direction * ArrowLength;
            var head = new PathFigure { StartPoint = tip, IsClosed = true, IsFilled = true };
            head.Segments.Add(new LineSegment(baseCenter + normal * (ArrowLength / 2), true));
            head.Segments.Add(new LineSegment(baseCenter - normal * (ArrowLength / 2), true));
            if (ArrowHeads == null) ArrowHeads = new List<PathFigure>();
            ArrowHeads.Add(head);
        }

        public override FrameworkElement VisualElement { get { return null; } }

        public override void LoadVisualChildren()
        {
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
        }
    }
}
