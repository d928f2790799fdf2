using System.Xml;
using System.Globalization;
using DocumentFormat.OpenXml;
using System.Drawing;

namespace RallaRen
{
	/// <summary>
	/// Helper class representing a line-to element, commonly part of a free-form path
	/// </summary>
	internal class FreeFormLineTo : FreeFormElement
	{
		/// <summary>
		/// This holds the first point child of the element. It stays null if the element has none.
		/// </summary>
		private DocumentFormat.OpenXml.Drawing.Point m_point;
		/// <summary>
		/// Constructor of the LinetTo FreeFormElement, calls the default one in order to initialize all members.
		/// </summary>
		/// <param name="pathElement">The DrawingML line-to element</param>
		/// <param name="lastPoint">The last point in absolute coordinates</param>
		public FreeFormLineTo(OpenXmlElement pathElement, PointF lastPoint) : base(pathElement, lastPoint) { }

		/// <summary>
		/// Writes the contents of this line-to to the XmlWriter received after applying the specified transformations.
		/// </summary>
		/// <param name="pen">The XmlWriter where the result will be output.</param>
		public override void Draw(XmlWriter pen)
		{
			pen.WriteStartElement("line-to");

			// The point is in EMU. It is converted to pixels, then scaled; ToString uses the
			// invariant number format. long.Parse throws if the coordinate is not an
			// integer.
			pen.WriteAttributeString("x2", (m_scaleX * DrawingUtil.EMUToPixel(long.Parse(m_point.X))).ToString(CultureInfo.InvariantCulture));
			pen.WriteAttributeString("y2", (m_scaleY * DrawingUtil.EMUToPixel(long.Parse(m_point.Y))).ToString(CultureInfo.InvariantCulture));

			pen.WriteEndElement();
		}

		public override void InitializeParameters(OpenXmlElement pathElement, PointF lastPoint)
		{
			// Only the first point descendant is taken. With none, m_point stays null and EndPoint
			// stays (0,0).
			foreach (DocumentFormat.OpenXml.Drawing.Point point in pathElement.Descendants<DocumentFormat.OpenXml.Drawing.Point>())
			{
				m_point = point;
				// EndPoint is in unscaled pixels and becomes the next element's lastPoint.
				m_endPoint = new PointF(DrawingUtil.EMUToPixel(long.Parse(m_point.X)), DrawingUtil.EMUToPixel(long.Parse(m_point.Y)));
				break;
			}
		}
	}
}
