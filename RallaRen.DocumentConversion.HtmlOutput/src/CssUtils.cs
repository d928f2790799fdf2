using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// A static class that holds utility methods that generate CSS compliant output.
    /// </summary>
    public static class CssUtils
    {
        /// <summary>
        /// This is a compile-time constant that nothing shown reads.
        /// </summary>
        private const bool Debug = false;

        /// <summary>
        /// Relative position and dimensions of a Fixed Page
        /// </summary>
        private const string PAGE_FRAME_STYLE = "position:relative;margin:0 auto;";

        /// <summary>
        /// Absolute position and dimensions of a Fixed Page
        /// </summary>
        private const string PAGE_STYLE = "position:relative;width:inherit;height:inherit;overflow:hidden;background-color:white;";

        /// <summary>
        /// Absolute position and dimensions of a Fixed Page
        /// </summary>
        private const string PAGECONTENT_STYLE = "position:relative;";

        /// <summary>
        /// Absolute position and dimensions of a Fixed Page
        /// </summary>
        private const string PAGEMARGIN_STYLE = "position:relative;overflow:visible !important;";

        /// <summary>
        /// Absolute position and dimensions for the div
        /// containing all the background elements
        /// </summary>
        private const string PAGE_BG_STYLE = "position:absolute;width:inherit;height:inherit;background-color:white;background-repeat:no-repeat;background-position:left top;";

        /// <summary>
        /// Absolute position and dimensions for the div
        /// containing all the text elements
        /// </summary>
        private const string PAGE_TEXT_STYLE = "position:absolute;width:inherit;height:inherit;";

        /// <summary>
        /// Absolute position and dimensions for the div
        /// containing all the highlight elements
        /// </summary>
        private const string PAGE_HIGHLIGHT_STYLE = "position:absolute;width:inherit;height:inherit;";

        /// <summary>
        /// Necessary styling for the BBox divs
        /// </summary>
        private const string BBOX_STYLE = "position:absolute;top:0px;left:0px;white-space:pre; " +
                                          "background-size:100% 100%; " +
                                          "-webkit-transform-origin: top left;" +
                                          "-moz-transform-origin: top left;" +
                                          "-o-transform-origin: top left;" +
                                          "-ms-transform-origin: top left;" +
                                          "transform-origin: top left; ";

        /// <summary>
        /// Necessary styling for the TSpan divs
        /// </summary>
        private const string TSPAN_STYLE = "color:transparent;line-height:1em;";

        /// <summary>
        /// Absolute position and dimensions for the drawing divs
        /// </summary>
        private const string DRAWING_STYLE = "overflow:visible !important;position:absolute";

        /// <summary>
        /// Absolute position and dimensions for the container divs
        /// </summary>
        private const string CONTAINER_STYLE = "position:absolute;";

        /// <summary>
        /// Absolute position and dimensions for the container divs
        /// </summary>
        private const string CONTAINERRELATIVE_STYLE = "position:relative;display:table-cell;";

        /// <summary>
        /// Absolute position and dimensions for the div
        /// containing all the non-background decendants of a FixedPage
        /// </summary>
        private const string CANVAS_STYLE = "overflow:visible !important;position:absolute;";

        /// <summary>
        /// Relative position and dimensions for the div
        /// containing a TextBox and its decendants
        /// </summary>
        private const string PARAGRAPH_STYLE = "overflow:visible !important; position:relative";

        /// <summary>
        /// Enables controlled scaling and rotation of images.
        /// </summary>
        private const string SVG_STYLE = "position:absolute;top:0;left:0;";

        /// <summary>
        /// Table style
        /// </summary>
        private const string TABLE_STYLE = "border-collapse:collapse; table-layout:fixed;";

        /// <summary>
        /// Table cell style
        /// </summary>
        private const string TD_STYLE = "margin :0;overflow:hidden;";

        /// <summary>
        /// Write the style portion of the html
        /// </summary>
        /// <param name="writer"></param>
        public static void WritePageCssStyle(StreamWriter writer)
        {
            writer.Write(".PageFrame {");
            // string.Format is given a style string with no placeholders, so it returns the text
            // unchanged. A literal brace in these constants would make it throw a FormatException.
            writer.Write(string.Format(PAGE_FRAME_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            // No newline is written after these three page rules, so they share one line in the
            // output.
            writer.Write(".pagePG {");
            writer.Write(PAGE_STYLE);
            writer.Write("}");

            writer.Write(".pagecontentPG {");
            writer.Write(PAGECONTENT_STYLE);
            writer.Write("}");

            writer.Write(".pagemarginPG {");
            writer.Write(PAGEMARGIN_STYLE);
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".PageBg {");
            writer.Write(PAGE_BG_STYLE);
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".PageTextPG {");
            writer.Write(string.Format(PAGE_TEXT_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".PageHighlightPG {");
            writer.Write(string.Format(PAGE_HIGHLIGHT_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".drawingPG {");
            writer.Write(string.Format(DRAWING_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".containerPG {");
            writer.Write(string.Format(CONTAINER_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".containerrelativePG {");
            writer.Write(string.Format(CONTAINERRELATIVE_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".canvasPG {");
            writer.Write(string.Format(CANVAS_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".paragraphPG {");
            writer.Write(string.Format(PARAGRAPH_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".svgPG {");
            writer.Write(string.Format(SVG_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".tdPG {");
            writer.Write(string.Format(TD_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            writer.Write(".tablePG {");
            writer.Write(string.Format(TABLE_STYLE));
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            // The BBox rule sets the top-left transform origin, which the inline matrix style on
            // each BBox span depends on. Without it, rotated and scaled text would pivot around
            // the centre and drift out of place.
            writer.Write(".BBox {");
            writer.Write(BBOX_STYLE);
            writer.Write("");
            writer.Write("");
            writer.Write("}");
            writer.Write(System.Environment.NewLine);


            // Transparent is the default colour for text spans, and only an inline colour makes
            // text visible. A line height of 1em keeps each span's height equal to its font size.
            writer.Write(".TSpan {");
            writer.Write(TSPAN_STYLE);
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            // Nested spans whose class starts with "Highlight" take their colour and font from the
            // TSpan, so highlights do not change how the text is drawn.
            writer.Write("span.TSpan > span[class^=\"Highlight\"] {");
            writer.Write("color: inherit;");
            writer.Write("box-sizing: inherit;");
            writer.Write("font:inherit;");
            writer.Write("}");
            writer.Write(System.Environment.NewLine);

            // This declares a local Arial Black face so the font-family value written for that
            // font resolves on the client.
            writer.Write("@font-face {font-family: 'Arial Black'; src: local('Arial Black');}");
        }

        /// <summary>
        /// Write the style portion of the html
        /// </summary>
        /// <param name="outputPath"></param>
        public static void WritePageCssStyle(string outputPath)
        {
            // GetDirectoryName returns null for a root path, and then no directory is created. For
            // a bare file name it returns an empty string, and then no directory is created
            // either.
            string directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
            // FileMode.Create truncates any existing file. The using block disposes the writer,
            // which flushes the text and closes the stream, even when writing throws.
            using (StreamWriter cssWriter = new StreamWriter(new FileStream(outputPath, FileMode.Create)))
            {
                WritePageCssStyle(cssWriter);
            }
        }
    }
}
