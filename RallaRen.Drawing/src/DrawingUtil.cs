using System;
using System.Linq;
using System.Globalization;
using System.Drawing;
using System.Xml;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using System.Drawing.Drawing2D;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Packaging;

namespace RallaRen
{
    /// <summary>
    /// DrawingUtil consists of common methods for
    /// wordprocessingDoc Conversion
    /// Doc-Hypertext Conversion
    /// Doc-XPS Conversion
    /// Doc-PDF Conversion
    /// </summary>
    public class DrawingUtil
    {
        /// <summary>
        /// Maximum adjustment handled at client side
        /// </summary>
        public const int MAX_ADJUSTMENT = 8;

        /// <summary>
        ///  Conversion Factor From Fraction Degrees To Degrees
        /// </summary>
        const long DEGREES_PER_FD_UNIT = 65536L;

        /// <summary>
        /// This pixels size are used in graphics tools
        /// </summary>
        const long PIXEL_PER_INCH = 96L;

        /// <summary>
        /// This pixels size are used in graphics tools
        /// </summary>
        const long POINTS_PER_INCH = 72L;

        /// <summary>
        /// This pixels size are used in computer display
        /// </summary>
        /// <remarks>Since 1 inch contains 914400 EMU's PPI = 914400 EMU/inch</remarks>
        const long EMU_PER_INCH = 914400L;

        /// <summary>
        /// This pixels size are used in computer display
        /// </summary>
        const long EMU_PER_CM = 36000L;

        /// <summary>
        /// This pixels size are used in computer display
        /// </summary>
        /// <remarks>
        /// cx = width of object in pixel
        /// cy = heights of object in pixel
        /// </remarks>
        const long EMU_PER_PIXEL = 9525L;

        /// <summary>
        /// This points size are used in computer display
        /// </summary>
        /// <remarks>1 pt is equal to EMU_PER_INCH(914400L) / 72 = 12700L EMUs</remarks>
        const long EMU_PER_POINTS = 12700L;

        /// <summary>
        /// Used to define valid values for Angles in OOST
        /// </summary>
        const long ANGLE_UNIT = 60000L;

        /// <summary>
        /// Used to define valid values for percentages in OOST.
        /// </summary>
        const long PERCENT_UNIT = 100000L;

        /// <summary>
        /// One inch = 25.4 mm.
        /// </summary>
        const float MM_PER_INCH = 25.4f;

        /// <summary>
        /// Convert U.S. English Metric Units To points
        /// One inch is equal to 914400 EMUs and 72 points, so there are 12700 EMUs in 1 point.
        /// </summary>
        public static float EMUToPoints(long val)
        {
            return ((float)val / EMU_PER_POINTS);
        }

        /// <summary>
        /// Convert english metric unit to pixel
        /// </summary>
        public static float EMUToPixel(long val)
        {
            return (val / (float)EMU_PER_PIXEL);
        }

        /// <summary>
        /// Convert english metric unit to pixel
        /// </summary>
        public static long PixelToEMU(float val)
        {
            // Rounds to the nearest EMU, with midpoint values going to the even neighbour, e.g.
            // 1.5 pixels gives 14288 rather than 14287.5.
            return Convert.ToInt64(val * EMU_PER_PIXEL);
        }


        /// <summary>
        /// Convert 60 thousands of degree into degree.
        /// </summary>
        /// <param name="angle">Angle between objects</param>
        public static float OOST_AngleToDegrees(long angle)
        {
            return (angle / (float)ANGLE_UNIT);
        }

        /// <summary>
        /// Convert Angles in Degrees To Angles in OOST
        /// </summary>
        /// <param name="angle">Angle By which a object can be rotated</param>
        public static long OOST_DegreesToAngle(double angle)
        {
            // The fraction is truncated toward zero, e.g. 0.00001 degrees gives 0.
            return (long)(angle * ANGLE_UNIT);
        }

        /// <summary>
        /// to convert from points to pixels
        /// </summary>
        /// <param name="points">points value</param>
        public static float PointsToPixels(float points)
        {
            // Points are scaled by 96/72, e.g. 12pt gives 16 pixels.
            return points * PIXEL_PER_INCH / POINTS_PER_INCH;
        }

