/*
 * Converts a VML line into a "path" element with one open sub-path. ExtractShapeInformation reads
 * the from and to points and places the box at the smaller coordinates with absolute width and
 * height. For lines running left or up it toggles the flip flags, then it fills the transform
 * matrix, stroke and brush. Draw chooses one of the box's two diagonals from the flip flags, adds
 * arrow caps and writes the stroke.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Vml;
using System.Xml;
using System.Drawing;
using System.Globalization;

namespace RallaRen.VML
{
    internal class VMLLine : VMLPredefShape
    {
        /// <summary>
        /// Source VML element; it stays null with the parameterless constructor, and
        /// ExtractShapeInformation reads it unguarded.
        /// </summary>
        private Line Line;

        //parameterless constructor for unittesting
        public VMLLine()
        { }

        public VMLLine(Line line) 
        {
            Line = line;
        }

        public override void ExtractShapeInformation(OpenXmlElement drawingElement)
        {
            RefId = Line.Id;
            Href = Line.Href;
            Style = new VMLShapeStyle(Line.Style);
            Style.Parse();
            // Called here and again in Draw; with FlipY set in the style the second call swaps the
            // arrow ends back to their original order, and a FlipY set below for an upward line
            // swaps them once.
            FlipShape();

            #region path extraction
            var fromXY = Line.From;
            if (fromXY != null)
            {
                // The points are "x,y" text; each coordinate goes through DrawingUtil.ParseValue,
                // and the second value is read unchecked.
                string[] points = fromXY.Value.Split(new char[] { ',' });
                Style.MarginLeft = DrawingUtil.ParseValue(points[0]);
                Style.MarginTop = DrawingUtil.ParseValue(points[1]);
            }

            var toXY = Line.To;
            if (toXY != null)
            {
                string[] points = toXY.Value.Split(new char[] { ',' });
                float toX = DrawingUtil.ParseValue(points[0]);
                float toY = DrawingUtil.ParseValue(points[1]);
                // Width and height are absolute distances. A line running left or up starts its
                // box at the end point and keeps its direction through the flip flags in Draw.
                Style.Width = Math.Abs(toX - Style.MarginLeft);
                Style.Height = Math.Abs(toY - Style.MarginTop);
                // Example: from 50,40 to 10,90 gives width 40 and height 50, moves MarginLeft to
                // 10 and toggles only FlipX.
                if (toX < Style.MarginLeft)
                {
                    Style.MarginLeft = toX;
                    Style.FlipX = !Style.FlipX;
                }
                if (toY < Style.MarginTop)
                {
                    Style.MarginTop = toY;
                    Style.FlipY = !Style.FlipY;
                }
            }
            #endregion path extraction

            // The box and the transform matrix both use the margins after any swap to the end
            // point.
            this.BoundingBox = new RectangleF(Style.MarginLeft, Style.MarginTop, Style.Width, Style.Height);
            m_matrix.ScaleX = Style.Width;
            m_matrix.ScaleY = Style.Height;
            m_matrix.TranslateX = Style.MarginLeft;
            m_matrix.TranslateY = Style.MarginTop;
            m_matrix.Rotation = Style.Angle;

            if (Line.StrokeColor != null)
            {
                this.Stroke.SetVisible();
                Stroke.ExtractColor(Line.StrokeColor);
            }
            if (Line.StrokeWeight != null)
            {
                this.Stroke.SetVisible();
                Stroke.ExtractWeight(Line.StrokeWeight);
            }
            if (Line.FillColor != null)
            {
                this.Brush.SetVisible();
                Brush.ExtractColor(Line.FillColor);
            }
            // With neither stroke colour nor weight given, the stroke is still shown with its
            // default settings.
            if (Line.StrokeColor == null && Line.StrokeWeight == null)
            {
                this.Stroke.SetVisible();
            }
        }

        public override void Draw(System.Xml.XmlWriter pen)
        {
            DrawingXmlWriter Writer = new DrawingXmlWriter(pen);
            
            FlipShape();
            // Exclusive or of the flags: flipping both axes draws the same diagonal as flipping
            // neither.
            bool isFlipped = (Style.FlipX && !Style.FlipY) || (!Style.FlipX && Style.FlipY);

            var BBoxLoc = BoundingBox.Location;
            var BBoxSize = BoundingBox.Size;
            double PosX = BBoxLoc.X;
            double PosY = BBoxLoc.Y;
            double W = BBoxSize.Width;
            double H = BBoxSize.Height;

            // The path is placed absolutely at the box origin, and the sub-path coordinates are
            // relative to it.
            pen.WriteStartElement("path");
            pen.WriteAttributeString("pos", "absolute");
            pen.WriteAttributeString("x", PosX.ToString(CultureInfo.InvariantCulture));
            pen.WriteAttributeString("y", PosY.ToString(CultureInfo.InvariantCulture));
            pen.WriteStartElement("sub-path");
            pen.WriteAttributeString("is-closed", bool.FalseString);
            // Unflipped lines run from the top-left to the bottom-right corner, flipped lines from
            // the top-right to the bottom-left. The example above (FlipX only, box at 10,40 of
            // size 40 by 50) draws from 40,0 to 0,50, which is 50,40 to 10,90 again.
            if (isFlipped == false)
            {
                pen.WriteStartElement("move-to");
                pen.WriteAttributeString("x", "0");
                pen.WriteAttributeString("y", "0");
                pen.WriteEndElement();

                pen.WriteStartElement("line-to");
                pen.WriteAttributeString("x2", W.ToString(CultureInfo.InvariantCulture));
                pen.WriteAttributeString("y2", H.ToString(CultureInfo.InvariantCulture));
                if (this.LineCapStyle.HasStartArrow == true)
                {
                    pen.WriteAttributeString("start-line-cap-style", "arrow");
                }
                if (this.LineCapStyle.HasEndArrow == true)
                {
                    pen.WriteAttributeString("end-line-cap-style", "arrow");
                }

                pen.WriteEndElement();
            }
            else
            {
                pen.WriteStartElement("move-to");
                pen.WriteAttributeString("x", W.ToString(CultureInfo.InvariantCulture));
                pen.WriteAttributeString("y", "0");
                pen.WriteEndElement();

                pen.WriteStartElement("line-to");
                pen.WriteAttributeString("x2", "0");
                pen.WriteAttributeString("y2", H.ToString(CultureInfo.InvariantCulture));

                if (this.LineCapStyle.HasStartArrow == true)
                {
                    pen.WriteAttributeString("start-line-cap-style", "arrow");
                }
                if (this.LineCapStyle.HasEndArrow == true)
                {
                    pen.WriteAttributeString("end-line-cap-style", "arrow");
                }

                pen.WriteEndElement();
            }
            pen.WriteEndElement();
            this.Stroke.Write(pen);
            pen.WriteEndElement();
        }

        public override void WriteShapeName(XmlWriter pen)
        {
            pen.WriteAttributeString("dml-id", "line");
        }

        /// <summary>
        /// Replaces LineCapStyle with a copy whose start and end arrows are swapped, and does
        /// nothing unless FlipY is set.
        /// </summary>
        public override void FlipShape()
        {
            if (Style.FlipY)
            {
                LineCapStyle = new LineCapStyleInfo()
                {
                    HasStartArrow = LineCapStyle.HasEndArrow,
                    HasEndArrow = LineCapStyle.HasStartArrow
                };
            }
        }
    }
}
