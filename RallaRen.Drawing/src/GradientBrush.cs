/*
 * Builds a gradient fill description (an ordered list of colors with matching offsets, an angle
 * and optional radial path data) and serializes it as a "fill/gradient" XML element. GetGradBrush
 * is the main path for VML fills: it resolves two colors and their opacities, converts the VML
 * angle, appends extra stops from the fill's color list and then applies radial or focus settings.
 * The public constructor and the AddGradientStop overloads also allow building a brush directly.
 * Write runs last: it turns the angle into a start and end point, applies any flips recorded by
 * SetRotationWithShape and emits each stop.
 */
using System;
using System.Collections.Generic;
using RallaRen.OpenXmlDrawing;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;

namespace RallaRen
{
    using System.Drawing.Drawing2D;

    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Drawing;
    using DocumentFormat.OpenXml.Vml;

    using Color = System.Drawing.Color;

    public class GradientBrush
    {
        /// <summary>
        /// Gradient direction in degrees; Write reduces it into [0, 360) and picks one of eight
        /// directions from it.
        /// </summary>
        private decimal angle;
        /// <summary>
        /// Parallel to offsets: the stop at index i has color fillColor[i] and position offsets[i],
        /// so every method adds, swaps or reads both lists together.
        /// </summary>
        public List<Color> fillColor = new List<Color>();
        public List<double> offsets = new List<double>();

        /// <summary>
        /// Unit-square endpoints of the gradient line, overwritten in Write from the angle.
        /// </summary>
        private PointF StartPoint = new PointF(0, 0);
        private PointF EndPoint = new PointF(1, 1);
        /// <summary>
        /// Accumulated flip flags; Write only checks whether the text contains "flipV" or "flipH".
        /// </summary>
        string rotateShape;

        /// <summary>
        /// When non-null the brush is written as radial, with this text as the Path attribute and
        /// the four edges below as fillRect.
        /// </summary>
        string RadialPAth;
        double LeftRadialRect;
        double RightRadialRect;
        double TopRadialRect;
        double BottomRadialRect;

        public GradientBrush()
        {
            angle = 0;
        }

        /// <summary>
        /// Stores the radial path and fill rectangle edges, dividing each present value by 1000
        /// (50000 becomes 50) and using 0 for any missing edge.
        /// </summary>
        public void AddRadialGradient(string Path, OpenXmlSimpleValue<int> left, OpenXmlSimpleValue<int> right, OpenXmlSimpleValue<int> top, OpenXmlSimpleValue<int> bottom)
        {
            RadialPAth = Path;

            if (left != null)
                LeftRadialRect = (int)left / 1000.0;
            else
                LeftRadialRect = 0;

            if (right != null)
                RightRadialRect = (int)right / 1000.0;
            else
                RightRadialRect = 0;

            if (top != null)
                TopRadialRect = (int)top / 1000.0;
            else
                TopRadialRect = 0;

            if (bottom != null)
                BottomRadialRect = (int)bottom / 1000.0;
            else
                BottomRadialRect = 0;
        }

        /// <summary>
        /// Centered radial setup: left and top come from the caller, right and bottom are fixed at
        /// 0.5, the angle is cleared and both line endpoints sit at the center.
        /// </summary>
        public void AddSimpleRadial(string name, float left, float top)
        {
            RadialPAth = name;
            LeftRadialRect = left;
            TopRadialRect = top;
            RightRadialRect = 0.5;
            BottomRadialRect = 0.5;
            angle = 0;
            StartPoint = new PointF(0.5f, 0.5f);
            EndPoint = new PointF(0.5f, 0.5f);
        }

        public void SetAngle(decimal rotation)
        {
            angle = rotation;
        }

        public void SetRotationWithShape(string value)
        {
            // Appends rather than replaces, so flags from several calls accumulate; concatenating
            // onto the initial null string just yields the value.
            rotateShape += value;
        }