        /// <summary>
        /// Convert 100 thousands of percentage into percentage.
        /// </summary>
        /// <param name="percent">Percent amount</param>
        public static float OOST_PercentToReal(long percent)
        {
            return (percent / (float)PERCENT_UNIT);
        }


        /// <summary>
        /// Return the Angle in Degrees
        /// </summary>
        /// <param name="angle">Angle in radians</param>
        public static double RadianToDegree(double angle)
        {
            return angle * (180.0 / Math.PI);
        }

        /// <summary>
        /// Return the Angle in Radians
        /// </summary>
        /// <param name="angle">Angle in degrees</param>
        public static double DegreesToRadian(double angle)
        {
            return angle * (2.0 * Math.PI) / 360;
        }

        /// <summary>
        /// Convert FD angle to Degree
        /// </summary>
        /// <param name="FdAngle">Angle in FD</param>
        public static float FdToDegrees(long FdAngle)
        {
            // FD angles are 65536ths of a degree, e.g. 5898240 gives 90.
            return FdAngle / (float)DEGREES_PER_FD_UNIT;
        }

        /// <summary>
        /// Parsing VML coordinates from OOXML attribute
        /// </summary>
        /// <param name="input">VML coordinates</param>
        public static System.Drawing.PointF ParseCoordinates(StringValue input)
        {
            System.Drawing.PointF point = new System.Drawing.PointF();
            if (string.IsNullOrEmpty(input) == false)
            {
                char[] ch = new char[] { ' ', ',' };
                // Splits on both space and comma, so "1, 2" yields three parts and throws.
                string[] coordinates = input.ToString().Split(ch);
                if (coordinates.Length != 2)
                {
                    throw new Exception("Unrecognized Coordinate Attribute Format");
                }

                // An empty part such as in ",5" is read as 0 instead of failing.
                if (string.IsNullOrEmpty(coordinates[0]))
                {
                    point.X = 0;
                }
                else
                {
                    point.X = DrawingUtil.ParseValue(coordinates[0]);
                }
                if (string.IsNullOrEmpty(coordinates[1]))
                {
                    point.Y = 0;
                }
                else
                {
                    point.Y = DrawingUtil.ParseValue(coordinates[1]);
                }
            }

            return point;
        }

        /// <summary>
        /// Check whether the color is system color or set by RGB Color
        /// </summary>
        /// <param name="color">StrokeColor/FillColor</param>
        public static System.Drawing.Color ParseColor(string color)
        {
            System.Drawing.Color col = new System.Drawing.Color();
            // Any value containing '#' is treated as hex; one containing '[' drops the part from
            // the first space on, keeping only the name.
            if (color.Contains("#"))
            {
                //Translate hexadecimal RGB color
                return ColorHelper.ParseColorString(color);
            }
            else if (color.Contains("["))
            {
                //Translate named colors followed by an index
                col = System.Drawing.Color.FromName(color.Split(' ')[0]);
            }
            else
            {
                //Translate named colors
                col = System.Drawing.Color.FromName(color);
            }

            // An unknown name gives a Color that is not a known colour and has all components 0,
            // not an exception.
            return col;
        }

        /// <summary>
        /// Parse constituent number
        /// </summary>
        /// <param name="value">Size value</param>
        public static float ParseValue(string value)
        {
            float retVal = 0;
            // Takes the first run of digits, '-' and '.', which must be at the start of the value;
            // otherwise the match is empty and float.Parse throws.
            string sValueRegex = @"[-0-9.]*";
            retVal = float.Parse(Regex.Match(value, sValueRegex).Value, CultureInfo.InvariantCulture);
            string sUnitRegex = @"[a-z]+";
            // Units are matched in lower case only; "PT" is not a match and gives an empty unit,
            // so the number is kept as is.
            switch (Regex.Match(value, sUnitRegex).Value)
            {
                // Every length unit is converted to pixels at 96 per inch; a bare number is
                // returned unchanged.
                case "pt":
                    retVal = PointsToPixels(retVal);
                    break;

                case "in":
                    retVal *= PIXEL_PER_INCH;
                    break;

                case "fd":
                    // The cast to long drops any fraction before converting.
                    retVal = FdToDegrees((long)retVal);
                    break;

                case "f":
                    retVal /= DEGREES_PER_FD_UNIT;
                    break;

                case "mm":
                    // For example 25.4mm gives 96 pixels.
                    retVal = (retVal / MM_PER_INCH) * PIXEL_PER_INCH;  //1 inch = 25.4 mm
                    break;

                case "":
                    break;

                // Any other unit, including "px" or "cm", throws.
                default:
                    throw new Exception("[VML] Unrecognized Size Type");

            }

            return retVal;
        }

