/*
 * Shared declarations for turning OpenXML drawings from Word, Excel and PowerPoint packages into
 * writer output: enums and small structs that carry drawing, chart and VML state, string constants
 * for matching OpenXML local names and emitting writer tags, and the handler interfaces through
 * which a host document supplies colours, resources, hyperlinks and its own content. The file
 * declares no methods with bodies, so all behaviour comes from the types that implement these
 * interfaces.
 */
using RallaRen.DocumentConversion;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using System;
using System.Drawing;
using System.Xml;

namespace RallaRen
{
    internal enum ArcDirection
    {
        ClockWise,
        CounterClockWise
    }

    /// <summary>
    /// Describes one arc segment by the rectangle of its ellipse, the point where it ends and its
    /// sweep, with the turning direction held as a flag.
    /// </summary>
    public struct ArcToCommandInfo
    {
        public bool IsClockwise;
        public RectangleF BoundingBox;
        public PointF EndPoint;
        public double AngleLength;
    }

    public static class Constants
    {
        /// <summary>
        /// Local names of the DrawingML path commands that make up a custom geometry path, used to
        /// tell segment kinds apart.
        /// </summary>
        public static class FreeFromShapes
        {
            public const string MoveTo = "moveTo";

            public const string LineTo = "lnTo";

            public const string CurveTo = "cubicBezTo";

            public const string ArcTo = "arcTo";

            public const string Close = "close";
        }

        /// <summary>
        /// Local names only, without namespace prefixes, so a match by these strings ignores which
        /// namespace an element belongs to.
        /// </summary>
        public static class OpenXmlLocalNames
        {
            public const string NonVisualDrawingProperties = "cNvPr";

            public const string NonVisualShapeProperties = "nvSpPr";

            public const string NonVisualConnectorShapeProperties = "nvCxnSpPr";

            public const string NonVisualPictureProperties = "nvPicPr";

            public const string BlipFill = "blipFill";

            public const string CustomGeometry = "custGeom";

            public const string PresetGeometry = "prstGeom";

            public const string HasNoFill = "hasNoFill";

            public const string SolidFill = "solidFill";

            public const string Transform2D = "xfrm";

            public const string Outline = "ln";

            public const string ShapeProperties = "spPr";

            public const string FlipH = "flipH";

            public const string FlipV = "flipV";

            public const string Rotation = "rot";

            public const string GradientFill = "gradFill";

            public const string TextBody = "txBody";
        }

        public static class WriterAttributeTags
        {
            public const string Width = "width";

            public const string Height = "height";

            public const string Clip = "clip";

            public const string ClipPath = "clip-path";

            public const string flipX = "flipX";

            public const string flipY = "flipY";

            public const string Src = "src";
        }

        public static class WriterElementTags
        {
            public const string Drawing = "drawing";

            public const string Image = "img";

            public const string DrawingAttributes = "drawing-attributes";
        }
    }

    /// <summary>
    /// Pairs a double with a HasValue flag, as Nullable&lt;double&gt; does, and adds the
    /// RelativeValues reference (Page or Margin) the number is measured against.
    /// </summary>
    public struct DoubleWrap
    {
        public bool HasValue;

        public double Value;

        public RelativeValues RelativeTo;
    }

    internal enum DrawingMLShapeType
    {
        Custom,
        Preset,
        Unknown
    }

    internal enum DrawingType
    {
        Image,
        Shape,
        VMLImage,
        VMLShape
    }

    internal enum GraphicDataType
    {
        GraphicFrameChildren,
        DrawingElementBase,
        Unknown
    }

    /// <summary>
    /// Scale and Translation each keep separate X and Y components in a PointF.
    /// </summary>
    internal struct GroupProperties
    {
        public PointF Scale;

        public PointF Translation;
    }

    public enum HostDocumentContentType {
        DocX,
        XlsX,
        PptX
    }    

    public interface IDocumentResourceHandler
    {
        void AddHyperlink(string hyperlinkKey);
    }

    public interface IDocxResourceHandler : IDocumentResourceHandler
    {
        void AddFont(string xml);
    }

    /// <summary>
    /// Implemented per host format, so shared drawing code can reach host-specific colours,
    /// resources and hyperlinks through one contract.
    /// </summary>
    public interface IHostDocumentContentHandler
    {
        /// <summary>
        /// Writes the host's own content for the element through the given XmlWriter, placed within
        /// the given bounding box.
        /// </summary>
        void WriteHostDocumentContent(OpenXmlElement hostDocumentElement, XmlWriter pen, RectangleF boundingBox);

        ISchemeColorHandler SchemeColorHandler { get; }

        HostDocumentContentType DocumentType { get; }

        IDocumentResourceHandler ResourcesHandler { get; }

        bool UseNewGroupingLogic { get; }

        HyperlinkHandler HyperlinkHandler { get; set; }

        /// <summary>
        /// MainDocumentPart is the OpenXML SDK part type of a WordprocessingML package.
        /// </summary>
        MainDocumentPart GetDocumentPart();
    }

