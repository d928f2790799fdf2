/*
 * Holds string constants for element names, attribute names, CSS properties and class names used
 * in generated markup; callers that use them share one spelling. Values often differ from the
 * constant names in case, hyphenation or suffix, so rely on each constant's value rather than
 * inferring it from its name. Two nested classes keep SVG element and attribute names apart from
 * the flat list.
 */
using System;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    internal static class SharedStrings
    {
        public const string A = "a";
        public const string Align = "align";
        public const string AllCaps = "allcaps";
        public const string AngleLength = "angle-length";
        public const string ArcDir = "arc-dir";
        public const string Arrow = "arrow";
        public const string Auto = "auto";
        public const string B = "b";
        public const string Background = "background";
        public const string BackgroundImage = "background-image";
        public const string BB = "bb";
        /// <summary>
        /// BBox and TSpan equal the class names the FitWidth script in ScriptWriter queries; that
        /// script pairs elements of the two classes by index, so changing either value here leaves
        /// the script's own literals out of step.
        /// </summary>
        public const string BBox = "BBox";
        public const string Black = "black";
        public const string Bottom = "bottom";
        public const string Bookmark = "bookmark";
        /// <summary>
        /// The four border width and colour keys equal the literal keys
        /// XmlWriterHelper.BorderInfoToString looks up, but that method does not read these
        /// constants, so changing a value here does not change what it reads.
        /// </summary>
        public const string BorderBottomColor = "border-bottom-color";
        public const string BorderBottomWidth = "border-bottom-width";
        public const string BorderLeftColor = "border-left-color";
        public const string BorderLeftWidth = "border-left-width";
        public const string BorderRightColor = "border-right-color";
        public const string BorderRightWidth = "border-right-width";
        public const string BorderTopColor = "border-top-color";
        public const string BorderTopWidth = "border-top-width";
        public const string BubbleSize = "bubble-size";
        /// <summary>
        /// Canvas, Chart, Container, Drawing, PageContent, Paragraph and the other constants whose
        /// values end in PG carry that suffix, e.g. Canvas is "canvasPG", and PageMarginPG
        /// ("pagemarginPG") is distinct from PageMargin ("page-margin").
        /// </summary>
        public const string Canvas = "canvasPG";
        public const string Capital = "capital";
        public const string CategoryAxisVisible = "category-axis-visible";
        public const string CategoryLabelsRotation = "category-labels-rotation";
        public const string CategoryAxisColor = "category-axis-color";
        public const string Cellpadding = "cellpadding";
        public const string Center = "center";
        public const string CenterX = "center-x";
        public const string CenterY = "center-y";
        public const string Chart = "chartPG";
        public const string Class = "class";
        public const string Clockwise = "clockwise";
        public const string Color = "color";
        public const string ColSpan = "colspan";
        public const string ColumnChart = "ColumnChart";
        /// <summary>
        /// ColumnCount's value is "numCol", unlike its hyphenated neighbours, and ColumnSpan is
        /// "columnspan" while ColSpan is the HTML "colspan".
        /// </summary>
        public const string ColumnCount = "numCol";
        public const string ColumnSpan = "columnspan";
        public const string Container = "containerPG";
        public const string ContainerRelative = "containerrelativePG";
        public const string Cp1X = "cp1-x";
        public const string Cp1Y = "cp1-y";
        public const string Cp2X = "cp2-x";
        public const string Cp2Y = "cp2-y";
        public const string Cx = "cx";
        public const string Cy = "cy";
        public const string D = "d";
        public const string DashArray = "dash-array";
        public const string Data = "data";
        public const string DataMarkers = "data-markers";
        /// <summary>
        /// Defs and Pattern hold the same element names SVGPattern.Write emits, though that method
        /// passes its own literals.
        /// </summary>
        public const string Defs = "defs";
        public const string Div = "div";
        public const string Drawing = "drawingPG";
        public const string DrawingAbsolute = "drawingabsolutePG";
        public const string Ellipse = "ellipse";
        public const string EndLineCapStyle = "end-line-cap-style";
        /// <summary>
        /// EndPoint ("EndPoint") and End_Point ("end-point") are different strings; StartPoint
        /// exists only in the Pascal-case form.
        /// </summary>
        public const string EndPoint = "EndPoint";
        public const string End_Point = "end-point";
        public const string EvenOdd = "evenodd";
        public const string Opacity = "opacity";
        public const string Fill = "fill";
        public const string FillOpacity = "fill-opacity";
        public const string FillRect = "fillRect";
        public const string FillRule = "fill-rule";
        public const string FlipH = "flip-h";
        public const string FlipV = "flip-v";
        /// <summary>
        /// FlipX/FlipY ("flipX", "flipY") and FlipH/FlipV ("flip-h", "flip-v") are separate
        /// spellings, not aliases.
        /// </summary>
        public const string FlipX = "flipX";
        public const string FlipY = "flipY";
        public const string Font = "font";
        public const string FontSize = "font-size";
        public const string FormatCode = "format-code";
        public const string Fx = "fx";
        public const string Fy = "fy";
        public const string G = "g";
        public const string Gradient = "gradient";
        public const string Grouping = "grouping";
        /// <summary>
        /// AxisId's value is just "axis".
        /// </summary>
        public const string AxisId = "axis";
        public const string Height = "height";
        /// <summary>
        /// Id equals the attribute name PptxPredefinedPatternLibrary.PatternByName matches patterns
        /// on.
        /// </summary>
        public const string Id = "id";
        public const string Img = "img";
        /// <summary>
        /// InputFormat carries a data- prefix, making it an HTML custom data attribute name.
        /// </summary>
        public const string InputFormat = "data-inputformat";
        public const string IsClosed = "is-closed";
        public const string IsFilled = "is-filled";
        public const string IsStroked = "is-stroked";
        public const string Left = "left";
        public const string LinearGradient = "linearGradient";
        /// <summary>
        /// The margin keys, PageMargin included, equal the literals
        /// XmlWriterHelper.MarginInfoToString reads; there "page-margin" is appended last, so its
        /// shorthand margin overrides the side margins written before it.
        /// </summary>
        public const string MarginBottom = "margin-bottom";
        public const string MarginLeft = "margin-left";
        public const string MarginRight = "margin-right";
        public const string MarginTop = "margin-top";
        public const string Marker = "marker";
        public const string MarkerEnd = "marker-end";
        public const string MarkerHeight = "markerHeight";
        public const string MarkerStart = "marker-start";
        public const string MarkerUnits = "markerUnits";
        public const string MarkerWidth = "markerWidth";
        public const string Middle = "middle";
        public const string Name = "name";
        public const string None = "none";
        public const string Offset = "offset";
        public const string Orient = "orient";
        public const string P = "p";
        public const string Padding = "padding";
        public const string PageContent = "pagecontentPG";
        public const string PageHeight = "page-height";
        public const string PageMargin = "page-margin";
        public const string PageMarginPG = "pagemarginPG";
        public const string PageWidth = "page-width";
        public const string Para = "para";
        public const string Paragraph = "paragraphPG";
        public const string Path = "path";
        public const string PlotAreaMargins = "plot-area-margins";
        public const string PreventClipping = "preventClipping";
        public const string R = "r";
        public const string RadialGradient = "radialGradient";
        public const string Radius = "radius";
        public const string Rect = "rect";
        public const string RoundRect = "round-rect";
        public const string RefX = "refX";
        public const string RefY = "refY";
        public const string Repeat = "repeat";
        public const string Rot = "rot";
        public const string RowSpan = "rowspan";
        public const string Rx = "rx";
        public const string Ry = "ry";
        public const string Scale = "scale";
        public const string ScaleX = "scaleX";
        public const string ScaleY = "scaleY";
        public const string ScatterStyle = "scatter-style";
        public const string Script = "script";
        public const string Series = "series";
        /// <summary>
        /// SmallCaps keeps Pascal case "SmallCaps" while AllCaps is lowercase "allcaps"; C# string
        /// equality is case-sensitive, so the exact casing matters.
        /// </summary>
        public const string SmallCaps = "SmallCaps";
        public const string Span = "span";
        public const string Src = "src";
        public const string StartLineCapStyle = "start-line-cap-style";
        public const string StartPoint = "StartPoint";
        public const string Stop = "stop";
        public const string StopColor = "stop-color";
        public const string StopOpacity = "stop-opacity";
        /// <summary>
        /// Stroke and StrokeWidth match the property names SVGPattern writes into each child's
        /// style string.
        /// </summary>
        public const string Stroke = "stroke";
        public const string Strike = "strike";
        /// <summary>
        /// StrokeDashArray ("stroke-dasharray") is the SVG property name; DashArray ("dash-array")
        /// is a separate hyphenated key.
        /// </summary>
        public const string StrokeDashArray = "stroke-dasharray";
        public const string StrokeOpacity = "stroke-opacity";
        public const string StrokeWidth = "stroke-width";
        public const string Style = "style";
        public const string SubPath = "sub-path";
        public const string Svg = "svg";
        public const string SvgPG = "svgPG";
        public const string Table = "table";
        public const string TablePG = "tablePG";
        public const string Td = "td";
        public const string TableCellPG = "tdPG";
        public const string TextAlign = "text-align";
        public const string Title = "title";
        public const string Top = "top";
        public const string Tr = "tr";
        public const string Transform = "transform";
        public const string True = "true";
        /// <summary>
        /// TSpan ("TSpan") and SvgElementNames.Tspan ("tspan") differ only in case and are not
        /// interchangeable: the first is the class name the FitWidth script queries, the second
        /// sits among SvgElementNames.
        /// </summary>
        public const string TSpan = "TSpan";
        public const string Type = "type";
        public const string Underline = "underline";
        public const string UseMinHeight = "use-min-height";
        public const string UseMinWidth = "use-min-width";
        public const string UserSpaceOnUse = "userSpaceOnUse";
        public const string UseTransform = "use-transform";
        public const string Value = "value";
        public const string Weight = "weight";
        public const string White = "white";
        /// <summary>
        /// Width and Height equal the keys XmlWriterHelper.DimensionsToString reads.
        /// </summary>
        public const string Width = "width";
        public const string Wrap = "wrap";
        public const string X = "x";
        public const string X1 = "x1";
        public const string X2 = "x2";
        public const string Y = "y";
        public const string Y1 = "y1";
        public const string Y2 = "y2";
        /// <summary>
        /// ZIndex is the hyphenated CSS form "z-index".
        /// </summary>
        public const string ZIndex = "z-index";
        /// <summary>
        /// Legend and label keys use camel case, e.g. "legendPosition", rather than hyphens.
        /// </summary>
        public const string LegendPosition = "legendPosition";
        public const string LegendBoundingBox = "legendBoundingBox";
        public const string LegendTextColor = "legendTextColor";
        public const string LabelPosition = "labelPosition";
        public const string LabelBackColor = "labelBackColor";
        public const string LabelTextColor = "labelTextColor";

        public const string AxisTitles = "axisTitles";
        /// <summary>
        /// AxisInfo is "AxisInfo" with a capital A, while the three keys below contain a dot and
        /// mixed case, e.g. "axisInfo.MinX".
        /// </summary>
        public const string AxisInfo = "AxisInfo";
        public const string AxisInfoMinX = "axisInfo.MinX";
        public const string AxisInfoMaxY = "axisInfo.MaxY";
        public const string AxisInfoMinY = "axisInfo.MinY";
        public const string AxisCrossingValues = "axisCrossingValues";
        public const string CategoryAxisTitle = "categoryAxisTitle";
        public const string GridlinesVisibility = "gridlinesVisibility";

        /// <summary>
        /// Members here are reached as SharedStrings.SvgElementNames.Text and similar, not directly
        /// on SharedStrings.
        /// </summary>
        public static class SvgElementNames
        {
            public const string Tspan = "tspan";
            public const string Text = "text";
            public const string TextPath = "textPath";
        }

        public static class SvgAttributeNames
        {
            /// <summary>
            /// Href is the bare name "href", with no namespace prefix.
            /// </summary>
            public const string Href = "href";
        }

        public const string ChartAreaBackground = "chartAreaBackground";
        public const string PlotAreaBackground = "plotAreaBackground";

        public const string Pattern = "pattern";
        public const string OutlineColor = "outlineColor";

        /// <summary>
        /// LabelVisible's value is the generic "visible", not a label-specific string.
        /// </summary>
        public const string LabelVisible = "visible";
        public const string Angle = "angle";
        /// <summary>
        /// HoleSize follows the hyphenated style, "hole-size", unlike the camel-case chart keys
        /// such as LegendPosition.
        /// </summary>
        public const string HoleSize = "hole-size";

    }
}