        /// <summary>
        /// Parse left and top coordinate/margins from CSS style
        /// </summary>
        /// <param name="style">Object positioning</param>
        public static float[] GetLeftAndTop(string style)
        {
            float[] positions = new float[2];
            string[] cssValues = style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string cssValue in cssValues)
            {
                // A declaration with no value part leaves values[1] missing and the index throws.
                string[] values = cssValue.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (values[0] == "left" || values[0] == "margin-left")
                {
                    positions[0] = ParseValue(values[1]);
                }

                if (values[0] == "top" || values[0] == "margin-top")
                {
                    positions[1] = ParseValue(values[1]);
                }
            }

            return positions;
        }

        /// <summary>
        /// Get inset values refers to text box padding, inset order ==> left,top,right,bottom
        /// </summary>
        /// <param name="inset">ooxml inset</param>
        public static float[] GetInsetValues(string inset)
        {
            // Order is left, top, right, bottom; unset entries keep the defaults of 9.6 pixels
            // horizontally and 4.8 vertically.
            float[] insetVals = new float[4];
            for (int i = 0; i < 4; i++)
            {
                if (i % 2 == 0)
                {
                    //setting as default vml inset horizontal values
                    insetVals[i] = ParseValue("0.1in");
                }
                else
                {
                    //setting as default vml inset vertical values
                    insetVals[i] = ParseValue("0.05in");
                }
            }

            if (inset == null)
            {
                return insetVals;
            }

            string[] insets = inset.Split(new char[] { ',' });

            // More than four comma parts overflows the array and throws; an empty part keeps its
            // default.
            for (int i = 0; i < insets.Length; i++)
            {
                if (string.IsNullOrEmpty(insets[i]) == false)
                {
                    insetVals[i] = ParseValue(insets[i]);
                }
            }

            return insetVals;
        }

        /// <summary>
        /// Computing scale values for shape elements
        /// </summary>
        public static RectangleF GetScaleValues(RectangleF groupLimits, VMLShapeStyle groupStyle)
        {
            // A group coordinate size of zero gives infinity or NaN scale.
            float scx = groupStyle.Width / groupLimits.Width;
            float scy = groupStyle.Height / groupLimits.Height;

            // The same scale pair is stored in both the location and size of the rectangle.
            return new RectangleF(scx, scy, scx, scy);
        }

        /// <summary>
        /// Parse VML group bound limits
        /// </summary>
        /// <param name="group">VML group element</param>
        public static RectangleF GroupBoundingBox(DocumentFormat.OpenXml.Vml.Group group)
        {
            RectangleF rect = new RectangleF();

            string[] coordinatesSize = null;
            string coordinateSize = group.CoordinateSize;
            if (coordinateSize != null)
            {
                coordinatesSize = coordinateSize.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // A coordinate size with a single part leaves index 1 missing and throws.
                rect.Width = ParseValue(coordinatesSize[0]);
                rect.Height = ParseValue(coordinatesSize[1]);
            }

            string coordinateOrigin = group.CoordinateOrigin;
            if (coordinateOrigin != null)
            {
                coordinatesSize = coordinateOrigin.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                if (coordinatesSize.Length == 2)
                {
                    rect.X = DrawingUtil.ParseValue(coordinatesSize[0]);
                    rect.Y = DrawingUtil.ParseValue(coordinatesSize[1]);
                }
                else if (coordinatesSize.Length == 1)
                {
                    rect.X = DrawingUtil.ParseValue(coordinatesSize[0]);
                    rect.Y = 0;
                }
            }

            return rect;
        }