        /// <summary>
        /// This mutates fill: Opacity2 and Angle are written back onto the passed element.
        /// </summary>
        public static GradientBrush GetGradBrush(DocumentFormat.OpenXml.Vml.Fill fill, string fillColorFromShapeContainer)
        {
            GradientBrush gb;
            Color col1 = new Color();
            Color col2 = new Color();
            // The first color falls back to the shape container's color, and to "white" when that
            // is null too.
            if (fill.Color != null)
                col1 = DrawingUtil.ParseColor((string)fill.Color);
            else
            {
                if (fillColorFromShapeContainer == null)
                    fillColorFromShapeContainer = "white";
                col1 = DrawingUtil.ParseColor(fillColorFromShapeContainer);
            }

            if (fill.Color2 != null)
                col2 = DrawingUtil.ParseColor((string)fill.Color2);
            else
                col2 = col1;



            // A second color with ARGB 0 is treated as a luminance variant of the first: the
            // integer between the first "(" and the following ")" in its Name sets the new
            // luminance. For 128, a Name containing "light" gives (255-128)/510+0.5 ≈ 0.749,
            // otherwise 128/510 ≈ 0.251. A non-numeric value parses as 0.
            if (col2.ToArgb() == 0)
            {
                int start = col2.Name.IndexOf("(") + 1;
                int.TryParse(col2.Name.Substring(start, col2.Name.IndexOf(")") - start), out start);
                if (col2.Name.Contains("light"))
                    col2 = SetColor(col1, (255 - start) / (510.0) + .5);
                else
                    col2 = SetColor(col1, start / (510.0));
            }

            // For a single-color gradient with only the first opacity given, both ends get the
            // same opacity.
            if (col2 == col1 && fill.Opacity2 == null && fill.Opacity != null)
                fill.Opacity2 = fill.Opacity;


            if (fill.Opacity2 != null)
            {
                SetOpacity(fill.Opacity2.Value, ref col2);
            }

            if (fill.Opacity != null)
            {
                SetOpacity(fill.Opacity.Value, ref col1);
            }


            // A missing angle counts as 0.
            if (fill.Angle == null)
            {
                fill.Angle = decimal.Zero;
            }


            // Converts the VML angle: negate it, then move 90 degrees further from zero. For 0
            // this gives -90, which Write turns into 270 (bottom to top); 45 gives -135, which
            // becomes 225.
            fill.Angle = (decimal)fill.Angle * decimal.MinusOne;
            if ((decimal)fill.Angle <= decimal.Zero)
            {
                fill.Angle = (decimal)fill.Angle - 90;
            }
            else
            {
                fill.Angle = (decimal)fill.Angle + 90;
            }

            gb = new GradientBrush(col1, col2, (decimal)fill.Angle);
            // Extra stops from the Colors text, read from index 2: a token ending at a space is a
            // position and a token ending at ';' becomes the color for the following positions.
            // Each position is paired with the most recent color, which is the fill's first color
            // until a ';' is seen.
            if (fill.Colors != null)
            {
                // The first built-in stop moves from 0.05 to 0.005.
                gb.offsets[0] = 0.005;
                StringBuilder sb = new StringBuilder();
                for (int i = 2; i < fill.Colors.InnerText.Length; i++)
                {
                    if (fill.Colors.InnerText[i] == ' ')
                    {
                        double position = 0;
                        // Positions ending in 'f' are 16.16 fixed point (2 << 15 is 65536, so
                        // 32768f is 0.5); otherwise '%' is stripped and values above 1000 are
                        // divided by 100000 (50000 becomes 0.5), values above 1 by 100 (50 becomes
                        // 0.5), and values up to 1 are used as they are.
                        if (sb[sb.Length - 1] == 'f')
                        {
                            position = Convert.ToDouble(sb.ToString().TrimEnd('f'));
                            position = position / (2 << 15);
                        }
                        else if ((position = Convert.ToDouble(sb.ToString().TrimEnd('%'))) > 1000)
                        {
                            position = position / 1000 / 100.0;
                        }
                        else if (position > 1)
                        {
                            position = position / 100.0;
                        }

                        // Once more than two stops exist, a position of 0 is read as the end, 1.
                        if (gb.fillColor.Count > 2 && position == 0)
                            position = 1;

                        gb.AddGradientStop(position, col1);
                        sb.Length = 0;
                    }
                    else if (fill.Colors.InnerText[i] == ';')
                    {
                        col1 = DrawingUtil.ParseColor(sb.ToString());
                        sb.Length = 0;
                    }
                    else
                        sb.Append(fill.Colors.InnerText[i]);
                }
            }

            // A radial fill takes its path from the focus position as "x,y", or else from the
            // extended properties' type text.
            if (fill.Type != null && fill.Type.InnerText == "gradientRadial")
            {
                if (fill.FocusPosition != null)
                {
                    PointF point = DrawingUtil.ParseCoordinates(fill.FocusPosition);

                    gb.RadialPAth = "" + point.X + "," + point.Y + "";
                }
                else if (fill.FillExtendedProperties != null)
                {
                    gb.RadialPAth = fill.FillExtendedProperties.Type.InnerText;
                }
            }
            // Focus is applied only to brushes that have no radial path.
            if (fill.Focus != null && fill.Focus.Value != null && gb.RadialPAth == null)
                gb.SetFocus(fill.Focus.Value, gb);
            return gb;
        }

