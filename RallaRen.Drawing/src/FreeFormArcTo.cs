/*
 * Represents one arcTo segment of a custom-geometry path, turning the arc's EMU radii and
 * DrawingML angles into a precomputed arc command that starts at the previous point and is written
 * later.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using System.Drawing;
using System.Xml;

namespace RallaRen
{
    internal class FreeFormArcTo : FreeFormElement
    {
        private ArcToCommandInfo m_ArcToCommandInfo;
        public FreeFormArcTo(OpenXmlElement pathElement, PointF lastPoint)
            : base(pathElement, lastPoint)
        {
        }
        public override void Draw(XmlWriter pen)
        {
            DrawingUtil.WriteArcToCommand(pen, m_ArcToCommandInfo);
        }
        public override void InitializeParameters(OpenXmlElement pathElement, PointF lastPoint)
        {
            ArcTo arcToPath = pathElement as ArcTo;
            double height = DrawingUtil.EMUToPixel(long.Parse(arcToPath.HeightRadius));
            double width = DrawingUtil.EMUToPixel(long.Parse(arcToPath.WidthRadius));
            double startAngleInDegrees = DrawingUtil.OOST_AngleToDegrees(long.Parse(arcToPath.StartAngle));
            double swingAngleInDegrees = DrawingUtil.OOST_AngleToDegrees(long.Parse(arcToPath.SwingAngle));

            // The arc begins at lastPoint, and the computed end point is kept in m_endPoint so the
            // position after this segment is known; Draw only writes the info built here.
            m_ArcToCommandInfo = DrawingUtil.ComputeArcToCommandInfo(lastPoint, height, width, startAngleInDegrees, swingAngleInDegrees, false, false);
            m_endPoint = m_ArcToCommandInfo.EndPoint;
        }
    }
}
