/*
 * Reads a VML rectangle element into style, bounding box, transform, stroke and fill, then writes
 * it as a "rect" XML element. ExtractShapeInformation must run before Draw and needs the
 * constructor that takes the rectangle, since it reads the Rect field. When a gradient fill is
 * present, it is written instead of the solid brush.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml;

namespace RallaRen.VML
{
    class VMLRect : VMLPredefShape
    {
        DocumentFormat.OpenXml.Vml.Rectangle Rect;
        public VMLRect()
        { }
        public VMLRect(DocumentFormat.OpenXml.Vml.Rectangle rect)
        {
            Rect = rect;
        }
        public override void ExtractShapeInformation(OpenXmlElement drawingElement)
        {
            RefId = Rect.Id;
            Href = Rect.Href;
            Style = new VMLShapeStyle(Rect.Style);
            Style.Parse();
            // FlipShape runs before the angle is copied into m_matrix, so the rotation already
            // includes any flips.
            FlipShape();

            // The style's margins and size give the bounding box, and the same numbers become the
            // matrix translation and scale.
            BoundingBox = new RectangleF(Style.MarginLeft, Style.MarginTop, Style.Width, Style.Height);
            m_matrix.ScaleX = Style.Width;
            m_matrix.ScaleY = Style.Height;
            m_matrix.TranslateX = Style.MarginLeft;
            m_matrix.TranslateY = Style.MarginTop;
            m_matrix.Rotation = Style.Angle;

            if (Rect.StrokeColor != null)
            {
                Stroke.SetVisible();
                Stroke.ExtractColor(Rect.StrokeColor);
            }

            if (Rect.StrokeWeight != null)
            {
                Stroke.SetVisible();
                Stroke.ExtractWeight(Rect.StrokeWeight);
            }

            // The gradient is looked up under the first child of drawingElement, while the opacity
            // below is read from the rectangle's own fill child.
            var grdFill = drawingElement.FirstChild.GetFirstChild<DocumentFormat.OpenXml.Vml.Fill>();
            if (grdFill != null)
            {
                GradBrush = GradientBrush.GetGradBrush(grdFill, Rect.FillColor);
            }
            else
            {
                if (Rect.FillColor != null)
                {
                    Brush.SetVisible();
                    Brush.ExtractColor(Rect.FillColor);

                    var fill = Rect.GetFirstChild<DocumentFormat.OpenXml.Vml.Fill>();
                    if (fill != null && fill.Opacity != null && !string.IsNullOrEmpty(fill.Opacity.Value))
                    {
                        byte alpha;
                        // A trailing "f" marks a 16.16 fixed value scaled to 0-255. Example:
                        // "32768f" gives 127. Otherwise the text is a fraction from 0 to 1,
                        // scaled to 0-255.
                        if (fill.Opacity.Value.EndsWith("f"))
                        {
                            alpha = (byte)(255 * System.Convert.ToInt32(fill.Opacity.Value.TrimEnd(new char[] { 'f' })) / 65536);
                        }
                        else
                        {
                            alpha = (byte)(255 * double.Parse(fill.Opacity.Value, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        // Only the alpha changes; the red, green and blue of the extracted colour
                        // are kept.
                        Brush.FillColor = System.Drawing.Color.FromArgb(alpha, Brush.FillColor.R, Brush.FillColor.G, Brush.FillColor.B);
                    }
                }
            }

            // filled="false" hides the solid brush even after a colour was read, but Draw still
            // writes a gradient brush if one was found.
            if (Rect.Filled != null && Rect.Filled.HasValue)
            {
                if (!Rect.Filled.Value)
                {
                    Brush.SetInvisible();
                }
            }

            // stroked="false" wins; otherwise a rectangle with neither stroke colour nor weight
            // still gets a visible default stroke.
            if (Rect.Stroked != null && Rect.Stroked.HasValue && !Rect.Stroked.Value)
            {
                Stroke.SetInvisible();
            }
            else
            {
                if (Rect.StrokeColor == null && Rect.StrokeWeight == null)
                {
                    Stroke.SetVisible();
                }
            }
        }
        
        public override void Draw(XmlWriter pen)
        {
            // Write the bounding box.
            // Not part of the MS-DOC specification.
            pen.WriteStartElement("rect");
            // Values use invariant culture joined by a comma and a space, so the output does not
            // depend on the locale.
            pen.WriteAttributeString("bb", BoundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + BoundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + BoundingBox.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + BoundingBox.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));

            WriteTransform(pen);

            // The gradient brush takes precedence; the solid brush is written only when there is
            // none.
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
            pen.WriteAttributeString("dml-id", "rect");
        }
    }
}
