/*
 * Holds one curve segment of a VML path as its line type, end point and control points, exactly as
 * passed in.
 */
using System.Drawing;

namespace RallaRen.VML
{
    internal class VMLPathCurve : VMLPathElement
    {
        /// <summary>
        /// The constructor stores the given array reference rather than a copy.
        /// </summary>
        public PointF[] ControlPoints
        {
            set;
            get;
        }

        public VMLPathCurve(VMLLineType type, PointF end,
                                    PointF[] _ControlPoints) 
        {
            EndPoint = end;
            ControlPoints = _ControlPoints;

            Type = type;
        }
    }
}
