/*
 * Wraps an XmlWriter and writes path segments as line-to, arc-to and curve-to elements, taking
 * coordinates either from VML path objects or from plain floats. Each segment method writes one
 * complete element. WriteBoundingBox writes only a bb attribute, so it needs an element start
 * still open, as the arc methods provide. Numbers use float.ToString() with the current culture,
 * so decimal separators follow the machine's settings.
 */
namespace RallaRen
{
	using System.Xml;
	using System.Drawing;

	using RallaRen.VML;
	using RallaRen.DocumentConversion.Output;
	
	/// <summary>
	/// This utility class ensures that drawings are always written in consistent ways.
	/// </summary>
	internal class DrawingXmlWriter
	{
		private XmlWriter pen;

		public DrawingXmlWriter(XmlWriter _pen)
		{
			pen = _pen;
			
		}

		/// <summary>
		/// Writes both endpoints as x1/y1 and x2/y2, unlike FreeFormLineTo, which writes only
		/// x2/y2.
		/// </summary>
		public void WriteLineTo(VMLPathLine line)
		{
			pen.WriteStartElement("line-to");

			pen.WriteAttributeString("x1", line.BeginPoint.X.ToString());
			pen.WriteAttributeString("y1", line.BeginPoint.Y.ToString());

			pen.WriteAttributeString("x2", line.EndPoint.X.ToString());
			pen.WriteAttributeString("y2", line.EndPoint.Y.ToString());
			
			pen.WriteEndElement();
		}

		public void WriteLineTo(float x1, float y1, float x2, float y2)
		{
			pen.WriteStartElement("line-to");

			pen.WriteAttributeString("x1", x1.ToString());
			pen.WriteAttributeString("y1", y1.ToString());

			pen.WriteAttributeString("x2", x2.ToString());
			pen.WriteAttributeString("y2", y2.ToString());
			
			pen.WriteEndElement();
			
		}
		public void WriteBoundingBox(RectangleF BoundingBox)
		{
            // Joins the four values with a comma and a space: X 10, Y 20, Width 30 and Height 40
            // give "10, 20, 30, 40".
            pen.WriteAttributeString("bb",
                                        BoundingBox.X.ToString() + ", "
                                            + BoundingBox.Y.ToString() + ", "
                                            + BoundingBox.Width.ToString() + ", "
                                            + BoundingBox.Height.ToString());
		}

		/// <summary>
		/// The arc is given by its ellipse's bounding box, written as bb, plus a start angle and a
		/// sweep length.
		/// </summary>
		public void WriteArcTo(VMLPathArcTo ArcTo)
		{
			pen.WriteStartElement("arc-to");

			WriteBoundingBox(ArcTo.BoundingBox);
			
			pen.WriteAttributeString("begin-angle", ArcTo.BeginAngle.ToString());
			pen.WriteAttributeString("angle-length", ArcTo.AngleLength.ToString());
			
			pen.WriteEndElement();
		}

		public void WriteArcTo(RectangleF BoundingBox, float BeginAngle, float AngleLength)
		{
			pen.WriteStartElement("arc-to");

			WriteBoundingBox(BoundingBox);
			
			pen.WriteAttributeString("begin-angle", BeginAngle.ToString());
			pen.WriteAttributeString("angle-length", AngleLength.ToString());
			
			pen.WriteEndElement();				
		}

        public void WriteCurve(VMLPathCurve Curve)
		{
			pen.WriteStartElement("curve-to");

			pen.WriteAttributeString("x1", Curve.BeginPoint.X.ToString());
			pen.WriteAttributeString("y1", Curve.BeginPoint.Y.ToString());
			
			// ControlPoints needs at least two entries; entries 0 and 1 become cp1 and cp2, and
			// any further entries are ignored.
			pen.WriteAttributeString("cp1-x", Curve.ControlPoints[0].X.ToString());
			pen.WriteAttributeString("cp1-y", Curve.ControlPoints[0].Y.ToString());
			
			pen.WriteAttributeString("cp2-x", Curve.ControlPoints[1].X.ToString());
			pen.WriteAttributeString("cp2-y", Curve.ControlPoints[1].Y.ToString());
			
			pen.WriteAttributeString("x2", Curve.EndPoint.X.ToString());
			pen.WriteAttributeString("y2", Curve.EndPoint.Y.ToString());
			
			pen.WriteEndElement();
		}
	}
}