        /// <summary>
        /// Sorts stops by ascending offset, swapping colors together with their offsets so the
        /// pairing holds.
        /// </summary>
        private void sort(ref GradientBrush gradbrush)
        {
            for (int i = 0; i < gradbrush.offsets.Count - 1; i++)
            {
                for (int j = i; j < gradbrush.offsets.Count; j++)
                {
                    if (gradbrush.offsets[i] > gradbrush.offsets[j])
                    {
                        Color color = gradbrush.fillColor[i];
                        gradbrush.fillColor[i] = gradbrush.fillColor[j];
                        gradbrush.fillColor[j] = color;

                        double temp = gradbrush.offsets[i];
                        gradbrush.offsets[i] = gradbrush.offsets[j];
                        gradbrush.offsets[j] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Reshapes the stops for a VML focus value; unlisted values leave the brush unchanged. The
        /// 50 cases need at least two stops, which the constructor provides.
        /// </summary>
        public void SetFocus(string focus, GradientBrush GradBrush)
        {
            switch (focus)
            {
                case "100%":
                case "-100%":
                case "100":
                case "-100":
                    // For a radial brush, ±100 mirrors each offset (0.05 becomes 0.95) and
                    // re-sorts; for a linear one it reverses the direction by adding 180 degrees.
                    if (GradBrush.RadialPAth != null)
                    {
                        for (int i = 0; i < GradBrush.offsets.Count; i++)
                        {
                            offsets[i] = 1.0 - offsets[i];
                        }
                        sort(ref GradBrush);
                        break;
                    }
                    angle += 180;
                    break;
                case "50%":
                    // Puts the first color in the middle and the second at both ends: offsets
                    // become 0.5 and 0, plus a new stop at 1 with the second color. Offsets are
                    // not re-sorted here.
                    GradBrush.offsets[0] = 0.5;
                    GradBrush.offsets[1] = 0;
                    GradBrush.AddGradientStop(1.0, GradBrush.fillColor[1]);
                    break;
                case "50":
                    // Moves the second color to the middle and adds the first color again at 1,
                    // giving offsets such as 0.05, 0.5, 1.
                    GradBrush.offsets[1] = 0.5;
                    GradBrush.AddGradientStop(1.0, GradBrush.fillColor[0]);
                    break;
                case "-50%":
                    GradBrush.offsets[1] = 0.5;
                    GradBrush.AddGradientStop(1.0, GradBrush.fillColor[0]);
                    break;
                case "-50":
                    GradBrush.offsets[0] = 0.5;
                    GradBrush.offsets[1] = 0;
                    GradBrush.AddGradientStop(1.0, GradBrush.fillColor[1]);
                    break;
            }
        }

        /// <summary>
        /// Scales the alpha channel by the opacity. An 'f' suffix means 16.16 fixed point: "32768f"
        /// is 0.5, so alpha 255 becomes 128 after rounding to even. Otherwise the text is a decimal
        /// fraction, and a product above 255 makes Convert.ToByte throw.
        /// </summary>
        public static void SetOpacity(string opacity, ref Color color)
        {
            if (opacity.EndsWith("f"))
            {
                double factor = Convert.ToDouble(opacity.TrimEnd('f'));
                factor = factor / (2 << 15);
                color = Color.FromArgb(Convert.ToInt32(color.A * factor), color.R, color.G, color.B);
            }
            else
                color = Color.FromArgb(Convert.ToByte(Convert.ToDecimal(color.A) * Convert.ToDecimal(opacity)), color.R, color.G, color.B);
        }

        /// <summary>
        /// Replaces the HSL luminance of color1 with lum (0 to 1) while keeping its hue, saturation
        /// and alpha.
        /// </summary>
        private static Color SetColor(Color color1, double lum)
        {
            ARGB argb = new ARGB(color1.A, color1.R, color1.G, color1.B);
            HSL hsl = DrawingColor.ConvertFromArgb(argb);
            hsl.Lum = lum;
            ARGB argbnew = DrawingColor.ConvertFromHsl(hsl);
            return System.Drawing.Color.FromArgb((int)argb.Alpha, (int)argbnew.Red, (int)argbnew.Green, (int)argbnew.Blue);
        }

        /// <summary>
        /// Starts with two stops, col1 at 0.05 and col2 at 0.95.
        /// </summary>
        public GradientBrush(Color col1, Color col2, decimal rot)
        {
            fillColor.Add(col1);
            fillColor.Add(col2);
            offsets.Add(0.05);
            offsets.Add(0.95);
            angle = rot;
        }

        /// <summary>
        /// Takes the color at the index equal to the current stop count, so stops must be added in
        /// the same order as the parser's colors. Positions are in thousandths of a percent: 100000
        /// is 1.0.
        /// </summary>
        public void AddGradientStop(GradientStop GradiantStop, ColorParserResult ColorParserResult)
        {
            fillColor.Add(ColorParserResult.GradientFillColors[fillColor.Count]);
            offsets.Add(GradiantStop.Position.Value / 100000.0);
        }

        public void AddGradientStop(GradientStop GradiantStop, Color Color)
        {
            fillColor.Add(Color);
            offsets.Add(GradiantStop.Position.Value / 100000.0);
        }

        public void AddGradientStop(double offset, Color Color)
        {
            fillColor.Add(Color);
            offsets.Add(offset);
        }

        /// <summary>
        /// When every offset is 0, each later stop becomes the previous offset plus 1/count plus
        /// 0.2, so two stops become 0 and 0.7.
        /// </summary>
        public void Write(XmlWriter pen)
        {
            bool flag = false;
            foreach (double offset in offsets)
                if (offset != 0.0)
                {
                    flag = true;
                    break;
                }

            if (flag == false)
            {
                for (int i = 1; i < offsets.Count; i++)
                {
                    if (offsets[i] == 0)
                    {
                        offsets[i] = offsets[i - 1] + (1.0 / offsets.Count) + .2;
                    }
                }
            }


            pen.WriteStartElement("fill");
            pen.WriteStartElement("gradient");
            if (RadialPAth != null)
            {
                pen.WriteAttributeString("Path", RadialPAth.ToString());
                pen.WriteAttributeString("fillRect", LeftRadialRect.ToString() + ";" + RightRadialRect.ToString() + ";" + TopRadialRect.ToString() + ";" + BottomRadialRect.ToString());
            }

            // Brings the angle into [0, 360), for example -90 to 270; the change persists in the
            // field.
            while (angle < 0 || angle >= 360)
            {
                if (angle < 0)
                    angle = angle + 360;
                if (angle >= 360)
                    angle = angle - 360;
            }

            // Each 45-degree band maps to one fixed direction, truncating to the lower band: 100
            // degrees gives band 2, top to bottom.
            switch ((int)(angle / 45))
            {
                case 0: //----------------------------------------------------------- 0(to right)
                    StartPoint = new PointF(0, 0.5f);
                    EndPoint = new PointF(1, 0.5f);
                    break;
                case 1: //----------------------------------------------------------- 45(down(diaginal))
                    StartPoint = new PointF(0, 0);
                    EndPoint = new PointF(1, 1);
                    break;
                case 2: //----------------------------------------------------------- 90(down)
                    StartPoint = new PointF(0.5f, 0);
                    EndPoint = new PointF(0.5f, 1);
                    break;
                case 3: //------------------------------------------------------------135(up(diaginal))
                    StartPoint = new PointF(1, 0);
                    EndPoint = new PointF(0, 1);
                    break;
                case 4: //-------------------------------------------------------------180(to left)
                    StartPoint = new PointF(1, 0.5f);
                    EndPoint = new PointF(0, 0.5f);
                    break;
                case 5: //-------------------------------------------------------------225(up(diaginal))
                    StartPoint = new PointF(1, 1);
                    EndPoint = new PointF(0, 0);
                    break;
                case 6: //--------------------------------------------------------------270(up)
                    StartPoint = new PointF(0.5f, 1);
                    EndPoint = new PointF(0.5f, 0);
                    break;
                case 7: //---------------------------------------------------------------315(down(diaginal))
                    StartPoint = new PointF(0, 1);
                    EndPoint = new PointF(1, 0);
                    break;
            }

            // temp is a copy of the struct, so these assignments swap the Y (or X) coordinates of
            // the two endpoints.
            if (rotateShape != null)
            {
                if (rotateShape.Contains("flipV"))
                {
                    PointF temp = new PointF();
                    temp = StartPoint;
                    StartPoint.Y = EndPoint.Y;
                    EndPoint.Y = temp.Y;
                }
                if (rotateShape.Contains("flipH"))
                {
                    PointF temp = new PointF();
                    temp = StartPoint;
                    StartPoint.X = EndPoint.X;
                    EndPoint.X = temp.X;
                }
            }
            // Numbers are formatted with the current culture's ToString.
            pen.WriteAttributeString("StartPoint", StartPoint.X.ToString() + "," + StartPoint.Y.ToString());
            pen.WriteAttributeString("EndPoint", EndPoint.X.ToString() + "," + EndPoint.Y.ToString());


            for (int i = 0; i < fillColor.Count; i++)
            {
                // The stop index is passed as the namespace argument of WriteStartElement; stops
                // are written in list order.
                pen.WriteStartElement("gradient-stop", i.ToString());
                pen.WriteAttributeString("offset", offsets[i].ToString());
                pen.WriteStartElement("color");
                pen.WriteAttributeString("a", fillColor[i].A.ToString());
                pen.WriteAttributeString("r", fillColor[i].R.ToString());
                pen.WriteAttributeString("g", fillColor[i].G.ToString());
                pen.WriteAttributeString("b", fillColor[i].B.ToString());
                pen.WriteEndElement();
                pen.WriteEndElement();
            }
            pen.WriteEndElement();
            pen.WriteEndElement();
        }
    }
}