        public static bool CheckPlaceholderMatch(PlaceholderValues inheritedPlaceholder, PlaceholderValues instancePlaceholder)
        {
            // A Title placeholder also matches an instance that is a CenteredTitle; the reverse is
            // not accepted.
            if (inheritedPlaceholder == PlaceholderValues.Title && instancePlaceholder == PlaceholderValues.CenteredTitle)
            {
                return true;
            }
            return CheckPerfectPlaceholderMatch(inheritedPlaceholder, instancePlaceholder);
        }

        public static bool CheckPerfectPlaceholderMatch(PlaceholderValues inheritedPlaceholder, PlaceholderValues instancePlaceholder)
        {
            return inheritedPlaceholder == instancePlaceholder;
        }

        public static void WriteArcToCommand(XmlWriter pen, ArcToCommandInfo ci)
        {
            pen.WriteStartElement("arc-to");

            if (ci.IsClockwise)
                pen.WriteAttributeString("arc-dir", "ClockWise");
            else
                pen.WriteAttributeString("arc-dir", "CounterClockWise");

            // Coordinates use the invariant culture, so the decimal separator cannot clash with the
            // comma list separator.
            pen.WriteAttributeString("bb", string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}", ci.BoundingBox.X, ci.BoundingBox.Y, ci.BoundingBox.Width, ci.BoundingBox.Height));
            pen.WriteAttributeString("end-point", ci.EndPoint.X.ToString(CultureInfo.InvariantCulture) + "," + ci.EndPoint.Y.ToString(CultureInfo.InvariantCulture));
            pen.WriteAttributeString("angle-length", ci.AngleLength.ToString(CultureInfo.InvariantCulture));

            pen.WriteEndElement();
        }

        /// <summary>
        /// Angles are in degrees. Works out the ellipse whose start-angle point is lastPoint and
        /// the point reached after sweeping swAng.
        /// </summary>
        public static ArcToCommandInfo ComputeArcToCommandInfo(PointF lastPoint, double hR, double wR, double stAng, double swAng, bool flipX, bool flipY)
        {
            if (stAng < 0)
            {
                // Negative start angles are brought into (0, 360], e.g. -90 gives 270 and -360
                // gives 360.
                stAng = 360 + ((stAng) % 360);
            }
            // Exactly 360 is kept as is; larger values wrap, e.g. 450 gives 90.
            if (stAng > 360)
            {
                stAng %= 360;
            }


            if (flipX)
            {
                // A horizontal flip mirrors the start angle about the vertical axis and reverses
                // the sweep, e.g. 30 gives 150.
                stAng = 180 - stAng;

                if (stAng < 0)
                    stAng = 360 + stAng;

                swAng = -swAng;
            }

            if (flipY)
            {
                // A vertical flip mirrors about the horizontal axis; with both flips 30 ends at
                // 210.
                stAng = 360 - stAng;
                swAng = -swAng;
            }

            // A zero sweep counts as clockwise.
            bool clockwise = swAng >= 0;

            // The centre is placed so the start-angle point of the ellipse lands on lastPoint.
            PointF centerPoint = GetEllipseCenterPoint(lastPoint, wR, hR, stAng);

            PointF endPoint = GetEndPoint(centerPoint, wR, hR, stAng, swAng);

            RectangleF bounds = new RectangleF();
            bounds.X = centerPoint.X - (float)wR;
            bounds.Y = centerPoint.Y - (float)hR;
            bounds.Width = (float)(wR * 2);
            bounds.Height = (float)(hR * 2);

            return new ArcToCommandInfo { IsClockwise = clockwise, BoundingBox = bounds, EndPoint = endPoint, AngleLength = Math.Abs(swAng) };
        }

        /// <summary>
        /// Returns the point where a ray at the given angle meets an ellipse centred at the origin,
        /// not the parametric point; e.g. rx 2, ry 1, angle 90 gives (0, 1).
        /// </summary>
        private static PointF GetEllipsePointForCenteredEllipse(double rx, double ry, double angle)
        {
            angle = DegreesToRadian(angle);

            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);

