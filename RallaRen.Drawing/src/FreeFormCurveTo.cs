using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using System.Drawing;
using System.Xml;
using Point = DocumentFormat.OpenXml.Drawing.Point;

namespace RallaRen
{
	/// <summary>
	/// Curve segment of a free-form path: two control points and an end point, all in EMU, written
	/// out as pixels scaled per axis. A quadratic segment is kept as the same curve in cubic form.
	/// </summary>
	internal class FreeFormCurveTo : FreeFormElement
	{
		private Point[] m_points = new Point[3];

		public FreeFormCurveTo(OpenXmlElement pathElement, PointF lastPoint) :
			base(pathElement, lastPoint)
		{
		}

		/// <summary>
		/// Each coordinate is converted from EMU to pixels before the sub-path scale is applied, so
		/// scaling acts on pixel values.
		/// </summary>
		public override void Draw(XmlWriter pen)
		{
			pen.WriteStartElement("curve-to");
			pen.WriteAttributeString("cp1-x", (m_scaleX * DrawingUtil.EMUToPixel(long.Parse(m_points[0].X))).ToString());
			pen.WriteAttributeString("cp1-y", (m_scaleY * DrawingUtil.EMUToPixel(long.Parse(m_points[0].Y))).ToString());
			pen.WriteAttributeString("cp2-x", (m_scaleX * DrawingUtil.EMUToPixel(long.Parse(m_points[1].X))).ToString());
			pen.WriteAttributeString("cp2-y", (m_scaleY * DrawingUtil.EMUToPixel(long.Parse(m_points[1].Y))).ToString());
			pen.WriteAttributeString("x2", (m_scaleX * DrawingUtil.EMUToPixel(long.Parse(m_points[2].X))).ToString());
			pen.WriteAttributeString("y2", (m_scaleY * DrawingUtil.EMUToPixel(long.Parse(m_points[2].Y))).ToString());
			pen.WriteEndElement();
		}

		/// <summary>
		/// Takes the first three point descendants in document order as control point 1, control
		/// point 2 and end point. A quadratic segment has only its control point and end point:
		/// the cubic control points then lie two thirds of the way from each end to that one.
		/// </summary>
		public override void InitializeParameters(OpenXmlElement pathElement, PointF lastPoint)
		{
			int i = -1;
			foreach (var pt in pathElement.Descendants<Point>())
			{
				m_points[++i] = pt;
			}
			if (i == 1)
			{
				long x0 = DrawingUtil.PixelToEMU(lastPoint.X), y0 = DrawingUtil.PixelToEMU(lastPoint.Y);
				long x1 = long.Parse(m_points[0].X), y1 = long.Parse(m_points[0].Y);
				long x2 = long.Parse(m_points[1].X), y2 = long.Parse(m_points[1].Y);
				m_points[0] = new Point { X = (x0 + 2 * (x1 - x0) / 3).ToString(), Y = (y0 + 2 * (y1 - y0) / 3).ToString() };
				m_points[2] = m_points[1];
				m_points[1] = new Point { X = (x2 + 2 * (x1 - x2) / 3).ToString(), Y = (y2 + 2 * (y1 - y2) / 3).ToString() };
			}

			// The end point is kept unscaled in pixels; the sub-path compares end points to decide
			// whether it is closed.
			m_endPoint = new PointF(DrawingUtil.EMUToPixel(long.Parse(m_points[2].X)),
				DrawingUtil.EMUToPixel(long.Parse(m_points[2].Y)));
		}
	}
}
