/*
 * Converts a VML oval into an "oval" element. ExtractShapeInformation turns the parsed style into
 * the bounding box and transform matrix and always makes the stroke visible. It picks a gradient
 * brush when a Fill element is found under the drawing element's first child, otherwise a solid
 * brush from the fill colour. Draw writes the box, transform, chosen brush and stroke in that
 * order.
 */
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Vml;
using System.Drawing;

namespace RallaRen.VML
{
    internal class VMLOval : VMLPredefShape
    {
        /// <summary>
        /// Source VML element; it stays null with the parameterless constructor, and
        /// ExtractShapeInformation reads it unguarded.
        /// </summary>
        private Oval Oval;

        //parameterless constructor for unittesting
        public VMLOval()
        { }

        public VMLOval(Oval oval) 
        {
            Oval = oval;
        }

        public override void ExtractShapeInformation(OpenXmlElement drawingElement)
        {
            RefId = Oval.Id;
            Href = Oval.Href;
            Style = new VMLShapeStyle(Oval.Style);
            Style.Parse();
            FlipShape();
            
            this.BoundingBox = new RectangleF(Style.MarginLeft, Style.MarginTop, Style.Width, Style.Height);
            m_matrix.ScaleX = Style.Width;
            m_matrix.ScaleY = Style.Height;
            m_matrix.TranslateX = Style.MarginLeft;
            m_matrix.TranslateY = Style.MarginTop;
            m_matrix.Rotation = Style.Angle;

            if (Oval.StrokeColor != null)
            {
                this.Stroke.SetVisible();
                Stroke.ExtractColor(Oval.StrokeColor);
            }
            if (Oval.StrokeWeight != null)
            {
                this.Stroke.SetVisible();
                Stroke.ExtractWeight(Oval.StrokeWeight);
            }
            if (Oval.StrokeColor == null && Oval.StrokeWeight == null)
            {
                this.Stroke.SetVisible();
            }

            // The Fill is looked up under the first child of drawingElement, not under the Oval
            // itself; when found, the gradient takes precedence and FillColor is passed into it.
            var Fill = drawingElement.FirstChild.GetFirstChild<DocumentFormat.OpenXml.Vml.Fill>();
            if (Fill != null)
            {
                GradBrush = GradientBrush.GetGradBrush(Fill, Oval.FillColor);
            }
            else if (Oval.FillColor != null)
            {
                this.Brush.SetVisible();
                Brush.ExtractColor(Oval.FillColor);
            }
        }

        public override void Draw(XmlWriter pen)
        {
            DrawingXmlWriter Writer = new DrawingXmlWriter(pen);
            pen.WriteStartElement("oval");
            Writer.WriteBoundingBox(BoundingBox);
            WriteTransform(pen);
            // GradBrush is non-null only when ExtractShapeInformation found a Fill child.
            if (GradBrush != null)
            {
                GradBrush.Write(pen);
            }
            else
            {
                Brush.Write(pen);
            }
            Stroke.Write(pen);
            pen.WriteEndElement();
        }

        public override void WriteShapeName(XmlWriter pen)
        {
            pen.WriteAttributeString("dml-id", "ellipse");
        }
    }
}
