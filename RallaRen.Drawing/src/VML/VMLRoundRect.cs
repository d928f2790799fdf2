/*
 * Reads a VML rounded rectangle into style, bounding box, transform, corner arc size, stroke and
 * fill, then writes it as a "round-rect" element with a radius attribute. ExtractShapeInformation
 * needs the constructor that takes the element and must run before Draw. DrawRoundRect traces the
 * outline as four straight edges and four quarter arcs.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen.VML
{
    /// <summary>
    /// Rounded rectangle; ArcSize is the corner radius as a fraction of half the shorter side.
    /// </summary>
    class VMLRoundRect : VMLPredefShape
    {
        public float ArcSize { get; set; }
        DocumentFormat.OpenXml.Vml.RoundRectangle RoundRect;
        public VMLRoundRect()
        { }
        public VMLRoundRect(DocumentFormat.OpenXml.Vml.RoundRectangle _RoundRect)
        {
            RoundRect = _RoundRect;
        }
        public override void ExtractShapeInformation(OpenXmlElement drawingElement)
        {
            RefId = RoundRect.Id;
            Href = RoundRect.Href;
            Style = new VMLShapeStyle(RoundRect.Style);
            Style.Parse();
            // FlipShape adjusts Style.Angle before that angle is copied into m_matrix.Rotation.
            FlipShape();

            BoundingBox = new RectangleF(Style.MarginLeft, Style.MarginTop, Style.Width, Style.Height);
            m_matrix.ScaleX = Style.Width;
            m_matrix.ScaleY = Style.Height;
            m_matrix.TranslateX = Style.MarginLeft;
            m_matrix.TranslateY = Style.MarginTop;
            m_matrix.Rotation = Style.Angle;

            ArcSize = DrawingUtil.ParseValue(RoundRect.ArcSize);

            if (RoundRect.StrokeWeight != null || RoundRect.StrokeColor != null)
            {
                Stroke.SetVisible();
                // The weight is read only when present; the colour is read whenever a weight or a
                // colour is present.
                if (RoundRect.StrokeWeight != null)
                {
                    Stroke.ExtractWeight(RoundRect.StrokeWeight);
                }
                Stroke.ExtractColor(RoundRect.StrokeColor);
            }

            // A gradient fill found under the first child of drawingElement replaces the solid
            // colour entirely.
            var grdFill = drawingElement.FirstChild.GetFirstChild<DocumentFormat.OpenXml.Vml.Fill>();
            if (grdFill != null)
            {
                GradBrush = GradientBrush.GetGradBrush(grdFill, RoundRect.FillColor);
            }
            else
            {
                // Without filled="true" the brush is made transparent rather than hidden.
                // When filled is true and no fill colour is set, the default white is used.
                var fillColor = RoundRect.Filled != null && RoundRect.Filled.Value ? (RoundRect.FillColor != null ? RoundRect.FillColor.ToString() : "white") : "transparent";
                Brush.SetVisible();
                Brush.ExtractColor(fillColor);
            }

            // A shape with no stroke colour or weight still gets a visible default stroke;
            // otherwise the block above has already made it visible.
            if (RoundRect.StrokeColor == null && RoundRect.StrokeWeight == null)
            {
                Stroke.SetVisible();
            }
        }

        /// <summary>
        /// Draws the edges in the order top, right, bottom, left, each followed by the quarter arc
        /// in the next corner's square of side 2·radius, with start angles 270, 0, 90 and 180.
        /// Example: x 0, y 0, width 100, height 40 and radius 5 draw the top edge from (5,0) to
        /// (95,0), then the arc in (90,0,10,10). For the edges to run forward, radius must not
        /// exceed half of either side.
        /// </summary>
        private void DrawRoundRect(XmlWriter pen, float x, float y, float width, float height, float radius)
        {
            DrawingXmlWriter writer = new DrawingXmlWriter(pen);
            writer.WriteLineTo(x + radius, y, x + width - radius, y);
            writer.WriteArcTo(new RectangleF(x + width - (radius * 2), y, radius * 2, radius * 2), 270, 90);
            writer.WriteLineTo(x + width, y + radius, x + width, y + height - radius);
            writer.WriteArcTo(new RectangleF(x + width - (radius * 2), y + height - (radius * 2), radius * 2, radius * 2), 0, 90);
            writer.WriteLineTo(x + width - radius, y + height, x + radius, y + height);
            writer.WriteArcTo(new RectangleF(x, y + height - (radius * 2), radius * 2, radius * 2), 90, 90);
            writer.WriteLineTo(x, y + height - radius, x, y + radius);
            writer.WriteArcTo(new RectangleF(x, y, radius * 2, radius * 2), 180, 90);
        }

        public override void Draw(XmlWriter pen)
        {
            // Write the bounding box.
            // Not part of the MS-DOC specification.
            float minValue = Math.Min(BoundingBox.Width, BoundingBox.Height);
            float maxValue = Math.Max(BoundingBox.Width, BoundingBox.Height);
            // Example: a 100 by 40 box with ArcSize 0.25 gives radius 5.
            float radius = (minValue / 2 * ArcSize);

            pen.WriteStartElement("round-rect");
            // Unlike VMLRect, the bb values are joined by a bare comma, in invariant culture.
            pen.WriteAttributeString("bb", BoundingBox.X.ToString(CultureInfo.InvariantCulture) + "," + BoundingBox.Y.ToString(CultureInfo.InvariantCulture) + "," + BoundingBox.Width.ToString(CultureInfo.InvariantCulture) + "," + BoundingBox.Height.ToString(CultureInfo.InvariantCulture));
            pen.WriteAttributeString("radius", radius.ToString(CultureInfo.InvariantCulture));
            WriteTransform(pen);

            // The gradient brush takes precedence over the solid brush.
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
            pen.WriteAttributeString("dml-id", "roundRect");
        }
    }
}
