using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{

    /// <summary>
    /// A class providing methods for assigning CSS class and CSS style elements to a HTML element. This class is meant to be used in conjunction with an HtmlWriter.
    /// </summary>
    internal static class XmlWriterHelper
    {
        /// <summary>
        /// Converts a box x,y point to a CSS style string with appropriate attributes
        /// </summary>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <returns></returns>
        public static string PositionToString(int left, int top)
        {
            // Values are whole pixels; the caller rounds before passing them in.
            return string.Format("left:{0}px;top:{1}px;", left, top);
        }

        /// <summary>
        /// Converts a box size to a CSS style string with appropriate attributes
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="useMinWidth"></param>
        /// <param name="useMinHeight"></param>
        /// <returns></returns>
        public static string SizeToString(int width, int height, bool useMinWidth = false, bool useMinHeight = false)
        {
            // min-width and min-height let the box grow past the given size instead of clipping
            // content.
            var widthStr = useMinWidth ? "min-width" : "width";
            var heightStr = useMinHeight ? "min-height" : "height";
            return $"{widthStr}:{width}px;{heightStr}:{height}px;";
        }

        /// <summary>
        /// Converts a transform matrix to a CSS style string with appropriate attributes
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public static string MatrixToString(Matrix matrix)
        {
            // Firefox's prefixed form receives argument {1}, whose offsets carry px units; every
            // other form receives {0} with unitless offsets. Each value is rounded to 4 decimals,
            // so 0.123456 becomes 0.1235.
            return string.Format(
                "-moz-transform:matrix({1});-ms-transform:matrix({0});" +
                "-webkit-transform:matrix({0});-o-transform:matrix({0});transform:matrix({0});",
                Math.Round(matrix.M11, 4) + "," + Math.Round(matrix.M12, 4) + "," + Math.Round(matrix.M21, 4) + "," +
                Math.Round(matrix.M22, 4) + "," + Math.Round(matrix.OffsetX, 4) + "," + Math.Round(matrix.OffsetY, 4),
                Math.Round(matrix.M11, 4) + ", " + Math.Round(matrix.M12, 4) + ", " + Math.Round(matrix.M21, 4) +
                ", " + Math.Round(matrix.M22, 4) + ", " + Math.Round(matrix.OffsetX, 4) + "px, " +
                    Math.Round(matrix.OffsetY, 4) + "px");
        }

        /// <summary>
        /// Converts a scaling transform to a CSS style string with appropriate attributes
        /// </summary>
        /// <param name="scaleType"></param>
        /// <param name="scaleValue"></param>
        /// <returns></returns>
        public static string ScaleToString(string scaleType, int scaleValue)
        {
            // No trailing semicolon is written, so a caller appending more CSS must add one.
            return string.Format(
                "-moz-transform: {0}({1});-webkit-transform: {0}({1});-o-transform: {0}({1});" +
                "transform: {0}({1});-ms-transform: {0}({1})",
                scaleType, scaleValue);
        }

        /// <summary>
        /// Converts a scaling transform given scale x and y to a CSS style string with appropriate attributes
        /// </summary>
        /// <param name="scaleX"></param>
        /// <param name="scaleY"></param>
        /// <returns></returns>
        public static string ScaleToString(int scaleX, int scaleY)
        {
            var style = "scale";
            return string.Format(
                "-moz-transform: {0}({1},{2});-webkit-transform: {0}({1},{2});-o-transform: {0}({1},{2});" +
                "transform: {0}({1},{2});-ms-transform: {0}({1},{2})",
                style, scaleX, scaleY);
        }

        /// <summary>
        /// Converts a rotation angle to a CSS style string with appropriate attributes
        /// </summary>
        /// <param name="rotate"></param>
        /// <returns></returns>
        public static string RotateToString(double rotate)
        {
            return
                string.Format(
                    "-moz-transform:rotate({0}deg);transform:rotate({0}deg);-ms-transform:rotate({0}deg);" +
                    "-webkit-transform:rotate({0}deg);",
                    rotate);
        }

        /// <summary>
        /// parameters combined to a transform function for css.
        /// </summary>
        /// <param name="scaleX"></param>
        /// <param name="scaleY"></param>
        /// <returns>eg. scale(x,y)</returns>
        public static string GetScaleTransformFunction(int scaleX, int scaleY)
        {
            var style = "scale";
            return string.Format(
                "{0}({1},{2})",
                style, scaleX, scaleY);
        }

        /// <summary>
        /// parameters combined to a transform function for css.
        /// </summary>
        /// <param name="angle"></param>
        /// <returns>eg. rotate(angle)</returns>
        public static string GetRotateTransformFunction(double angle)
        {
            return string.Format(
                    "rotate({0}deg)",
                    angle);
        }

        /// <summary>
        /// Inserts multiple transforms into a css style with correct browser hacks
        /// </summary>
        /// <param name="transformFunctions"></param>
        /// <returns></returns>
        public static string TransformToString(IEnumerable<string> transformFunctions)
        {
            // Functions are joined with spaces and applied in the order given, and CSS transform
            // order changes the result; for example, rotate then scale differs from scale then
            // rotate.
            var transforms = string.Join(" ", transformFunctions);
            return
                string.Format(
                    "-moz-transform:{0};transform:{0};-ms-transform:{0};-webkit-transform:{0};",
                    transforms);
        }

        /// <summary>
        /// Converts a transform origin point to a CSS style string with appropriate attributes
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static string TransformOriginToString(double x, double y)
        {
            return
                string.Format(
                    "transform-origin:{0}px {1}px;-webkit-transform-origin:{0}px {1}px;-ms-transform-origin:{0}px " +
                    "{1}px;-moz-transform-origin:{0}px {1}px;", x, y);
        }

        /// <summary>
        /// Returns null for null attributes. Each side is written only when its width key exists,
        /// and a color without a width is ignored. Widths round up, so 0.5 becomes 1px. The color
        /// value "auto" maps to black.
        /// </summary>
        public static string BorderInfoToString(Dictionary<string, string> attributes)
        {
            if (attributes == null)
            {
                return null;
            }

            var sb = new StringBuilder();

            if (attributes.ContainsKey("border-left-width"))
            {
                sb.AppendFormat("border-left-width:{0}px;", Math.Ceiling(HtmlUtils.ParseDouble(attributes["border-left-width"])));
                sb.Append("border-left-style:solid;");
                if (attributes.ContainsKey("border-left-color"))
                {
                    if (attributes["border-left-color"] == "auto")
                        sb.AppendFormat("border-left-color:black;");
                    else
                        sb.AppendFormat("border-left-color: {0};", ColorHelper.GetHtmlHexColorString(attributes["border-left-color"]));
                }
            }

            if (attributes.ContainsKey("border-right-width"))
            {
                sb.AppendFormat("border-right-width:{0}px;", Math.Ceiling(HtmlUtils.ParseDouble(attributes["border-right-width"])));
                sb.Append("border-right-style:solid;");
                if (attributes.ContainsKey("border-right-color"))
                {
                    if (attributes["border-right-color"] == "auto")
                        sb.AppendFormat("border-right-color:black;");
                    else
                        sb.AppendFormat("border-right-color: {0};", ColorHelper.GetHtmlHexColorString(attributes["border-right-color"]));
                }
            }
            if (attributes.ContainsKey("border-top-width"))
            {
                sb.AppendFormat("border-top-width:{0}px;", Math.Ceiling(HtmlUtils.ParseDouble(attributes["border-top-width"])));
                sb.Append("border-top-style:solid;");
                if (attributes.ContainsKey("border-top-color"))
                {
                    if (attributes["border-top-color"] == "auto")
                        sb.AppendFormat("border-top-color:black;");
                    else
                        sb.AppendFormat("border-top-color: {0};", ColorHelper.GetHtmlHexColorString(attributes["border-top-color"]));
                }
            }

            if (attributes.ContainsKey("border-bottom-width"))
            {
                sb.AppendFormat("border-bottom-width:{0}px;", Math.Ceiling(HtmlUtils.ParseDouble(attributes["border-bottom-width"])));
                sb.Append("border-bottom-style:solid;");
                if (attributes.ContainsKey("border-bottom-color"))
                {
                    if (attributes["border-bottom-color"] == "auto")
                        sb.AppendFormat("border-bottom-color:black;");
                    else
                        sb.AppendFormat("border-bottom-color: {0};", ColorHelper.GetHtmlHexColorString(attributes["border-bottom-color"]));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The default margin comes first so that later per-side keys override it. A page-margin
        /// key is written last and overrides both the default and the per-side values; it is
        /// truncated to int, so 2.9 becomes 2px.
        /// </summary>
        public static string MarginInfoToString(Dictionary<string, string> attributes, int defaultValue)
        {
            var sb = new StringBuilder();

            sb.AppendFormat("margin:{0}px;", defaultValue);
            if (attributes == null)
            {
                return sb.ToString();
            }

            if (attributes.ContainsKey("margin-left"))
            {
                sb.AppendFormat("margin-left:{0}px;", (float)HtmlUtils.ParseDouble(attributes["margin-left"]));
            }

            if (attributes.ContainsKey("margin-top"))
            {
                sb.AppendFormat("margin-top:{0}px;", (float)HtmlUtils.ParseDouble(attributes["margin-top"]));
            }

            if (attributes.ContainsKey("margin-right"))
            {
                sb.AppendFormat("margin-right:{0}px;", (float)HtmlUtils.ParseDouble(attributes["margin-right"]));
            }

            if (attributes.ContainsKey("margin-bottom"))
            {
                sb.AppendFormat("margin-bottom:{0}px;", (float)HtmlUtils.ParseDouble(attributes["margin-bottom"]));
            }

            if (attributes.ContainsKey("page-margin"))
            {
                sb.AppendFormat("margin:{0}px;", (int)HtmlUtils.ParseDouble(attributes["page-margin"]));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns null for null attributes. Parses values the same way as the helpers above, and
        /// rounds up, so 10.2 becomes 11px.
        /// </summary>
        public static string DimensionsToString(Dictionary<string, string> attributes)
        {
            if (attributes == null) { return null; }

            var sb = new StringBuilder();

            if (attributes.ContainsKey("width"))
            {
                sb.AppendFormat("width:{0}px;", Math.Ceiling(HtmlUtils.ParseDouble(attributes["width"])));
            }

            if (attributes.ContainsKey("height"))
            {
                sb.AppendFormat("height:{0}px;", Math.Ceiling(HtmlUtils.ParseDouble(attributes["height"])));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Creates an HTML Div with given class name and style attribute. Note that the Div is not closed!
        /// </summary>
        /// <param name="divClass"></param>
        /// <param name="style"></param>
        /// <returns></returns>
        public static HtmlTag MakeDiv(string divClass, string style)
        {
            var div = new HtmlTag("div");
            ApplyClassAndStyle(div, divClass, style);
            return div;
        }

        /// <summary>
        /// Sets CSS class and style attributes for the given div
        /// </summary>
        public static void ApplyClassAndStyle(HtmlTag div, string divClass, string style)
        {
            div.AddAttribute("class", divClass);
            if (!string.IsNullOrEmpty(style))
            {
                div.AddAttribute("style", style);
            }
        }

        /// <summary>
        /// Draws a gray bordered box in place of a chart that could not be rendered, sized from the
        /// width and height attributes when present.
        /// </summary>
        public static void WriteMissingElementPlaceholder(XmlWriter xmlWriter, Dictionary<string, string> attributes, string name)
        {
            var sb = new HtmlTag("div");
            var style = "border:1px solid #AAAAAA;color:gray;background:white;font-size:20px;padding:12px;font-family:Arial;";
            style += DimensionsToString(attributes);

            sb.AddAttribute("style", style);
            sb.StartTag(xmlWriter);

            sb.WriteRawData(xmlWriter, "<span style=\"color:pink\">x</span> Chart element could not be displayed.");
            sb.EndTag(xmlWriter);
        }
    }
}
