/*
 * Works out the ellipse rectangle, start angle, sweep and direction of one elliptical arc in a VML
 * path. Two constructors take end points and an OnX flag. ComputeElements then sizes the rectangle
 * so one point lies on its vertical axis and the other on its horizontal axis, calls
 * ComputeArcDirection and sets the angles. The third constructor starts from a bounding box and
 * two angles, and derives the end points with GetArcEndPoint.
 */
using System;
using System.Drawing;
namespace RallaRen.VML
{
    class VMLPathQuarterEllipse : VMLPathElement
    {
        public RectangleF EllipseRect { get; set; }
        public ArcDirection ArcDirection { get; set; }
        public float BeginAngle { get; set; }
        public float AngleLength { get; set; }
        /// <summary>
        /// True puts BeginPoint at the ellipse's top or bottom midpoint and EndPoint at its left or
        /// right midpoint; false swaps the roles.
        /// </summary>
        bool OnX;
        /// <summary>
        /// Only EndPoint is set; ComputeElements uses the BeginPoint the base element already
        /// holds.
        /// </summary>
        public VMLPathQuarterEllipse(VMLLineType type, PointF end, bool _OnX)
        {
            OnX = _OnX;
            EndPoint = end;
            Type = type;
            ComputeElements();
        }
        /// <summary>
        /// Each side is twice the coordinate difference, so the two points span one quarter of the
        /// ellipse. Example with OnX: begin (10,0) and end (20,5) give rectangle (0,0,20,10), with
        /// begin at its top midpoint and end at its right midpoint.
        /// </summary>
        public void ComputeElements()
        {
            float x, y, width, height;
            if (OnX)
            {
                width = 2 * (Math.Abs(BeginPoint.X - EndPoint.X));
                height = 2 * (Math.Abs(BeginPoint.Y - EndPoint.Y));
                x = BeginPoint.X - (width / 2);
                // If begin is below end, the rectangle extends upward so begin sits on its bottom
                // edge; otherwise begin sits on its top edge.
                if (BeginPoint.Y > EndPoint.Y)
                {
                    y = BeginPoint.Y - height;
                }
                else
                {
                    y = BeginPoint.Y;
                }
            }
            else
            {
                width = 2 * (Math.Abs(BeginPoint.X - EndPoint.X));
                height = 2 * (Math.Abs(BeginPoint.Y - EndPoint.Y));
                y = BeginPoint.Y - (height / 2);
                if (BeginPoint.X > EndPoint.X)
                {
                    x = BeginPoint.X - width;
                }
                else
                {
                    x = BeginPoint.X;
                }
            }
            EllipseRect = new RectangleF(x, y, width, height);
            // ComputeArcDirection needs the finished rectangle, because it matches the points
            // against its edge midpoints.
            ComputeArcDirection(BeginPoint, EndPoint, EllipseRect);
            // Math.Sign gives 0 for a zero difference, so only equal signs give 90. Example: begin
            // (10,0) and end (0,5) have signs 1 and -1, so the sweep is -90 and BeginAngle stays
            // 270.
            if (Math.Sign(BeginPoint.X - EndPoint.X) == Math.Sign(BeginPoint.Y - EndPoint.Y))
            {
                AngleLength = 90;
            }
            else
            {
                AngleLength = -90;
            }
            if (EndPoint.Y < BeginPoint.Y)
            {
                BeginAngle = 90;
            }
            else
            {
                BeginAngle = 270;
            }
            // A positive sweep is turned into the same arc drawn the other way, so AngleLength
            // always ends as -90. Example: BeginAngle 270 with sweep 90 becomes 360 with -90.
            if (AngleLength == 90)
            {
                BeginAngle = BeginAngle + AngleLength;
                AngleLength = -90;
            }
        }
        public VMLPathQuarterEllipse(VMLLineType type, PointF begin, PointF end, bool _OnX)
        {
            OnX = _OnX;
            BeginPoint = begin;
            EndPoint = end;
            Type = type;
            ComputeElements();
        }
        /// <summary>
        /// Takes the bounding box's top-left and bottom-right corners and two angles in degrees;
        /// OnX and ComputeElements play no part here. The end points use the angles modulo 360,
        /// where C# keeps the sign, while BeginAngle keeps the raw value.
        /// </summary>
        public VMLPathQuarterEllipse(VMLLineType type, PointF bblt, PointF bbrb, float beginAngle, float endAngle)
        {
            Type = type;
            PointF center = new PointF((bbrb.X + bblt.X) / 2, (bbrb.Y + bblt.Y) / 2);
            float rx = bbrb.X - bblt.X;
            float ry = bbrb.Y - bblt.Y;
            BeginPoint = GetArcEndPoint(center, rx / 2, ry / 2, DegreeToRadian(beginAngle % 360));
            EndPoint = GetArcEndPoint(center, rx / 2, ry / 2, DegreeToRadian(endAngle % 360));
            EllipseRect = new RectangleF(bblt, new SizeF(rx, ry));
            BeginAngle = beginAngle;

            // AngleLength is the non-negative difference and ArcDirection carries the sense: 0 to
            // 90 gives CounterClockWise 90, and 270 to 180 gives ClockWise 90.
            if (beginAngle <= endAngle)
            {
                ArcDirection = RallaRen.ArcDirection.CounterClockWise;
                AngleLength = endAngle - beginAngle;
            }
            else
            {
                ArcDirection = RallaRen.ArcDirection.ClockWise;
                AngleLength = beginAngle - endAngle;
            }
        }

