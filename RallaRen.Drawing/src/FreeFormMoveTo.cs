namespace RallaRen
{
	using DocumentFormat.OpenXml;
	using System.Xml;
	using System.Drawing;

	/// <summary>
	/// Wrapper class for the MoveTo DrawingML element
	/// </summary>
	internal class FreeFormMoveTo : FreeFormElement
	{
		/// <summary>
		/// This holds the first point child of the element. It stays null if the element has none.
		/// </summary>
		private DocumentFormat.OpenXml.Drawing.Point m_point;
		/// <summary>
		/// Constructor of the MoveTo FreeFormElement, calls the default one in order to initialize all members.
		/// </summary>
		/// <param name="pathElement">The DrawingML move-to element</param>
		/// <param name="lastPoint">The last point in absolute coordinates</param>
		public FreeFormMoveTo(OpenXmlElement pathElement, PointF lastPoint) : base(pathElement, lastPoint) { }

		/// <summary>
		/// Writes the contents of this move-to to the XmlWriter received after applying the specified transformations.
		/// </summary>
		/// <param name="pen">The XmlWriter where the result will be output.</param>
		public override void Draw(XmlWriter pen)
		{
			pen.WriteStartElement("move-to");

			// The point is in EMU, converted to pixels, then scaled. long.Parse throws if the
			// coordinate is not an integer.
			pen.WriteAttributeString("x", (m_scaleX * DrawingUtil.EMUToPixel(long.Parse(m_point.X))).ToString(System.Globalization.CultureInfo.InvariantCulture));
			pen.WriteAttributeString("y", (m_scaleY * DrawingUtil.EMUToPixel(long.Parse(m_point.Y))).ToString(System.Globalization.CultureInfo.InvariantCulture));

			pen.WriteEndElement();

		}

		public override void InitializeParameters(OpenXmlElement pathElement, PointF lastPoint)
		{
			// Only the first point descendant is taken. With none, m_point stays null and EndPoint
			// stays (0,0).
			foreach (DocumentFormat.OpenXml.Drawing.Point point in pathElement.Descendants<DocumentFormat.OpenXml.Drawing.Point>())
			{
				m_point = point;
				m_endPoint = new PointF(DrawingUtil.EMUToPixel(long.Parse(m_point.X)), DrawingUtil.EMUToPixel(long.Parse(m_point.Y)));
				break;
			}
		}
	}
}