    public interface IPptxResourcesHandler : IDocumentResourceHandler
    {
        /// <summary>
        /// Both overloads return a string, which callers use as the picture's reference.
        /// </summary>
        string AddPicture(string xml);

        string AddPicture(string xml, string uri);

        string GetImgReference(string uri);

        void AddFont(string xml);

        /// <summary>
        /// Records, by slide number and graphic frame name, a frame whose content needs fallback
        /// processing.
        /// </summary>
        void AddFallbackProcessing(int slideNo, string graphicFrameName);

        SmartArtFallback SmartArtFallback { get; }
    }

    public interface ISchemeColorHandler
    {
        /// <summary>
        /// Resolves a theme colour slot, given as a DrawingML SchemeColorValues, to a concrete
        /// Color2Type.
        /// </summary>
        Color2Type GetColor(SchemeColorValues color);
    }

    public interface IXlsXResources : IDocumentResourceHandler
    {
        /// <summary>
        /// Three overloads let resources be extracted from a workbook part, a worksheet part, or
        /// both at once.
        /// </summary>
        void ExtractResources(WorkbookPart workbookPart, WorksheetPart worksheetPart);

        void ExtractResources(WorkbookPart workbookPart);

        void ExtractResources(WorksheetPart worksheetPart);

        IWorksheetResources WorksheetResources { get; }

        IWorkbookResources WorkbookResources { get; }
    }

    public enum LineType
    {
        MoveTo,
        LineTo,
        ArcTo,
        CubicBezierTo,
        QuadBezierTo,
        Close
    }

    public enum PositionType
    {
        Absolute,
        Inline
    }

    /// <summary>
    /// Each coordinate and size is a DoubleWrap, so every one can be absent and can be measured
    /// against the page or the margin on its own.
    /// </summary>
    public struct RelativeAnchor
    {
        public DoubleWrap X;

        public DoubleWrap Y;

        public DoubleWrap Width;

        public DoubleWrap Height;
    }

    public enum RelativeValues
    {
        Page,
        Margin
    }

    internal enum RootElementType
    {
        Anchor,
        Inline
    }

    /// <summary>
    /// Holds the name, relationship id and PresentationML placeholder used to identify a shape.
    /// </summary>
    internal struct ShapeIdentificator
    {
        public string name;

        public string refId;

        public PlaceholderShape placeHolder;
    }

    internal enum ShapeIdentificatorValues
    {
        Type,
        Index
    }

    public enum TextBoxPositionType
    {
        RelativeToPage,
        RelativeToMargin,
        Other
    }

    /// <summary>
    /// Combines CSS-style positions (Static to Fixed) with text wrapping styles (Square,
    /// TopAndBottom, Tight) in one list.
    /// </summary>
    public enum VMLShapeStylePosition
    {
        Static,
        Relative,
        Absolute,
        Fixed,
        Inline,
        Square,
        TopAndBottom,
        Tight
    }

    internal enum WordprocessingMLVmlType
    {
        VMLImage,
        VMLShape,
        Unknown
    }
}

namespace RallaRen.Charts
{
    internal enum ChartColorArea
    {
        Series,
        DataPoints,
        SeriesMarkers
    }

    internal enum ChartColorType
    {
        Fill,
        Stroke
    }

    internal enum ChartGroupingStyle
    {
        Standard,
        PercentStacked,
        Stacked,
        Clustered
    }

    internal enum ChartScatterStyle
    {
        None,
        LineMarker,
        Marker,
        Smooth,
        SmoothMarker
    }

    /// <summary>
    /// Unsupported is first, so default(ChartType) is Unsupported (0).
    /// </summary>
    public enum ChartType
    {
        Unsupported,
        AreaChart,
        BarChart,
        BubbleChart,
        ColumnChart,
        DoughnutChart,
        LineChart,
        PieChart,
        RadarChart,
        FilledRadarChart,
        ScatterChart,
        StockChart
    }
}

namespace RallaRen.VML
{
    public struct LineCapStyleInfo
    {
        public bool HasStartArrow;

        public bool HasEndArrow;
    }

    /// <summary>
    /// Explicit values give Top 0, Left 1, Bottom 2, Right 3, so adding 2 modulo 4 maps each side
    /// to its opposite: Left is 1 and 1 + 2 = 3 is Right.
    /// </summary>
    internal enum PointLocation
    {
        Top,
        Bottom = 2,
        Left = 1,
        Right = 3
    }

    public enum PredefinedShapeType
    {
        Rectangle,
        RoundRectangle,
        Oval,
        Line,
        Other
    }

    /// <summary>
    /// Matches VML formula equations, which apply an operation to a value v and two further
    /// operands P1 and P2 and produce one result.
    /// </summary>
    public delegate long VMLFormula(long v, long P1, long P2);

    internal enum VMLLineType
    {
        Line,
        BezierCurve,
        Ellipse,
        ArcTo
    }
}