        /// <summary>
        /// Each point is matched by exact float equality against the rectangle's top, bottom, left
        /// and right midpoints, defaulting to Top. The comparisons depend on PointLocation's
        /// declared order. If both points come out Top, no branch assigns ArcDirection and it keeps
        /// its previous value.
        /// </summary>
        private void ComputeArcDirection(PointF begin, PointF end, RectangleF bb)
        {
            PointF locTop = new PointF(bb.X + bb.Width / 2, bb.Y);
            PointF locBottom = new PointF(bb.X + bb.Width / 2, bb.Y + bb.Height);
            PointF locLeft = new PointF(bb.X, bb.Y + bb.Height / 2);
            PointF locRight = new PointF(bb.X + bb.Width, bb.Y + bb.Height / 2);
            PointLocation beginLoc = PointLocation.Top, endLoc = PointLocation.Top;
            if (begin.Equals(locTop)) beginLoc = PointLocation.Top;
            if (begin.Equals(locBottom)) beginLoc = PointLocation.Bottom;
            if (begin.Equals(locLeft)) beginLoc = PointLocation.Left;
            if (begin.Equals(locRight)) beginLoc = PointLocation.Right;
            if (end.Equals(locTop)) endLoc = PointLocation.Top;
            if (end.Equals(locBottom)) endLoc = PointLocation.Bottom;
            if (end.Equals(locLeft)) endLoc = PointLocation.Left;
            if (end.Equals(locRight)) endLoc = PointLocation.Right;
            if (endLoc > beginLoc)
            {
                if (endLoc != PointLocation.Right || beginLoc != PointLocation.Top)
                {
                    ArcDirection = RallaRen.ArcDirection.CounterClockWise;
                }
                else
                {
                    ArcDirection = RallaRen.ArcDirection.ClockWise;
                }
            }
            else
            {
                if (endLoc == PointLocation.Top && beginLoc == PointLocation.Right)
                {
                    ArcDirection = RallaRen.ArcDirection.CounterClockWise;
                }
                else
                {
                    if (endLoc < beginLoc && beginLoc != PointLocation.Top)
                    {
                        ArcDirection = RallaRen.ArcDirection.ClockWise;
                    }
                    else
                    {
                        if (endLoc == PointLocation.Right && beginLoc == PointLocation.Top)
                        {
                            ArcDirection = RallaRen.ArcDirection.ClockWise;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Y is negated because screen Y grows downward. Example: center (50,50), rx 50 and ry 25
        /// give (100,50) at 0 and (50,25) at π/2; at π/2 the x sign is -1, but the cosine there is
        /// near zero.
        /// </summary>
        private PointF GetArcEndPoint(PointF center, float rx, float ry, double radAngle)
        {
            long signx, signy;
            if (radAngle >= 0 && radAngle < Math.PI / 2)
            {
                signx = 1;
                signy = -1;
            }
            else if (radAngle == Math.PI / 2)
            {
                signx = -1;
                signy = -1;
            }
            else if (radAngle > Math.PI / 2 && radAngle < Math.PI)
            {
                signx = 1;
                signy = -1;
            }
            else if (radAngle >= Math.PI && radAngle < (3 * Math.PI) / 2)
            {
                signx = 1;
                signy = -1;
            }
            else
            {
                signx = 1;
                signy = -1;
            }
            
            return new PointF() { X = (float)(center.X + Math.Cos(radAngle) * rx * signx), Y = (float)(center.Y + Math.Sin(radAngle) * ry * signy) };
        }

        private double DegreeToRadian(double angle)
        {
            return Math.PI * angle / 180.0;
        }
    }
}
