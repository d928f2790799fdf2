/*
 * Describes an elliptical arc segment of a VML path by the ellipse box, a start angle and a signed
 * sweep. Both constructors store the points, box and direction, then derive the angles. Each
 * point's angle around the box centre comes from Atan2 and is converted to degrees in [0, 360);
 * the sweep follows from ComputeArcLength and the direction.
 */
using System;
using System.Drawing;

namespace RallaRen.VML
{
    internal class VMLPathArcTo : VMLPathElement
    {
        /// <summary>
        /// Box of the full ellipse; its centre is the reference point for both angles.
        /// </summary>
        public RectangleF BoundingBox { get; set; }
        public float BeginAngle { get; set; }
        public float AngleLength { get; set; }
        public ArcDirection ArcDir { get; set; }
        
        public VMLPathArcTo(VMLLineType type, PointF begin, PointF end,
            RectangleF _BoundingBox)
        {
            BeginPoint = begin;
            EndPoint = end;
            BoundingBox = _BoundingBox;
            Type = type;
            this.ArcDir = ArcDirection.CounterClockWise;
            // Angles are computed from BeginPoint, EndPoint and ArcDir, so all are set before this
            // call.
            ComputeArcToParameters();
        }

        public VMLPathArcTo(VMLLineType type, PointF begin, PointF end,
            RectangleF _BoundingBox, ArcDirection arcDirection)
        {
            BeginPoint = begin;
            EndPoint = end;
            BoundingBox = _BoundingBox;
            Type = type;
            this.ArcDir = arcDirection;
            ComputeArcToParameters();
        }

        private void ComputeArcToParameters()
        {
            PointF center = new PointF(BoundingBox.X +
                BoundingBox.Width / 2, BoundingBox.Y + BoundingBox.Height / 2);

            float ang1 = (float)Math.Atan2((BeginPoint.Y - center.Y),
                BeginPoint.X - center.X);
            float ang2 = (float)Math.Atan2((EndPoint.Y - center.Y),
                EndPoint.X - center.X);

            ang1 = (float)DrawingUtil.RadianToDegree(ang1);
            ang2 = (float)DrawingUtil.RadianToDegree(ang2);
            // Atan2 returns values from -180 to 180 degrees, so negatives are shifted into [0,
            // 360).
            if (ang1 < 0) ang1 += 360;
            if (ang2 < 0) ang2 += 360;
            BeginAngle = ang1;
            // Negative length sweeps counter-clockwise, positive clockwise. Example: begin 90, end 0
            // gives length 90, stored as -90 (clockwise 270); begin 0, end 90 gives 270, stored as
            // -270 (clockwise 90).
            AngleLength = ArcDir == ArcDirection.ClockWise ? 360 - ComputeArcLength(ang1, ang2) : -ComputeArcLength(ang1, ang2);
        }

        /// <summary>
        /// Measures the decreasing distance from ang1 to ang2, wrapping through 360 when ang2 is
        /// larger: 30 to 300 gives 90. Equal angles give 0, which makes a clockwise sweep of 360.
        /// </summary>
        private float ComputeArcLength(float ang1, float ang2)
        {
            if (ang2 > ang1)
            {
                return 360 - (ang2 - ang1);
            }
            else
                return ang1 - ang2;
        }
    }
}