            // A near-zero radius on one axis collapses the ellipse to a line and skips the general
            // formula.
            if (Math.Abs(rx) < 0.000001 && Math.Abs(ry) > 0.000001)
            {
                return new PointF(0, (float)(ry * sin));
            }
            else if (Math.Abs(ry) < 0.000001 && Math.Abs(rx) > 0.000001)
            {
                return new PointF((float)(rx * cos), 0);
            }

            double root = Math.Sqrt(rx * rx * sin * sin + ry * ry * cos * cos);
            // If both radii are about zero the point is the origin.
            double delta = root == 0 ? 0 : rx * ry / root;

            double y = delta * cos;
            double x = delta * sin;

            // The local names are swapped: y holds the X offset and x the Y offset.
            return new PointF((float)y, (float)x);
        }

        private static PointF GetEndPoint(PointF centerPoint, double rx, double ry, double stAng, double swAng)
        {
            PointF ellipsePoint = GetEllipsePointForCenteredEllipse(rx, ry, stAng + swAng);

            float finalX = centerPoint.X + ellipsePoint.X;
            float finalY = centerPoint.Y + ellipsePoint.Y;

            return new PointF(finalX, finalY);
        }

        private static PointF GetEllipseCenterPoint(PointF lastPoint, double rx, double ry, double stAng)
        {
            PointF ellipsePoint = GetEllipsePointForCenteredEllipse(rx, ry, stAng);

            float finalX = lastPoint.X - ellipsePoint.X;
            float finalY = lastPoint.Y - ellipsePoint.Y;

            return new PointF(finalX, finalY);
        }

        public static void TranslateProperty(DocumentFormat.OpenXml.Drawing.SolidFill solidFill, XmlWriter xmlWriter, ISchemeColorHandler schemeColorHandler, string attrName)
        {
            if (solidFill == null)
                return;
            string color = ParseColor(solidFill, schemeColorHandler);
            if (!String.IsNullOrEmpty(color))
            {
                xmlWriter.WriteAttributeString(attrName, color);
            }
        }

        public static string ParseColor(DocumentFormat.OpenXml.Drawing.SolidFill solidFill, ISchemeColorHandler schemeColorHandler)
        {
            DocumentFormat.OpenXml.Drawing.HslColor hslColor = solidFill.HslColor;
            DocumentFormat.OpenXml.Drawing.PresetColor presetColor = solidFill.PresetColor;
            DocumentFormat.OpenXml.Drawing.RgbColorModelHex rgbColorModelHex = solidFill.RgbColorModelHex;
            DocumentFormat.OpenXml.Drawing.RgbColorModelPercentage rgbColorModelPercentage = solidFill.RgbColorModelPercentage;
            DocumentFormat.OpenXml.Drawing.SchemeColor schemeColor = solidFill.SchemeColor;
            DocumentFormat.OpenXml.Drawing.SystemColor systemColor = solidFill.SystemColor;
            if (hslColor != null)
            {
                DrawingHslColor drawingHslColor = new DrawingHslColor(hslColor);
                return drawingHslColor.RGBColor;
            }
            if (presetColor != null)
            {
                DrawingPresetColor drawingPresetColor = new DrawingPresetColor(presetColor);
                return drawingPresetColor.RGBColor;
            }
            if (rgbColorModelHex != null)
            {
                DrawingRgbColorHex drawingRgbColorHex = new DrawingRgbColorHex(rgbColorModelHex);
                return drawingRgbColorHex.RGBColor;
            }
            if (rgbColorModelPercentage != null)
            {
                DrawingRgbColorPercentage drawingRgbColorPercentage = new DrawingRgbColorPercentage(rgbColorModelPercentage);
                return drawingRgbColorPercentage.RGBColor;
            }
            if (schemeColor != null)
            {
                DrawingSchemeColor drawingSchemeColor = new DrawingSchemeColor(schemeColor, schemeColorHandler);
                return drawingSchemeColor.RGBColor;
            }
            if (systemColor != null)
            {
                DrawingSystemColor drawingSystemColor = new DrawingSystemColor(systemColor);
                return drawingSystemColor.RGBColor;
            }
            return null;
        }

        public static float TwipsToPixels(int twipValue) => PointsToPixels((float)twipValue / 20);
    }
}
