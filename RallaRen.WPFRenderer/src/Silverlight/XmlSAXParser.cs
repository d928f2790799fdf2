/*
 * Turns a page described in XML into a tree of renderer objects attached to a FixedDocumentPage.
 * The XML can hold resources, page setup, text, paragraphs, tables, drawings and charts. Input is
 * either streamed through Parse, or first captured by ParseXml as a flat list of start, end and
 * text records and later replayed through Load; both routes end in OnStartElement, OnEndElement
 * and OnText. Those handlers share m_objStack, whose top is the parent of each new object and
 * which end tags pop. They also share a separate graphic-state stack, plus the stroke, fill and
 * gradient flags that send child elements to the shape on top. The page element must come before
 * content that uses m_pageObject, and the instance switches the thread to the invariant culture
 * until Dispose restores it.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Windows.Shapes;
using System.Windows.Documents;

using System.IO;
using System.Xml;
using System.Threading;
using System.Globalization;

using RallaRen.DocumentConversion.Output;
using RallaRen.Silverlight.Drawing;
using RallaRen.LayoutEngine;

namespace RallaRen.Silverlight
{
    #region XmlSAXParser

    /// <summary>
    /// Meant for one page per instance: the constructor changes the thread culture, and the stacks,
    /// element counter and text id counter are never reset. Create one instance per page and
    /// dispose it on the thread that created it.
    /// </summary>
    internal class XmlSAXParser : IDisposable
    {
        /// <summary>
        /// The count this is compared with grows once per end tag, not per start tag, so
        /// self-closing elements never add to it.
        /// </summary>
        private static readonly int MaximumNumberOfElements = 200000; // more than 200,000 elements in a page is considered a too complicated page.
        /// <summary>
        /// Used when font-size is missing or not positive; text in the default family is then
        /// further multiplied by DefaultFontSizeAdjust.
        /// </summary>
        private static readonly int DefaultTextSize = 13;
        /// <summary>
        /// Page size used when the page element has no page-width or page-height attribute.
        /// </summary>
        private static readonly double DefaultPageWidth = 816f;
        private static readonly double DefaultPageHeight = 1056f;
        /// <summary>
        /// Used for text whose font attribute is missing or names an unregistered key. Its family
        /// name also decides whether text gets the size adjustment, and it is the second entry in
        /// every non-default family list.
        /// </summary>
        private static readonly FontResource DefaultFont = new FontResource(LayoutInfo.DefaultFontName, false, false, 1854f, 2048, LayoutInfo.DefaultFontScale);
        /// <summary>
        /// Starts with a comma so it can be appended straight to a family name; WPF FontFamily
        /// treats a comma-separated name list as a fallback chain.
        /// </summary>
        private static readonly string FallBackFonts = ", Arial Unicode MS";
        
        /// <summary>
        /// Open element objects, innermost on top. Each start handler attaches its new object to
        /// Peek() and usually pushes it, and the matching end handler pops it. Elements that only
        /// modify the top (move-to, line-to, size, table-column, table-row, chart-data, annotation)
        /// are never pushed, and their end tags pop nothing.
        /// </summary>
        private Stack<UIElementObject> m_objStack;
        /// <summary>
        /// Nested graphic-state canvases. Only the outermost one is also on m_objStack; nested
        /// states and the clip states made by SetClipOnGraphicState live only here. While this
        /// stack is non-empty, text is attached to its top, and drawings holding images or paths
        /// are moved under it.
        /// </summary>
        private Stack<GraphicStateObject> m_graphicStatesStack;
        /// <summary>
        /// True when selective rendering includes the V6 option; Load then stops replaying early.
        /// </summary>
        private bool isHtmlV6
        {
            get { return this.m_renderingOptions.CheckSelectiveRenderModeOption(SelectivePageRenderModeOptions.IncludeV6); }
        }
        // Keep track of the opened graphic states for every drawing. We need to keep this in order to know how many graphic states we opened and
        // how many we should close.
        // Add a graphic state every time a new drawing is created. So, drawing i have their graphic states in [index_i, index_i+1). The next index
        // starts at the end of drawing i
        // When we close the drawing we have to close as many as [index_i, index_i+1) have.
        private List<int> m_openedGraphicStates = new List<int>();
        /// <summary>
        /// Tracks nesting of drawing z-index containers: a drawing start calls
        /// OnZIndexContainerStart with its optional z-index, a drawing end calls
        /// OnZIndexContainerEnd, and text registers with CurrentZIndex at the moment it starts.
        /// </summary>
        private readonly WPFRenderer.XmlZIndexTracker _zIndexTracker = new WPFRenderer.XmlZIndexTracker();

        /// <summary>
        /// Culture of the creating thread before the constructor switched it; Dispose writes it
        /// back.
        /// </summary>
        private CultureInfo prevCultureInfo;
        /// <summary>
        /// Created by the page element. Text, annotations, drawings and the streaming is-pre-ocr
        /// check all dereference it, so the page element must precede them.
        /// </summary>
        private PageObject m_pageObject;
        private FixedDocumentPage m_page;
        /// <summary>
        /// Line and column of the node currently being read. Only Parse updates it, so objects
        /// created during Load receive whatever position was stored last.
        /// </summary>
        private XmlPosition m_crtPos;
        /// <summary>
        /// Key-to-resource map filled by font-, image- and hyperlink-resource elements and read by
        /// text, page backgrounds, images and hyperlinks. A later definition with the same key
        /// overwrites the earlier one.
        /// </summary>
        private readonly ResourceMap m_resources;
        /// <summary>
        /// Consulted for HtmlOnly mode, which skips image resources, graphic states, drawings and
        /// charts. Also consulted for V6 preview, text-only opacity, and whether the element cap is
        /// enforced.
        /// </summary>
        private PageRenderingOptions m_renderingOptions;
        /// <summary>
        /// Set once a gradient brush has been created inside a fill; while it is set, gradient-stop
        /// and color children edit that brush instead of replacing the fill.
        /// </summary>
        private bool m_isGradient;
        /// <summary>
        /// Next id handed to a Text object; starts at 0 and increases by one per text element
        /// across the whole instance.
        /// </summary>
        private int m_textId;
        /// <summary>
        /// Number of end tags seen so far, checked against MaximumNumberOfElements.
        /// </summary>
        private int m_elementCount;
        /// <summary>
        /// PDF Path flags
        /// </summary>
        private bool m_inStroke;
        /// <summary>
        /// While either flag is set, every start element is routed to ExtractDrawingInfo and
        /// applied to the shape on top of m_objStack instead of creating objects; the stroke and
        /// fill end tags clear them.
        /// </summary>
        private bool m_inFill;
        /// <summary>
        /// Last rect, oval or round-rect created; the same object is also pushed on m_objStack.
        /// </summary>
        private ShapeBase m_drawing;
        private List<KeyValuePair<long, ShapeBase>> m_drawingsMap;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="page">Target to draw on</param>
        /// <param name="resources">Resource infos</param>
        /// <param name="renderingOptions">Page rendering options.</param>
        public XmlSAXParser(FixedDocumentPage page, ResourceMap resources, PageRenderingOptions renderingOptions)
        {
            prevCultureInfo = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            m_objStack = new Stack<UIElementObject>();
            m_graphicStatesStack = new Stack<GraphicStateObject>();
            m_resources = resources;
            m_page = page;
            m_renderingOptions = renderingOptions;
            this.m_drawingsMap = new List<KeyValuePair<long, ShapeBase>>();
        }

        /// <summary>
        /// Null until a page element has been processed.
        /// </summary>
        public PageObject PageObject
        {
            get { return m_pageObject; } 
        }

        #region Parse
        public void Parse(Stream stm, FixedDocumentPageInfo pgInfo)
        {
            // Builds a reader with default settings and hands it to the streaming overload.
            XmlReader reader = XmlReader.Create(stm);
            this.Parse(reader, pgInfo);
        }

        /// <summary>
        /// Streams the document straight into the handlers. Each element start gathers its
        /// attributes, records page-level facts through SetupPageInfo, then calls OnStartElement.
        /// Self-closing elements get an immediate OnEndElement, because XmlReader reports no
        /// EndElement node for them. Text and significant whitespace go to OnText; comments and
        /// other node kinds are ignored.
        /// </summary>
        public void Parse(XmlReader reader, FixedDocumentPageInfo pgInfo)
        {
            // After the final Read returns false the node type is None, so the last pass falls
            // through the switch without effect.
            while (!reader.EOF)
            {
                reader.Read();

                // Requires a reader that implements IXmlLineInfo; otherwise lineInfo is null and
                // reading its properties throws.
                var lineInfo = reader as IXmlLineInfo;
                this.m_crtPos = new XmlPosition
                {
                    LineNumber = lineInfo.LineNumber,
                    LinePosition = lineInfo.LinePosition
                };

                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        bool isEmptyElement = reader.IsEmptyElement;
                        var name = reader.LocalName;
                        // Only this streaming path marks the page object; when ParseXml and Load
                        // are used, the is-pre-ocr element is recorded in pgInfo alone.
                        if (name == "is-pre-ocr")
                        {
                            m_pageObject.IsPreOCR = true;
                        }
                        Dictionary<string, string> attr = new Dictionary<string, string>();
                        if (reader.HasAttributes)
                        {
                            // MoveToNextAttribute leaves the reader on an attribute, but
                            // IsEmptyElement and LocalName were captured beforehand, so the later
                            // checks are unaffected. Name is the qualified name, so a prefixed
                            // attribute is keyed with its prefix.
                            while (reader.MoveToNextAttribute())
                            {
                                attr[reader.Name] = reader.Value;
                            }
                        }
                        SetupPageInfo(pgInfo, name, attr);

                        this.OnStartElement(name, attr);
                        if (isEmptyElement)
                        {
                            this.OnEndElement(name);
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            // Only real end tags count; self-closing elements closed above never
                            // increase the counter.
                            m_elementCount++;
                            this.OnEndElement(reader.Name);
                        }

                        // With CheckMaxElements on, the 200,001st end tag throws after its element
                        // has already been closed. pgInfo, when supplied, is marked first so the
                        // caller can tell why parsing stopped.
                        if (this.m_elementCount >
                            XmlSAXParser.MaximumNumberOfElements &&
                            this.m_renderingOptions.CheckMaxElements)
                        {
                            if (pgInfo != null)
                            {
                                pgInfo.MaxElementNumberReached = true;
                            }
                            throw new MaxElementsReachedException();
                        }
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.SignificantWhitespace:
                        this.OnText(reader.Value);
                        break;
                }//switch
            }//while
        }//Parse
        #endregion

        /// <summary>
        /// Constructs a FixedXmlElement tree from the input XmlReader object.
        /// </summary>
        /// <param name="reader">XmlReader object to read from. XmlReader must be initialized.</param>
        /// <param name="pgInfo">A FixedDocumentPageInfo object that wil be populated by the method. Can be null.</param>
        /// <returns>A tree of FixedXmlElement objects.</returns>
        public List<FixedXmlElement> ParseXml(XmlReader reader, FixedDocumentPageInfo pgInfo)
        {
            // Flat records in document order. Load replays them into the same handlers, so
            // capturing and building can happen at different times.
            var result = new List<FixedXmlElement>();

            while (!reader.EOF)
            {
                reader.Read();

                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        bool isEmptyElement = reader.IsEmptyElement;
                        var name = reader.LocalName;
                        Dictionary<string, string> attr = new Dictionary<string, string>();
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                attr[reader.Name] = reader.Value;
                            }
                        }
                        SetupPageInfo(pgInfo, name, attr);
                        result.Add(new FixedXmlElement(FixedXmlElement.Type.Start, name, attr));

                        if (isEmptyElement)
                        {
                            // A self-closing element gets an End record right after its Start,
                            // carrying the same attributes, so Load sees a balanced pair.
                            result.Add(new FixedXmlElement(FixedXmlElement.Type.End, name, attr));
                        }
                        break;

                    case XmlNodeType.EndElement:
                        // empty elements get regruped to start parent element
                        result.Add(new FixedXmlElement(FixedXmlElement.Type.End, reader.Name, null));
                        m_elementCount++;

                        // Unlike Parse, the exception carries the records collected so far,
                        // including the end tag that crossed the limit.
                        if (this.m_elementCount >
                            XmlSAXParser.MaximumNumberOfElements &&
                            this.m_renderingOptions.CheckMaxElements)
                        {
                            if (pgInfo != null)
                            {
                                pgInfo.MaxElementNumberReached = true;
                            }
                            throw new MaxElementsReachedException(result);
                        }
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.SignificantWhitespace:
                        // Text records use the fixed local name textcontent; only their text
                        // reaches OnText during Load.
                        result.Add(new FixedXmlElement(FixedXmlElement.Type.Text, "textcontent", reader.Value, null));
                        break;
                }//switch
            }//while

            return result;
        }

        /// <summary>
        /// Collects page-level facts from each start element. Every call adds one to
        /// TotalElementCount. Page attributes set input format, min-width/height and z-index use; a
        /// clip-path="true" attribute on any element sets HasClipPaths; an is-pre-ocr element sets
        /// IsPreOCR. When pgInfo is null, a local instance is filled instead, and the caller sees
        /// none of it.
        /// </summary>
        private void SetupPageInfo(FixedDocumentPageInfo pgInfo, string localName, Dictionary<string, string> attributes)
        {
            if (pgInfo == null)
            {
                pgInfo = new FixedDocumentPageInfo();
            }
            if (pgInfo != null)
            {
                pgInfo.TotalElementCount++;
                if (localName == "page")
                { 
                    // these 3 attributes are available only for the 'page' element
                    if (attributes.ContainsKey("file-type"))
                    {
                        // Builds a placeholder file name so the provider can map by extension:
                        // file-type="PDF" becomes "x.pdf".
                        pgInfo.InputFormat = DocumentConversion.InputFormatProvider.FromFileName("x." + attributes["file-type"].ToLower());
                    }

                    // Both min-size flags are compared case-insensitively ("TRUE" works), while
                    // z-index and clip-path below require exactly lowercase "true".
                    if (attributes.ContainsKey("use-min-width") && attributes["use-min-width"].ToLower() == "true")
                    {
                        pgInfo.UseMinWidth = true;
                    }

                    if (attributes.ContainsKey("use-min-height") && attributes["use-min-height"].ToLower() == "true")
                    {
                        pgInfo.UseMinHeight = true;
                    }

                    //z-index attribute
                    if (attributes.ContainsKey("z-index") && attributes["z-index"] == "true")
                    {
                        pgInfo.HasZIndex = true;
                    }
                }

                if (attributes.ContainsKey("clip-path") && attributes["clip-path"] == "true")
                {
                    pgInfo.HasClipPaths = true;
                }

                if (localName == "is-pre-ocr")
                {
                    pgInfo.IsPreOCR = true;
                }
            }
        }
        /// <summary>
        /// Replays ParseXml records into OnStartElement, OnEndElement and OnText in order. In HTML
        /// V6 mode the replay is cut short: the first drawing record sets previewEnded and is
        /// processed. After that, any start of para, drawing, container or img, or any further
        /// drawing record, including that drawing's own end tag, ends the load. Example: page,
        /// para, text, drawing-start, path, drawing-end stops before drawing-end, leaving the
        /// drawing open.
        /// </summary>
        public void Load(List<FixedXmlElement> elements, FixedDocumentPageInfo pgInfo)
        {
            bool previewEnded = false;

            foreach (FixedXmlElement e in elements)
            {
                //
                // If it is in HTML V6 Preview mode, we send tags to parser only until the first <para> element
                //
                if (this.isHtmlV6)
                {
                    if (((e.LocalName == "para" || e.LocalName == "drawing" || e.LocalName == "container" || e.LocalName == "img") &&
                        e.ElementType == FixedXmlElement.Type.Start) && previewEnded)
                    {
                        return;
                    }
                    else if (e.LocalName == "drawing")
                    {
                        if (previewEnded) return;
                        previewEnded = true;
                    }
                }

                switch (e.ElementType)
                {
                    case FixedXmlElement.Type.Start:
                        this.OnStartElement(e.LocalName, e.Attributes);
                        break;
                    case FixedXmlElement.Type.End:
                        OnEndElement(e.LocalName);
                        break;
                    case FixedXmlElement.Type.Text:
                        this.OnText(e.Text);
                        break;
                }
            }
        }

        /// <summary>
        /// Clips the page to its own bounds with a closed four-corner PathGeometry from (0,0) to
        /// (width,0), (width,height) and (0,height), sized from PageObject, so the page element
        /// must have been processed first.
        /// </summary>
        void SetLayoutRootClip()
        {
            Rect r = new Rect(0, 0, this.PageObject.PageWidth, this.PageObject.PageHeight);
            PathFigure f = new PathFigure();
            f.IsClosed = true;
            f.StartPoint = new Point(r.X, r.Y);
            LineSegment t1 = new LineSegment();
            LineSegment t2 = new LineSegment();
            LineSegment t3 = new LineSegment();
            t1.Point = new Point(r.Right, r.Top);
            t2.Point = new Point(r.Right, r.Bottom);
            t3.Point = new Point(r.Left, r.Bottom);
            PathSegmentCollection segs = new PathSegmentCollection();
            segs.Add(t1);
            segs.Add(t2);
            segs.Add(t3);
            f.Segments = segs;
            PathFigureCollection col = new PathFigureCollection();
            col.Add(f);
            PathGeometry g = new PathGeometry();
            g.Figures = col;
            m_page.Clip = g;
        }

        #region START-ELEM
        /// <summary>
        /// Callback function that handles wrapping up the element
        /// </summary>
        private void OnStartElement(string elementName, Dictionary<string, string> attributes)
        {
            // Names are matched exactly and are case-sensitive. Names not listed here go to
            // OnStartDrawingElement, and the ones it does not handle go on to OnStartChartElement,
            // so each tag passes through the three handlers until one claims it.
            switch (elementName)
            {
                #region Resource
                case "font-resource":
                    {
                        string key = string.Empty;
                        string font = string.Empty;
                        bool bold = false;
                        bool italic = false;
                        double ascent = 0f;
                        int emSquare = 0;
                        double scaleX = 1f;
                        string original_name = string.Empty;

                        // A font resource without a key is dropped; the return also skips the rest
                        // of this handler.
                        if (!attributes.ContainsKey("key"))
                            return;

                        key = attributes["key"];
                        if (attributes.ContainsKey("font-family"))
                        {
                            font = attributes["font-family"];
                        }
                        else
                        {
                            font = DefaultFont.FamilyName;
                        }

                        if ((attributes.ContainsKey("font-weight")) && (attributes["font-weight"] == "bold"))
                            bold = true;
                        if ((attributes.ContainsKey("font-style")) && (attributes["font-style"] == "italic"))
                            italic = true;
                        // ascent and emSquare stay 0 when absent. emSquare uses Convert.ToInt16,
                        // so values outside -32768 to 32767 throw OverflowException.
                        if (attributes.ContainsKey("font-ascent"))
                            ascent = Convert.ToDouble(attributes["font-ascent"]);
                        if (attributes.ContainsKey("font-emSquare"))
                            emSquare = Convert.ToInt16(attributes["font-emSquare"]);
                        if (attributes.ContainsKey("x-scale"))
                            scaleX = Convert.ToDouble(attributes["x-scale"]);
                        // When both x-scale and scaleX are present, scaleX wins because it is read
                        // second.
                        if (attributes.ContainsKey("scaleX"))
                            scaleX = Convert.ToDouble(attributes["scaleX"]);
                        if (attributes.ContainsKey("original-name"))
                            original_name = attributes["original-name"];

                        m_resources[key] = new FontResource(font, bold, italic, ascent, emSquare, scaleX, original_name);
                    }
                    break;
                case "image-resource":
                    // In HtmlOnly mode image resources are never registered, so later lookups by
                    // their keys miss.
                    if (this.m_renderingOptions.PageRenderMode == PageRenderMode.HtmlOnly)
                        break;
                    {
                        string key = string.Empty;
                        string src = string.Empty;

                        if (attributes.ContainsKey("key"))
                            key = attributes["key"];
                        if (attributes.ContainsKey("src"))
                            src = attributes["src"];

                        m_resources[key] = new ImageResource(src);
                    }
                    break;
                case "hyperlink-resource":
                    {
                        string key = string.Empty;
                        string val = string.Empty;
                        string target = string.Empty;

                        if (attributes.ContainsKey("key"))
                            key = attributes["key"];
                        if (attributes.ContainsKey("val"))
                            val = attributes["val"];
                        if (attributes.ContainsKey("target"))
                            target = attributes["target"];

                        // Hyperlinks without a key are skipped, so text or drawings whose href
                        // names them get no link.
                        if (string.IsNullOrEmpty(key))
                            break;
                        m_resources[key] = new HyperlinkResource(val, target);
                    }
                    break;
                #endregion

                #region Page
                case "page":
                    {
                        // Unspecified size falls back to the default page size. Each side margin
                        // falls back to page-margin, and page-margin itself to 0. Example:
                        // page-margin="20" margin-left="5" gives a left margin of 5 and right, top
                        // and bottom margins of 20.
                        double pageHeight = XmlSAXParser.DefaultPageHeight;
                        double pageWidth = XmlSAXParser.DefaultPageWidth;
                        double pageMargin = 0f;

                        double marginLeft = 0f, marginRight = 0, marginTop = 0f, marginBottom = 0f;
                        bool useMinWidth = false, useMinHeight = false, hasZIndex = false;
                        Brush background = null;

                        if (attributes.ContainsKey("page-height"))
                            pageHeight = Convert.ToDouble(attributes["page-height"]);
                        if (attributes.ContainsKey("page-width"))
                            pageWidth = Convert.ToDouble(attributes["page-width"]);
                        if (attributes.ContainsKey("page-margin"))
                            pageMargin = Convert.ToDouble(attributes["page-margin"]);
                        if (attributes.ContainsKey("margin-left"))
                            marginLeft = Convert.ToDouble(attributes["margin-left"]);
                        else
                            marginLeft = pageMargin;
                        if (attributes.ContainsKey("margin-right"))
                            marginRight = Convert.ToDouble(attributes["margin-right"]);
                        else
                            marginRight = pageMargin;
                        if (attributes.ContainsKey("margin-top"))
                            marginTop = Convert.ToDouble(attributes["margin-top"]);
                        else
                            marginTop = pageMargin;
                        if (attributes.ContainsKey("margin-bottom"))
                            marginBottom = Convert.ToDouble(attributes["margin-bottom"]);
                        else
                            marginBottom = pageMargin;
                        // Convert.ToBoolean accepts "true" or "false" in any letter case and
                        // throws on anything else, unlike the lenient check in SetupPageInfo.
                        if (attributes.ContainsKey("use-min-width"))
                            useMinWidth = Convert.ToBoolean(attributes["use-min-width"]);
                        if (attributes.ContainsKey("use-min-height"))
                            useMinHeight = Convert.ToBoolean(attributes["use-min-height"]);

                        //Z-index
                        if (attributes.ContainsKey("z-index") && attributes["z-index"] == "true")
                        {
                            hasZIndex = true;
                        }

                        //Offsets, used for chart conversion.
                        var offsetX = 0d;
                        var offsetY = 0d;
                        if (attributes.ContainsKey("offset-x"))
                            offsetX = Convert.ToDouble(attributes["offset-x"]);
                        if (attributes.ContainsKey("offset-y"))
                            offsetY = Convert.ToDouble(attributes["offset-y"]);

                        var rotation = RotateMode.None;
                        // Only exactly 90, 180 and 270 map to a rotation; any other integer, such
                        // as -90 or 360, leaves None, and a non-integer value throws.
                        if (attributes.ContainsKey("rotate"))
                        {
                            var angle = Convert.ToInt32(attributes["rotate"]);
                            if (angle == 90)
                                rotation = RotateMode.Clockwise;
                            if (angle == 270)
                                rotation = RotateMode.CounterClockwise;
                            if (angle == 180)
                                rotation = RotateMode.UpsideDown;
                        }

                        // The background is skipped entirely in V6 mode. A background-image names
                        // an image resource whose Src holds base64 image bytes. If any step
                        // throws, for example for a non-image resource or invalid base64, the
                        // plain background color is used instead when one is given.
                        if (!this.m_renderingOptions.CheckSelectiveRenderModeOption(SelectivePageRenderModeOptions.IncludeV6))
                        {
                            if (attributes.ContainsKey("background-image"))
                            {
                                try
                                {
                                    var src = ((ImageResource)m_resources[attributes["background-image"]]).Src;

                                    ImageBrush brush = new ImageBrush();
                                    byte[] stream = System.Convert.FromBase64String(src);
                                    BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                                    // BeginInit and EndInit bracket the property set so the
                                    // BitmapImage decodes from StreamSource when EndInit runs.
                                    image.BeginInit();
                                    image.StreamSource = new System.IO.MemoryStream(stream);
                                    image.EndInit();
                                    brush.ImageSource = image;

                                    background = brush;
                                }
                                catch (Exception)
                                {
                                    if (attributes.ContainsKey("background"))
                                    {
                                        background = ColorHelper.GetBrushFromColorString(attributes["background"]);
                                    }
                                }
                            }
                            else if (attributes.ContainsKey("background"))
                            {
                                background = ColorHelper.GetBrushFromColorString(attributes["background"]);
                            }
                        }

                        m_pageObject = new PageObject(m_page, pageWidth, pageHeight, offsetX, offsetY,
                                                        pageMargin, marginLeft, marginRight, marginTop, marginBottom,
                                                        useMinWidth, useMinHeight, rotation);

                        //Add the resource keys to the page object
                        foreach (string k in m_resources.Keys)
                        {
                            m_pageObject.ResourceKeys.Add(k);
                        }
                        m_pageObject.UseZIndex = hasZIndex;

                        if (background != null)
                            m_pageObject.Background = background;

                        // Only exact lowercase values are mapped; any other value leaves FileType
                        // at its default.
                        if (attributes.ContainsKey("file-type"))
                        {
                            if (attributes["file-type"] == "pdf")
                                m_pageObject.FileType = FileType.PdfFile;
                            if (attributes["file-type"] == "ppt")
                                m_pageObject.FileType = FileType.PptFile;
                            if (attributes["file-type"] == "pptx")
                                m_pageObject.FileType = FileType.PptxFile;
                            if (attributes["file-type"] == "xls")
                                m_pageObject.FileType = FileType.XlsFile;
                            if (attributes["file-type"] == "xlsx")
                                m_pageObject.FileType = FileType.XlsxFile;
                        }

                        if (attributes.ContainsKey("text-retrieval-strategy"))
                        {
                            m_pageObject.TextRetrievalStrategy = attributes["text-retrieval-strategy"];
                        }

                        // The page becomes the root of m_objStack; later content attaches below it
                        // until its end tag pops it.
                        m_objStack.Push(m_pageObject);                        
                    }
                    break;
                #endregion

                #region Text
                // Builds a TextBlock positioned by a render transform and wraps it in a Text
                // object. The object is attached to the open graphic state if there is one,
                // otherwise to the stack top. It is pushed so OnText can fill in the string, and
                // registered as selectable with a sequential id and the current z-index.
                case "text":
                    {
                        double leftX = 0f, bottomY = 0f, textSize = XmlSAXParser.DefaultTextSize;
                        string fontID = null;
                        bool isUnderlined = false;

                        //Brushes
                        SolidColorBrush backgroundBrush = null;
                        SolidColorBrush foregroundBrush = null;

                        if (attributes.ContainsKey("x"))
                        {
                            leftX = Convert.ToDouble(attributes["x"]);
                        }

                        if (attributes.ContainsKey("y"))
                        {
                            bottomY = Convert.ToDouble(attributes["y"]);
                        }

                        if (attributes.ContainsKey("font-size"))
                        {
                            var fs = Convert.ToDouble(attributes["font-size"]);
                            // Zero or negative sizes are ignored and the default of 13 stays.
                            if(fs > 0)
                            {
                                textSize = fs;
                            }
                        }

                        FontResource fontObj;
                        if (attributes.ContainsKey("font"))
                        {
                            fontID = attributes["font"];
                            // An unknown font key falls back to the default font; the cast assumes
                            // any resource under that key is a font.
                            if (m_resources.ContainsKey(fontID))
                                fontObj = (FontResource)m_resources[fontID];
                            else
                                fontObj = DefaultFont;
                        }
                        else
                        {
                            fontObj = DefaultFont;
                        }

                        bool isBold = fontObj.IsBold;                        
                        bool isItalic = fontObj.IsItalic;

                        if (attributes.ContainsKey("underline") && attributes["underline"].ToLower() != "none")
                        {
                            isUnderlined = true;
                        }

                        FontFamily font = null;
                        // Default or unnamed families get the default family plus the fallback
                        // list, and their size is multiplied by DefaultFontSizeAdjust. Other
                        // families are tried first, then the default family, then the fallback
                        // list, with no size change.
                        if (fontObj.FamilyName == DefaultFont.FamilyName || string.IsNullOrEmpty(fontObj.FamilyName))
                        {
                            font = new FontFamily(DefaultFont.FamilyName + XmlSAXParser.FallBackFonts);
                            textSize *= LayoutInfo.DefaultFontSizeAdjust;
                        }
                        else
                        {
                            font = new FontFamily(fontObj.FamilyName + ", " + DefaultFont.FamilyName + XmlSAXParser.FallBackFonts);
                        }

                        MatrixTransform parentTransform;

                        if (attributes.ContainsKey("transform"))
                        {
                            parentTransform = XmlSAXParser.ParseTransformAttribute(attributes["transform"]);
                        }
                        else
                        {
                            parentTransform = new MatrixTransform();
                        }

                        // The anchor (x, y) is mapped through the transform and the result
                        // replaces the matrix offset, so the linear part is kept and the text sits
                        // at the transformed point. Example: transform (2,0,0,2,10,0) with x=5,
                        // y=7 gives point (20,14) and matrix (2,0,0,2,20,14); with no transform,
                        // the identity just gets offset (5,7).
                        Point pLeftBottom = parentTransform.Transform(new Point(leftX, bottomY));
                        parentTransform.Matrix = new Matrix(parentTransform.Matrix.M11, parentTransform.Matrix.M12, parentTransform.Matrix.M21, parentTransform.Matrix.M22,
                                                                pLeftBottom.X, pLeftBottom.Y);

                        if (attributes.ContainsKey("background"))
                        {
                            backgroundBrush = ColorHelper.GetBrushFromColorString(attributes["background"]);
                        }

                        // Called before the text is pushed, so the stack top is still its parent;
                        // the automatic color searches from there outward.
                        SetForegroundBrush(attributes, backgroundBrush, ref foregroundBrush);

                        // System.Windows.Controls.TextBlock is wrapped by Text object to provide extra info at runtime.
                        TextBlock tb = new TextBlock();

                        //Setting visibility to hidden because we extract the text for every page.
                        if (this.m_renderingOptions.CheckSelectiveRenderModeOption(SelectivePageRenderModeOptions.OnlyIncludeText))
                        {
                            tb.Opacity = 0;
                        }

                        tb.FontSize = textSize;
                        if (isItalic)
                            tb.FontStyle = FontStyles.Italic;
                        if (isBold)
                            tb.FontWeight = FontWeights.Bold;
                        if (isUnderlined)
                            tb.TextDecorations = TextDecorations.Underline;
                        tb.FontFamily = font;

                        tb.RenderTransform = parentTransform;
                        // A background brush is drawn on a separate Canvas that shares the text's
                        // transform; OnText later sizes it to the measured text.
                        Canvas canvasWithBackground = null;

                        if (backgroundBrush != null) 
                        {
                            canvasWithBackground = new Canvas();
                            canvasWithBackground.Background = backgroundBrush;
                            canvasWithBackground.RenderTransform = parentTransform;
                        }

                        ScaleTransform scaleTransform = new ScaleTransform();
                        scaleTransform.ScaleX = fontObj.ScaleX;
                        float letterSpacing = 0f;
                        if (attributes.ContainsKey("letter-spacing"))
                            letterSpacing = Convert.ToSingle(attributes["letter-spacing"]);
                        // Letter spacing is 0 when absent; the value is read with
                        // Convert.ToSingle.
                        Text text = new Text(tb, canvasWithBackground, scaleTransform, letterSpacing);
                        
                        text.Attributes = attributes;
                        text.XmlPosition.Start = this.m_crtPos;
                        text.XmlPosition.Name = elementName;
                        text.XmlPosition.IsValid = true;

                        // Inside a graphic state the text becomes a child of the innermost state
                        // rather than of the stack top, but it is still pushed on m_objStack so
                        // its end tag pops it.
                        if (m_graphicStatesStack.Count == 0)
                        {
                            m_objStack.Peek().AddChildren(text);
                            m_objStack.Push(text);
                        }//if
                        else
                        {
                            m_graphicStatesStack.Peek().AddChildren(text);
                            m_objStack.Push(text);
                        }//else

                        // Assigned after attachment; it stays null when no explicit color was
                        // given and SetForegroundBrush found no usable background.
                        tb.Foreground = foregroundBrush;
                        ProcessHyperlinkInfo(attributes, text);

                        ((ISelectable)text).Id = m_textId; m_textId++;

                        // Requires the page element to have been processed, because registration
                        // goes through m_pageObject.
                        m_pageObject.RegisterSelectableElement(text, this._zIndexTracker.CurrentZIndex);                        
                    }
                    break;
                #endregion

                #region Annotation
                case "annotation":
                    {
                        // Only lineBreak annotations do anything, and only once at least one
                        // selectable element exists. The most recent one, if it is a TextBlock,
                        // gets LineBreakAfter through the Text stored in its Tag. The annotation
                        // object is attached but not pushed, which matches its no-op end handler.
                        if (!attributes.ContainsKey("type") || attributes["type"] != "lineBreak" || m_pageObject.SelectableElements.Count == 0)
                            break;
                        TextBlock tb = m_pageObject.SelectableElements[m_pageObject.SelectableElements.Count - 1] as TextBlock;
                        if (tb != null)
                        {
                            ((Text)((SelectableElementInfo)tb.Tag).GeneratingObject).LineBreakAfter = true;
                        }

                        AnnotationObject annotation = new AnnotationObject(AnnotationType.LineBreak);
                        m_objStack.Peek().AddChildren(annotation);
                    }
                    break;
                #endregion

                #region Para
                case "para":
                    {
                        Paragraph paragraph = new Paragraph();
                        paragraph.ExtractProperties(attributes);
                        paragraph.ApplyProperties();
                        m_objStack.Peek().AddChildren(paragraph);
                        // Paragraphs are pushed so their children attach inside them; the shared
                        // end-handler list pops them.
                        m_objStack.Push(paragraph);
                    }
                    break;
                #endregion

                #region Bookmark
                case "bookmark":
                    {
                        BookmarkObject bookmark = new BookmarkObject();
                        bookmark.ExtractProperties(attributes);
                        m_objStack.Peek().AddChildren(bookmark);
                        m_objStack.Push(bookmark);
                    }
                    break;
                #endregion

                #region Canvas
                case "canvas":
                    {
                        // Missing width, height or margin-left default to 0.
                        double width = 0f, height = 0f, marginLeft = 0f;

                        if (attributes.ContainsKey("width"))
                            width = Convert.ToDouble(attributes["width"]);
                        if (attributes.ContainsKey("height"))
                            height = Convert.ToDouble(attributes["height"]);
                        if (attributes.ContainsKey("margin-left"))
                            marginLeft = Convert.ToDouble(attributes["margin-left"]);

                        CanvasObject canvas = new CanvasObject(width, height, marginLeft);
                        m_objStack.Peek().AddChildren(canvas);
                        m_objStack.Push(canvas);
                    }
                    break;
                #endregion

                #region Container
                case "container":
                    {
                        var container = new ContainerObject();
                        container.ExtractProperties(attributes);
                        m_objStack.Peek().AddChildren(container);
                        m_objStack.Push(container);
                    }
                    break;
                #endregion

                #region Table
                // Requires a Table on top of the stack. HasHeader must be set here, before body
                // and footer are created, because both read it when they are built. Each section
                // receives the column widths gathered from the table-column elements seen so far.
                case "table-header":
                    {
                        TableHeader tableHeader = new TableHeader();
                        (m_objStack.Peek() as Table).HasHeader = true;
                        tableHeader.AddTableColumns((m_objStack.Peek() as Table).GetColumnWidth());
                        m_objStack.Peek().AddChildren(tableHeader);
                        m_objStack.Push(tableHeader);
                    }
                    break;
                case "table-body":
                    {
                        TableBody tableBody = new TableBody((m_objStack.Peek() as Table).HasHeader);
                        tableBody.AddTableColumns((m_objStack.Peek() as Table).GetColumnWidth());
                        m_objStack.Peek().AddChildren(tableBody);
                        m_objStack.Push(tableBody);
                    }
                    break;
                case "table-footer":
                    {
                        TableFooter tableFooter = new TableFooter((m_objStack.Peek() as Table).HasHeader);
                        tableFooter.AddTableColumns((m_objStack.Peek() as Table).GetColumnWidth());
                        m_objStack.Peek().AddChildren(tableFooter);
                        m_objStack.Push(tableFooter);
                    }

                    break;
                case "table":
                    {
                        bool hasAllBorders = false;
                        if (attributes.ContainsKey("all-borders") && attributes["all-borders"] == "1")
                            hasAllBorders = true;

                        Table table = new Table(hasAllBorders);
                        m_objStack.Peek().AddChildren(table);

                        table.XmlPosition.Start = this.m_crtPos;
                        table.XmlPosition.Name = elementName;
                        table.XmlPosition.IsValid = true;
                        table.ExtractProperties(attributes);
                        table.ApplyProperties();

                        m_objStack.Push(table);
                    }
                    break;
                case "table-column":
                    {
                        // Columns without a width are ignored. repeat adds the same width that
                        // many times (width="50" repeat="3" adds 50 three times), and a repeat of
                        // zero or less adds none. The column is not pushed.
                        if (attributes.ContainsKey("width"))
                        {
                            double columnWidth = Convert.ToDouble(attributes["width"]);

                            if (attributes.ContainsKey("repeat"))
                            {
                                int repeat = Convert.ToInt32(attributes["repeat"]);

                                for (int i = 0; i < repeat; i++)
                                {
                                    (m_objStack.Peek() as Table).AddColumnWidth(columnWidth);
                                }
                            }
                            else
                            {
                                (m_objStack.Peek() as Table).AddColumnWidth(columnWidth);
                            }
                        }
                    }
                    break;
                case "table-row":
                    {
                        // Rows are not pushed: the row is added to the header, body or footer on
                        // top of the stack, and its end tag only calls UpdateRow on that same
                        // component. An explicit height is passed through; otherwise the
                        // component's own default applies.
                        if (attributes.ContainsKey("height"))
                        {
                            (m_objStack.Peek() as TableComponent).AddNewRow(Convert.ToDouble(attributes["height"]));
                        }
                        else
                        {
                            (m_objStack.Peek() as TableComponent).AddNewRow();
                        }

                        (m_objStack.Peek() as TableComponent).AddRow(attributes);
                    }
                    break;
                case "table-cell":
                    {
                        // Borders come from the nearest Table ancestor of the stack top. The cell
                        // is recorded in the last row only when the top is a table section; it is
                        // always attached and pushed so its content nests inside it.
                        TableCell tableCell = new TableCell(m_objStack.Peek().GetAncestor<Table>().HasAllBorders);
                        tableCell.ExtractProperties(attributes);

                        if (m_objStack.Peek() is TableComponent)
                        {
                            (m_objStack.Peek() as TableComponent).AddCellToLastRow(tableCell);
                        }

                        m_objStack.Peek().AddChildren(tableCell);
                        m_objStack.Push(tableCell);
                    }
                    break;
                #endregion

                #region Size
                case "size":
                    {
                        // Resizes the object on top of the stack. Negative values clamp to 0, and
                        // 0 leaves that dimension untouched. Objects of exactly the Paragraph type
                        // also keep the value in their own Width or Height, besides the visual
                        // element.
                        double width = 0.0f, height = 0.0f;
                        if (attributes.ContainsKey("width"))
                        {
                            width = Convert.ToDouble(attributes["width"]);
                        }
                        if (width < 0)
                        {
                            width = 0;
                        }
                        if (attributes.ContainsKey("height"))
                        {
                            height = Convert.ToDouble(attributes["height"]);
                        }
                        if (height < 0)
                        {
                            height = 0;
                        }

                        if (height > 0)
                        {
                            if (m_objStack.Peek().GetType() == typeof(Paragraph))
                            {
                                 (m_objStack.Peek() as Paragraph).Height = height;
                            }
                            m_objStack.Peek().VisualElement.Height = height;
                        }

                        if (width > 0)
                        {
                            if (m_objStack.Peek().GetType() == typeof(Paragraph))
                            {
                                (m_objStack.Peek() as Paragraph).Width = width;
                            }
                            m_objStack.Peek().VisualElement.Width = width;
                        }
                    }
                    break;
                #endregion

                #region Graphic state
                // The outermost state is attached to the stack top and pushed on both stacks;
                // nested states attach to the enclosing state and go only on the graphic-state
                // stack. Each start appends a counter of 1 to m_openedGraphicStates;
                // SetClipOnGraphicState may raise it, and the end tag unwinds it.
                case "graphic-state":
                    {
                        if (this.m_renderingOptions.PageRenderMode == PageRenderMode.HtmlOnly)
                            break;
                        GraphicStateObject gs = new GraphicStateObject(new Canvas());

                        if (m_graphicStatesStack.Count == 0)
                        {
                            m_objStack.Peek().AddChildren(gs);
                            m_objStack.Push(gs);
                            m_graphicStatesStack.Push(gs);
                        }
                        else
                        {
                            m_graphicStatesStack.Peek().AddChildren(gs);
                            m_graphicStatesStack.Push(gs);
                        }
                        m_openedGraphicStates.Add(1);
                    }
                    break;
                #endregion

                #region for drawing
                default:
                    //continue with the next method
                    {
                        OnStartDrawingElement(elementName, attributes);
                    }
                    break;
                #endregion
            }//switch
        }

        /// <summary>
        /// Looks up href as a resource key; unknown keys are ignored, and a key holding another
        /// kind of resource throws at the cast.
        /// </summary>
        private void ProcessHyperlinkInfo(Dictionary<string, string> attributes, UIElementObject obj)
        {
            if (attributes.ContainsKey("href"))
            {
                string hRef = attributes["href"];
                if (m_resources.ContainsKey(hRef))
                {
                    var hyperlinkResource = (HyperlinkResource)m_resources[hRef];

                    Utils.ExtractHyperlinkInfo(hyperlinkResource, obj);
                }
            }

        }

        /// <summary>
        /// Handles path geometry, shapes, images and drawings, and does nothing in HtmlOnly mode.
        /// Inside stroke or fill, each element is handed to ExtractDrawingInfo instead; stroke and
        /// fill themselves only set their flag and create nothing.
        /// </summary>
        private void OnStartDrawingElement (string elementName, Dictionary<string, string> attributes)
        {
            if (this.m_renderingOptions.PageRenderMode == PageRenderMode.HtmlOnly)
                return;

            // Register with the current zIndex (Hack: the z-index attribute is added to drawing start elements)
            if(elementName == "drawing")
            {
                // A drawing's z-index counts only when the page enabled z-index, and long.Parse
                // throws on non-integer text. The start and end handlers both skip HtmlOnly, so
                // the tracker calls stay paired.
                long? zIndex = null;
                if (m_pageObject.UseZIndex && attributes.ContainsKey("z-index"))
                {
                    zIndex = long.Parse(attributes["z-index"]);
                }

                this._zIndexTracker.OnZIndexContainerStart(zIndex);
            }

            // Inside stroke or fill, children describe paint rather than geometry: color, weight,
            // gradient and pattern are applied to the shape on top of the stack.
            if (m_inStroke || m_inFill)
            {
                ExtractDrawingInfo(elementName, attributes);
                return;
            }
            switch (elementName)
            {
                case "stroke":
                    m_inStroke = true;
                    return;
                case "fill":
                    m_inFill = true;
                    return;
                #region move-to
                case "move-to":
                    {
                        try
                        {
                            double x, y;
                            bool valid;
                            // Sets the start of the sub-path on top. It is ignored when x or y is
                            // missing or not a number, or when no sub-path is open, and the
                            // element is not pushed.
                            if (attributes.ContainsKey("x") && attributes.ContainsKey("y"))
                            {
                                valid = double.TryParse(attributes["x"], out x);
                                valid &= double.TryParse(attributes["y"], out y);

                                if (valid && m_objStack.Peek() is SilverlightSubPath)
                                {
                                    (m_objStack.Peek() as SilverlightSubPath).SetStartPoint(x, y);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    break;
                #endregion

                #region sub-path
                case "sub-path":
                    {
                        // A sub-path inherits dash, cap, join and miter settings from the
                        // enclosing path, so it takes them only when a path is on top when it
                        // starts.
                        SilverlightSubPath sub = new SilverlightSubPath(attributes);

                        SilverlightPath p = m_objStack.Peek() as SilverlightPath;
                        if (p != null)
                        {
                            sub.DashArray = p.DashArray;
                            sub.LineCapStyle = p.LineCapStyle;
                            sub.LineJoinStyle = p.LineJoinStyle;
                            sub.MiterLimit = p.MiterLimit;
                        }

                        m_objStack.Peek().AddChildren(sub);
                        m_objStack.Push(sub);
                    }
                    break;
                #endregion

                #region line-to
                case "line-to":
                    {
                        try
                        {
                            double x2, y2;
                            bool valid, startArrowHead, endArrowHead;
                            if (attributes.ContainsKey("x2") && attributes.ContainsKey("y2"))
                            {
                                valid = double.TryParse(attributes["x2"], out x2);
                                valid &= double.TryParse(attributes["y2"], out y2);

                                startArrowHead = false;
                                endArrowHead = false;

                                // A cap style equal to "arrow", in any letter case, requests an
                                // arrow head at that end; any other value gives none.
                                if (attributes.ContainsKey("start-line-cap-style") &&
                                    attributes["start-line-cap-style"].Equals("arrow", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    startArrowHead = true;
                                }
                                if (attributes.ContainsKey("end-line-cap-style") &&
                                    attributes["end-line-cap-style"].Equals("arrow", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    endArrowHead = true;
                                }

                                if (valid && m_objStack.Peek() is SilverlightSubPath)
                                {
                                    (m_objStack.Peek() as SilverlightSubPath).AddLine(x2, y2, startArrowHead, endArrowHead);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    break;
                #endregion

                #region curve-to
                case "curve-to":
                    {
                        try
                        {
                            double x2, y2, cp1X, cp1Y, cp2X, cp2Y;
                            bool valid;
                            // All six coordinates are required: cp1 and cp2 are the two Bézier
                            // control points, and (x2, y2) is the end point. Any missing or
                            // unparseable value drops the segment.
                            if ((attributes.ContainsKey("x2")) && (attributes.ContainsKey("y2")) &&
                                (attributes.ContainsKey("cp1-x")) && (attributes.ContainsKey("cp1-y")) &&
                                (attributes.ContainsKey("cp2-x")) && (attributes.ContainsKey("cp2-y")))
                            {
                                valid = double.TryParse(attributes["x2"], out x2);
                                valid &= double.TryParse(attributes["y2"], out y2);
                                valid &= double.TryParse(attributes["cp1-x"], out cp1X);
                                valid &= double.TryParse(attributes["cp1-y"], out cp1Y);
                                valid &= double.TryParse(attributes["cp2-x"], out cp2X);
                                valid &= double.TryParse(attributes["cp2-y"], out cp2Y);

                                if (valid && m_objStack.Peek() is SilverlightSubPath
                                    && m_objStack.Peek() is SilverlightSubPath)
                                {
                                    (m_objStack.Peek() as SilverlightSubPath).AddCurve(cp1X, cp1Y, cp2X, cp2Y, x2, y2);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    break;
                #endregion

                #region quad-bez-to
                case "quad-bez-to":
                    {
                        try
                        {
                            double x2, y2, cp1X, cp1Y;
                            bool valid;
                            // x1/y1 form the single control point and x2/y2 the end point;
                            // AddQuadraticBezier receives the end point first.
                            if ((attributes.ContainsKey("x2")) && (attributes.ContainsKey("y2")) &&
                                (attributes.ContainsKey("x1")) && (attributes.ContainsKey("y1")))
                            {
                                valid = double.TryParse(attributes["x2"], out x2);
                                valid &= double.TryParse(attributes["y2"], out y2);
                                valid &= double.TryParse(attributes["x1"], out cp1X);
                                valid &= double.TryParse(attributes["y1"], out cp1Y);

                                if (valid && m_objStack.Peek() is SilverlightSubPath)
                                {
                                    (m_objStack.Peek() as SilverlightSubPath).AddQuadraticBezier(x2, y2, cp1X, cp1Y);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    break;
                #endregion

                #region arc-to
                case "arc-to":
                    {
                        try
                        {
                            Point destPt;
                            string[] endPointArray;
                            bool isClockwise;

                            destPt = new Point();
                            // end-point is "x,y" ("10,20" gives (10,20)); bb goes to
                            // ShapeBase.ParseBoundingBox, and angle-length is parsed directly. A
                            // missing attribute or bad number throws, and the catch drops the arc.
                            endPointArray = attributes["end-point"].Split(',');
                            isClockwise = false;

                            // Direction defaults to counter-clockwise; only the exact spelling
                            // "ClockWise" selects clockwise.
                            if (attributes.ContainsKey("arc-dir"))
                            {
                                if (attributes["arc-dir"] == "ClockWise")
                                {
                                    isClockwise = true;
                                }
                                else if (attributes["arc-dir"] == "CounterClockWise")
                                {
                                    isClockwise = false;
                                }
                            }

                            destPt.X = Double.Parse(endPointArray[0]);
                            destPt.Y = Double.Parse(endPointArray[1]);

                            if (m_objStack.Peek() is SilverlightSubPath)
                            {
                                (m_objStack.Peek() as SilverlightSubPath).AddArcTo(
                                    ShapeBase.ParseBoundingBox(attributes["bb"]),
                                    destPt,
                                    Double.Parse(attributes["angle-length"]),
                                    isClockwise);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    break;
                #endregion

                #region drawing
                case "drawing":
                    {
                        // The drawing gets its own Canvas and takes its properties from the
                        // attributes and rendering options. It is attached to the stack top, but
                        // may later be moved under the open graphic state when an image or path
                        // inside it is handled.
                        DrawingObject d = new DrawingObject(new Canvas());
                        d.ExtractProperties(attributes, this.m_renderingOptions);

                        ProcessHyperlinkInfo(attributes, d);

                        m_objStack.Peek().AddChildren(d);

                        d.XmlPosition.Start = this.m_crtPos;
                        d.XmlPosition.Name = elementName;
                        d.XmlPosition.IsValid = true;

                        m_objStack.Push(d);
                    }
                    break;
                #endregion

                #region image
                case "img":
                    {
                        // The image is attached to the stack top before the drawing check, so
                        // inside a drawing it is the drawing's child either way.
                        var img = new SilverlightImage(attributes, m_resources);
                        m_objStack.Peek().AddChildren(img);

                        // If we are inside a drawing it means that the image is a PDF image i.e a jbig2 image
                        // We need to put the image inside the graphic state object and to apply the transforms that the drawing has
                        // otherwise we end up with bad images.
                        if (m_objStack.Peek() is DrawingObject)
                        {
                            var drawing = (DrawingObject)m_objStack.Peek();
                            if (m_graphicStatesStack.Count > 0)
                            {
                                // Moving reparents the whole drawing, image included, from its
                                // original parent to the innermost graphic state.
                                drawing.Parent.RemoveChildren(drawing);
                                m_graphicStatesStack.Peek().AddChildren(drawing);
                            }
                            // Link info is copied from the drawing so the image shares its
                            // hyperlink, and the drawing records the image's src as its reference
                            // id.
                            img.Href = drawing.Href;
                            img.HrefTarget = drawing.HrefTarget;
                            if (attributes.ContainsKey("src"))
                            {
                                drawing.RefId = attributes["src"];
                            }
                        }
                        m_objStack.Push(img);
                    }
                    break;
                #endregion

                #region path
                case "path":
                    {
                        // The Matrix that contains all the transformations.
                        var transform = new Matrix();

                        // Rotation
                        double rotation = 0;
                        // Center of the rotation
                        double cX = 0, cY = 0;

                        if (attributes.ContainsKey("tr-x"))
                            transform.OffsetX = double.Parse(attributes["tr-x"]);

                        if (attributes.ContainsKey("tr-y"))
                            transform.OffsetY = double.Parse(attributes["tr-y"]);

                        if (attributes.ContainsKey("transform"))
                            transform = XmlSAXParser.ParseTransformAttribute(attributes["transform"]).Matrix;

                        // rot, center-x and center-y default to 0; double.Parse throws on a
                        // malformed value, which aborts the parse.
                        if (attributes.ContainsKey("rot"))
                            rotation = double.Parse(attributes["rot"]);

                        if (attributes.ContainsKey("center-x"))
                            cX = double.Parse(attributes["center-x"]);

                        if (attributes.ContainsKey("center-y"))
                            cY = double.Parse(attributes["center-y"]);

                        SilverlightPath p = new SilverlightPath(attributes);
                        p.Rotation = rotation;
                        p.CenterX = cX;
                        p.CenterY = cY;

                        // Inside a drawing flagged as a clip path, the path is not attached as a
                        // child; SetClipOnGraphicState makes it the clip of a new graphic state.
                        // Otherwise it inherits the fill rule, dash and line styles from the
                        // drawing and is attached to it.
                        if (m_objStack.Peek() is DrawingObject)
                        {
                            var drawingParent = m_objStack.Peek() as DrawingObject;
                            if (drawingParent.ClipPathFlag)
                            {
                                SetClipOnGraphicState(p, drawingParent);
                            }
                            else
                            {
                                // Only the exact string non-zero-winding-number-rule selects
                                // Nonzero; anything else, including no value, gives EvenOdd.
                                if (drawingParent.IntersectionType == "non-zero-winding-number-rule")
                                {
                                    p.FillRule = FillRule.Nonzero;
                                }
                                else
                                {
                                    p.FillRule = FillRule.EvenOdd;
                                }

                                if (!string.IsNullOrEmpty(drawingParent.DashArray))
                                    p.DashArray = drawingParent.DashArray;

                                p.LineCapStyle = drawingParent.LineCapStyle;
                                p.LineJoinStyle = drawingParent.LineJoinStyle;
                                p.MiterLimit = drawingParent.MiterLimit;

                                m_objStack.Peek().AddChildren(p);

                                // Same reparenting as for images: with a graphic state open, the
                                // drawing is moved under it, once for each path it contains.
                                if (m_graphicStatesStack.Count > 0)
                                {
                                    drawingParent.Parent.RemoveChildren(drawingParent);
                                    m_graphicStatesStack.Peek().AddChildren(drawingParent);
                                }
                            }
                        }
                        else
                        {
                            m_objStack.Peek().AddChildren(p);
                        }
                        // Pushed in every case, including the clip case, so the path end tag can
                        // pop it and hand it to a ClipPathObject if one lies beneath.
                        m_objStack.Push(p);
                    }
                    break;
                #endregion

                #region rect
                case "rect":
                        // Simple shapes are kept in m_drawing, attached and pushed, so their
                        // stroke and fill children target them; the rect, oval and round-rect end
                        // tags pop them.
                        m_drawing = new SilverlightRect(attributes);
                        m_objStack.Peek().AddChildren(m_drawing);
                        m_objStack.Push(m_drawing);
                    break;
                #endregion

                #region Oval
                case "oval":
                    m_drawing = new SilverlightOval(attributes);
                    m_objStack.Peek().AddChildren(m_drawing);
                    m_objStack.Push(m_drawing);
                    break;
                #endregion

                #region Rounded Rectangle
                case "round-rect":
                    m_drawing = new SilverlightRoundRect(attributes);
                    m_objStack.Peek().AddChildren(m_drawing);
                    m_objStack.Push(m_drawing);
                    break;
                #endregion

                #region Clip path object
                case "clip-path":
                        // Collects a path for a drawing's clip: the path end handler stores the
                        // drawn path here, and the clip-path end handler passes it to the
                        // DrawingObject beneath.
                        ClipPathObject clipPath = new ClipPathObject();
                        m_objStack.Peek().AddChildren(clipPath);
                        m_objStack.Push(clipPath);
                    break;
                #endregion

                default:
                    OnStartChartElement(elementName, attributes);
                    break;
            }//switch

            ExtractDrawingInfo(elementName, attributes);
        }//OnStartElement

        /// <summary>
        /// Without an open graphic state, the path is neither attached nor used as a clip.
        /// Otherwise a new state is pushed only on the graphic-state stack, and the counter of the
        /// innermost open graphic-state element is raised so its end tag pops this extra state too.
        /// Example: graphic-state start gives [1]; a clip drawing inside gives [2]; the end tag
        /// then pops two states and removes the entry.
        /// </summary>
        private void SetClipOnGraphicState(SilverlightPath path, DrawingObject drawingParent)
        {
            if (m_graphicStatesStack.Count == 0)
            {
                return;
            }
            var fillRule = FillRule.Nonzero;

            if (drawingParent.IntersectionType == "non-zero-winding-number-rule")
            {
                fillRule = FillRule.Nonzero;
            }
            else
            {
                fillRule = FillRule.EvenOdd;
            }

            path.FillRule = fillRule;

            GraphicStateObject gstate = new GraphicStateObject(new Canvas());

            m_graphicStatesStack.Peek().AddChildren(gstate);
            m_graphicStatesStack.Push(gstate);

            m_openedGraphicStates[m_openedGraphicStates.Count - 1] = m_openedGraphicStates[m_openedGraphicStates.Count - 1] + 1;
            // Later content attached to this state is clipped by the path, placed with the
            // drawing's transform.
            m_graphicStatesStack.Peek().ClipPath = path;
            m_graphicStatesStack.Peek().ClipTransform = drawingParent.Transform;
        }
        /// <summary>
        /// The last stop for unrecognised names; anything other than chart, chart-data and series
        /// is ignored. An invalid chart is replaced by an image built from the same attributes
        /// without resources, and either object is pushed so the chart end tag pops it. chart-data
        /// and series act only when a ChartObject is on top.
        /// </summary>
        private void OnStartChartElement(string elementName, Dictionary<string, string> attributes)
        {
            if (this.m_renderingOptions.PageRenderMode == PageRenderMode.HtmlOnly)
                return;
            if (elementName == "chart")
            {
                ChartObject chart = new ChartObject(attributes);
                if (!chart.isValid)
                {
                    SilverlightImage img = new SilverlightImage(attributes, null);
                    img.XmlPosition.Start = this.m_crtPos;
                    img.XmlPosition.Name = elementName;
                    m_objStack.Peek().AddChildren(img);
                    m_objStack.Push(img);
                }
                else
                {
                    chart.XmlPosition.Start = this.m_crtPos;
                    chart.XmlPosition.Name = elementName;
                    m_objStack.Peek().AddChildren(chart);
                    m_objStack.Push(chart);
                }
            }
            else if (elementName == "chart-data" && m_objStack.Peek() is ChartObject)
            {
                // Data points come as name/value pairs, or as x/y with an optional bubble-size.
                // When both forms are present, name/value wins; a point with neither is ignored.
                if (attributes.ContainsKey("name") && attributes.ContainsKey("value"))
                    (m_objStack.Peek() as ChartObject).AddData(attributes["name"], attributes["value"]);
                else if (attributes.ContainsKey("x") && attributes.ContainsKey("y"))
                {
                    if (attributes.ContainsKey("bubble-size"))
                        (m_objStack.Peek() as ChartObject).AddData(attributes["x"], attributes["y"], attributes["bubble-size"]);
                    else
                        (m_objStack.Peek() as ChartObject).AddData(attributes["x"], attributes["y"]);
                }
            }
            else if (elementName == "series" && m_objStack.Peek() is ChartObject)
            {
                // A series without a title gets an empty title.
                string title = "";
                if (attributes.ContainsKey("title"))
                    title = attributes["title"];
                (m_objStack.Peek() as ChartObject).AddSeries(title);
            }
        }

        /// <summary>
        /// Builds a brush from the r, g and b attributes and an optional a, which defaults to 255.
        /// Each value must be a whole number from 0 to 255, and a missing r, g or b leaves null,
        /// which byte.Parse rejects with an exception. Example: r=255 g=0 b=0 a=128 gives
        /// half-transparent red.
        /// </summary>
        private SolidColorBrush GetDrawingColor(Dictionary<string, string> attributes)
        {
            string red;
            attributes.TryGetValue("r", out red);
            string green;
            attributes.TryGetValue("g", out green);
            string blue;
            attributes.TryGetValue("b", out blue);
            string alpha = "255";
            if (attributes .ContainsKey("a"))
                alpha = attributes["a"];
            return new SolidColorBrush(Color.FromArgb(byte.Parse(alpha), byte.Parse(red), byte.Parse(green), byte.Parse(blue)));
        }
        /// <summary>
        /// separated Callback function that handles wrapping up the element
        /// </summary>
        private void ExtractDrawingInfo(string elementName, Dictionary<string, string> attributes)
        {

            #region stroke
            // Applies paint children to the ShapeBase on top of the stack; the cast throws if the
            // top is not a shape. Under stroke, color sets Stroke and weight sets StrokeThickness
            // from val; dash-array is accepted but has no effect here.
            if (m_inStroke)
            {
                switch (elementName)
                {
                    case "dash-array":
                        break;
                    case "color":
                        {
                            SolidColorBrush brush = GetDrawingColor(attributes);
                            ((ShapeBase)m_objStack.Peek()).Stroke = brush;
                        }
                        break;
                    case "weight":
                        {
                            string value;
                            attributes.TryGetValue("val", out value);
                            double weight = double.Parse(value);
                            ((ShapeBase)m_objStack.Peek()).StrokeThickness = weight;
                        }
                        break;
                }//switch
            }
            #endregion
            #region fill
            // Fill has two modes. Outside gradient mode, color sets a solid fill, gradient creates
            // a brush and turns gradient mode on, and pattern opens a container. In gradient mode,
            // gradient-stop appends a stop and color sets the color of the last stop, so each stop
            // must come before its color.
            if (m_inFill)
            {
                if (m_isGradient)
                {
                    if (elementName == "gradient-stop")
                    {
                        GradientBrush gradient = ((ShapeBase)m_objStack.Peek()).Fill as GradientBrush;
                        if (gradient == null)
                            return;

                        GradientStop stop;
                        stop = new GradientStop();

                        string stop_pos;
                        double stop_pos_val;
                        // The offset stays 0 when missing or unparseable.
                        if ((attributes.TryGetValue("offset", out stop_pos)) && (double.TryParse(stop_pos, out stop_pos_val)))
                        {
                            stop.Offset = stop_pos_val;
                        }

                        gradient.GradientStops.Add(stop);
                    }
                    else if (elementName == "color")
                    {
                        GradientBrush brush = ((ShapeBase)m_objStack.Peek()).Fill as GradientBrush;
                        if (brush == null)
                            return;
                        // A color that arrives before any stop is ignored.
                        if (brush.GradientStops.Count > 0)
                        {
                            var lastGradientStop = brush.GradientStops[brush.GradientStops.Count - 1];

                            SolidColorBrush scb = GetDrawingColor(attributes);
                            if (scb != null)
                            {
                                lastGradientStop.Color = scb.Color;
                            }
                        }
                    }
                    else if (elementName == "gradient")
                    {
                        // A second gradient inside gradient mode leaves the mode, then re-enters
                        // this method to build a fresh brush that replaces the fill.
                        m_isGradient = false;
                        ExtractDrawingInfo(elementName, attributes);
                    }
                }
                else
                {
                    if ((elementName == "pattern") && (m_inFill) )
                    {
                        // The pattern's content is built into a container tagged
                        // FillPatternContainer. Clearing m_inFill lets the nested drawing elements
                        // create real objects, and the pattern end tag turns the container into a
                        // VisualBrush.
                        ShapeBase shape = (ShapeBase)m_objStack.Peek();

                        ContainerObject patternContainer = new ContainerObject { Tag = "FillPatternContainer" };
                        m_objStack.Push(patternContainer);
                        m_inFill = false;
                    }
                    else if (elementName == "color")
                    {
                        SolidColorBrush drawingColor = GetDrawingColor(attributes);
                        ((ShapeBase)m_objStack.Peek()).Fill = drawingColor;
                    }
                    else if (elementName == "gradient")
                    {
                        // The enclosing DrawingObject supplies the rotation center, angle and
                        // height used below, so a gradient must sit inside one.
                        DrawingObject drawing = ((ShapeBase)m_objStack.Peek()).GetAncestor<DrawingObject>();

                        //radial gradient
                        if (attributes.ContainsKey("Path"))
                        {
                            RadialGradientBrush radialGradient = new RadialGradientBrush();
                            string pos;
                            int pos_start = 0;

                            attributes.TryGetValue("Path", out pos);
                            //check if file is transmuted from PDF.
                            if ((pos.Contains(".")) || (pos.Contains(",")))
                            {
                                // Splits on commas into two tokens, so "0.3,0.7" gives origin
                                // (0.3, 0.7). Exactly one comma is expected, since a value with
                                // more parts throws IndexOutOfRangeException, and an unparseable
                                // token reads as 0.
                                string[] tokens = new string[2];

                                for (int i = 0; i < pos.Length; i++)
                                {
                                    if ((pos[i].Equals(',')))
                                    {
                                        pos_start++;
                                    }
                                    else
                                    {
                                        tokens[pos_start] = tokens[pos_start] + pos[i];

                                    }
                                }

                                double x;
                                double y;

                                double.TryParse(tokens[0], out x);
                                double.TryParse(tokens[1], out y);

                                radialGradient.GradientOrigin = new Point(x, y);
                            }
                            else
                            {
                                //normal PPTX _File
                                string fillRect;

                                attributes.TryGetValue("fillRect", out fillRect);

                                // fillRect holds four semicolon-separated numbers, and the origin
                                // is built from the first and third divided by 100: "20;30;40;50"
                                // gives (0.2, 0.4), with both radii fixed at 1. pos_start is still
                                // 0 here because the comma branch was not taken.
                                string[] fillRectTokens = new string[4];

                                for (int i = 0; i < fillRect.Length; i++)
                                {
                                    if ((fillRect[i].Equals(';')))
                                    {
                                        pos_start++;
                                    }
                                    else
                                    {
                                        fillRectTokens[pos_start] = fillRectTokens[pos_start] + fillRect[i];

                                    }
                                }
                                double left;
                                double top;
                                double right;
                                double bottom;

                                double.TryParse(fillRectTokens[0], out left);
                                double.TryParse(fillRectTokens[1], out top);
                                double.TryParse(fillRectTokens[2], out right);
                                double.TryParse(fillRectTokens[3], out bottom);

                                radialGradient.GradientOrigin = new Point((left/100), (right)/100);
                                radialGradient.RadiusY = 1;
                                radialGradient.RadiusX = 1;
                            }

                            // angle defaults to 0; the brush Transform rotates about the drawing's
                            // CenterX and CenterY.
                            double angle = Rotation(attributes);
                            RotateRadialGradient(radialGradient, angle, drawing.CenterX, drawing.CenterY);


                            // rotation="true" counter-rotates the brush by the drawing angle, and
                            // flipH rotates it by -180 degrees, both about the relative center
                            // (0.5, 0.5). With no rotation attribute, only the angle rotation
                            // above applies.
                            string flip_Hor;
                            attributes.TryGetValue("rotation", out flip_Hor);
                            switch (flip_Hor)
                            {
                                case "true":
                                    RadialBrushRotation(radialGradient,(-drawing.Angle));
                                    break;
                                case "flipH":
                                    RadialBrushRotation(radialGradient, (-180));
                                    break;
                                case "flipV":
                                    Matrix identity = new Matrix();
                                    MatrixTransform t = new MatrixTransform();
                                    TransformGroup group = new TransformGroup();
                                    
                                    ScaleTransform scaleTransfrom = new ScaleTransform();
                                    TranslateTransform translateTransfrom = new TranslateTransform();

                                    translateTransfrom.Y = drawing.Height;
                                    scaleTransfrom.ScaleY = -1;

                                    group.Children.Add(scaleTransfrom);
                                    group.Children.Add(translateTransfrom);
                                    t.Matrix = identity;

                                    group.Children.Add(t);

                                    radialGradient.Transform = t;
                                    break;
                            }


                         ((ShapeBase)m_objStack.Peek()).Fill = radialGradient;
                        }
                        else // linear gradient
                        {
                            LinearGradientBrush linearGradient = new LinearGradientBrush();
                            string startPointText;
                            attributes.TryGetValue("StartPoint", out startPointText);

                            double stx = 0;
                            double sty = 0;
                            string out_val = "";

                            // "x,y" is split at the last comma. A value with no comma leaves x at
                            // its default and reads the whole string as y; a missing attribute
                            // makes startPointText null and throws.
                            for (int i = 0; i < startPointText.Length; i++)
                            {
                                if (startPointText[i] == ',')
                                {
                                    double.TryParse(out_val, out stx);
                                    out_val = null;
                                }
                                else
                                {
                                    out_val = out_val + startPointText[i];
                                }
                            }
                            double.TryParse(out_val, out sty);
                            linearGradient.StartPoint = new Point(stx, sty);

                            // The end point defaults to (1,1) one component at a time: EndPoint
                            // "0.5,0" gives (0.5,0), while an EndPoint with no comma keeps x at 1.
                            // A missing EndPoint throws, as a missing StartPoint does.
                            stx = 1;
                            sty = 1;
                            out_val = null;

                            string endPointText;
                            attributes.TryGetValue("EndPoint", out endPointText);
                            for (int i = 0; i < endPointText.Length; i++)
                            {
                                if (endPointText[i] == ',')
                                {
                                    double.TryParse(out_val, out stx);
                                    out_val = null;
                                }
                                else
                                {
                                    out_val = out_val + endPointText[i];
                                }
                            }

                            double.TryParse(out_val, out sty);

                            linearGradient.EndPoint = new Point(stx, sty);
                            ((ShapeBase)m_objStack.Peek()).Fill = linearGradient;
                        }
                        // Turns gradient mode on so the following gradient-stop and color children
                        // edit this brush.
                        m_isGradient = true;
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Reads angle in degrees for the rotate transforms; missing or unparseable text gives 0.
        /// </summary>
        private double Rotation (Dictionary<string, string> attributes)
        {
            string value;
            attributes.TryGetValue("angle", out value);
            var angle = 0.0;
            double.TryParse(value, out angle);
            return angle;
        }
        /// <summary>
        /// A RelativeTransform centered at (0.5, 0.5) rotates about the middle of the filled area
        /// whatever its size.
        /// </summary>
        private void RadialBrushRotation(RadialGradientBrush fill, double angle)
        {
            RotateTransform rt = new RotateTransform();
            rt.Angle = angle;
            rt.CenterX = 0.5;
            rt.CenterY = 0.5;
            fill.RelativeTransform = rt;
        }

        /// <summary>
        /// Transform works in absolute coordinates, unlike the relative version above, so the
        /// center is given in the drawing's units.
        /// </summary>
        private static void RotateRadialGradient(RadialGradientBrush fill,double angle,double centerX, double centerY)
        {
            RotateTransform rt = new RotateTransform();
            rt.Angle = angle;
            rt.CenterX = centerX;
            rt.CenterY = centerY;
            fill.Transform = rt;
        }
        #endregion

        #region EndElement
        /// <summary>
        /// Callback function that handles wrapping up the element
        /// </summary>
        private void OnEndElement(string elementName)
        {
            // Structural elements pop exactly one stack entry and record its end position; the
            // count check covers an end tag that arrives on an empty stack. Other names fall
            // through to OnEndDrawingElement.
            switch (elementName)
            {
                case "text":
                case "page":
                case "para":
                case "canvas":
                case "table":
                case "table-header":
                case "table-footer":
                case "table-body":
                case "table-cell":
                case "bookmark":
                    if (m_objStack.Count != 0)
                    {
                        m_objStack.Pop().XmlPosition.End = this.m_crtPos;
                    }
                    break;
                case "container":
                    {
                        // Rotation post-processing runs here, once all of the container's children
                        // have been added.
                        var container = m_objStack.Pop();
                        container.XmlPosition.End = this.m_crtPos;

                        // Apply rotate transform if needed
                        if(container is ContainerObject)
                        {
                            ((ContainerObject)container).PostProcessRotation();
                        }
                    }
                    break;
                case "table-row":
                    {
                        (m_objStack.Peek() as TableComponent).UpdateRow();

                    }
                    break;
                #region graphic state
                case "graphic-state":
                    {
                        if (this.m_renderingOptions.PageRenderMode == PageRenderMode.HtmlOnly)
                            break;
                        // Pops as many graphic states as this element opened: 1, plus any clip
                        // states added by SetClipOnGraphicState. Once the graphic-state stack
                        // empties, it pops the outermost state from m_objStack, then drops this
                        // level's counter. It needs the start tag to have appended a counter;
                        // HtmlOnly skips both sides.
                        int last = m_openedGraphicStates.Count - 1;
                        while (m_openedGraphicStates[last] > 0)
                        {
                            if (m_graphicStatesStack.Count > 0)
                            {
                                m_graphicStatesStack.Pop();
                                m_openedGraphicStates[last] = m_openedGraphicStates[last] - 1;
                                if (m_graphicStatesStack.Count == 0)
                                {
                                    m_objStack.Pop();
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        m_openedGraphicStates.RemoveAt(last);
                    }
                    break;
                #endregion

                case "annotation":
                    break;

                //continue with the next method
                default:
                    OnEndDrawingElement(elementName);
                    break;
            }//switch
        }//OnEndElement

        /// <summary>
        /// Mirrors OnStartDrawingElement, including the early return in HtmlOnly. Geometry steps
        /// such as line-to, curve-to and arc-to were never pushed, so their end tags do nothing.
        /// Shapes, paths, sub-paths, images, drawings, charts and clip or pattern containers pop
        /// what their start pushed.
        /// </summary>
        private void OnEndDrawingElement(string elementName)
        {
            if (this.m_renderingOptions.PageRenderMode == PageRenderMode.HtmlOnly)
                return;

            if(elementName == "drawing")
            {
                this._zIndexTracker.OnZIndexContainerEnd();
            }

            switch (elementName)
            {
                    #region line-to
                case "line-to":
                    break;
                #endregion

                    #region curve-to
                case "curve-to":
                    break;
                #endregion

                    #region ellipse
                case "ellipse":
                    break;
                #endregion

                    #region arc-to
                case "arc-to":
                    break;
                #endregion

                    #region round rect
                // round-rect and oval fall through to the pop in the rect case.
                case "round-rect":
                #endregion

                    #region oval
                case "oval":
                #endregion

                    #region rect
                case "rect":
                    m_objStack.Pop();
                    break;
                #endregion

                    #region stroke
                // Clearing the flag ends the routing of child elements into ExtractDrawingInfo.
                case "stroke":
                    m_inStroke = false;
                    break;
                #endregion

                    #region fill
                case "fill":
                    m_inFill = false;
                    break;
                #endregion

                    #region path
                case "path":
                    {
                        // The path is popped. If a clip-path element lies beneath, the path is
                        // drawn now and stored as that clip; otherwise it stays where its start
                        // handler placed it.
                        SilverlightPath p = (SilverlightPath)m_objStack.Pop();

                        if (m_objStack.Peek() is ClipPathObject)
                        {
                            p.Draw();
                            (m_objStack.Peek() as ClipPathObject).ClipPath = p;
                        }
                    }
                    break;
                #endregion

                #region clip path
                case "clip-path":
                    {
                        // If the top is not a ClipPathObject the tag is ignored; otherwise the
                        // clip goes to the object beneath, which must be a DrawingObject.
                        if (!(m_objStack.Peek() is ClipPathObject))
                            return;

                        ClipPathObject c = (ClipPathObject)m_objStack.Pop();

                        (m_objStack.Peek() as DrawingObject).ClipPath = c.ClipPath;
                    }
                    break;
                #endregion

                #region sub-path
                case "sub-path":
                    {
                        // The sub-path is popped and added to the path below, and the arrow heads
                        // it collected become extra sub-paths appended after it. Both steps stop
                        // silently if the expected types are not found.
                        if (!(m_objStack.Peek() is SilverlightSubPath))
                            return;

                        SilverlightSubPath sp = (SilverlightSubPath)m_objStack.Pop();

                        if (!(m_objStack.Peek() is SilverlightPath))
                            return;

                        (m_objStack.Peek() as SilverlightPath).AddSubPath(sp);

                        // A sub path can have arrow heads, we append them to the parent path.
                        if (sp.ArrowHeads != null)
                        {
                            foreach (var element in sp.ArrowHeads)
                            {
                                var subPath = new SilverlightSubPath(element);
                                (m_objStack.Peek() as SilverlightPath).AddSubPath(subPath);
                            }
                        }
                    }
                    break;
                #endregion

                #region image
                case "img":
                    // Pops the image pushed by its start tag.
                    var img = (SilverlightImage)m_objStack.Peek();
                    m_objStack.Pop();
                    break;
                #endregion

                //drawing
                case "drawing":
                    m_objStack.Pop().XmlPosition.End = this.m_crtPos;
                    break;

                #region CHART
                // Pops the chart, or the image that replaced an invalid chart.
                case "chart":
                    if (this.m_renderingOptions.PageRenderMode == PageRenderMode.HtmlOnly)
                    {
                        break;
                    }

                    m_objStack.Pop().XmlPosition.End = this.m_crtPos;
                    break;
                #endregion

                #region >> Gradient Element >> x
                case "gradient":
                    // Leaves gradient mode, so a later color under the same fill sets a solid
                    // color again.
                    m_isGradient = false;
                    break;
                #endregion

                #region >> Pattern Element >> x
                case "pattern":
                    {
                        // Pops the pattern container and paints its visual as the fill of the
                        // shape beneath; containers without the FillPatternContainer tag are
                        // popped but not applied.
                        ContainerObject patternContainer = (ContainerObject)m_objStack.Pop();

                        ShapeBase shapeToPatchFill = m_objStack.Peek() as ShapeBase;

                        VisualBrush originalVisualBrush = new VisualBrush(patternContainer.VisualElement);

                        if ((string)patternContainer.Tag == "FillPatternContainer")
                        {
                            shapeToPatchFill.Fill = originalVisualBrush;
                        }
                    }
                    break;
                #endregion


                default:
                    break;
            }//switch
        }//OnEndDrawingElement
        #endregion

        #region OnText
        /// <summary>
        /// Callback function that handles wrapping up the text
        /// </summary>
        private void OnText(string text)
        {
            // Text reaches only a Text or TextBlockInfo of that exact type on top of the stack,
            // and text anywhere else is dropped. The string is assigned, so when one element holds
            // several text nodes the last one wins.
            if (m_objStack.Count == 0)
            {
                return;
            }
            if (m_objStack.Peek().GetType() == typeof(Text))
            {
                Text textBlockInfo = (Text)m_objStack.Peek();
                TextBlock tb = (TextBlock)textBlockInfo.VisualElement;
                tb.Text = text;
                if (textBlockInfo.BackgroundRectangle != null)
                {
                    // Arranging with an empty rect forces a layout pass, so ActualWidth and
                    // ActualHeight reflect the new text before the background canvas is sized to
                    // them.
                    tb.Arrange(new Rect());

                    textBlockInfo.BackgroundRectangle.Width = tb.ActualWidth;
                    textBlockInfo.BackgroundRectangle.Height = tb.ActualHeight;
                }
            }//if
            else if (m_objStack.Peek().GetType() == typeof(TextBlockInfo))
            {
                (m_objStack.Peek() as TextBlockInfo).Text = text;
            }//if
        }//OnText
        #endregion

        #region MatrixTransform
        /// <summary>
        /// Inverts an affine matrix through the 2×2 determinant, and a matrix with determinant 0
        /// yields the identity. Example: scale 2 with offset (10,0) has determinant 4 and inverts
        /// to scale 0.5 with offset (-5,0), undoing x' = 2x + 10.
        /// </summary>
        private MatrixTransform Inverse(MatrixTransform m)
        {
            MatrixTransform mt = new MatrixTransform();

            double m11 = m.Matrix.M11;
            double m12 = m.Matrix.M12;
            double m21 = m.Matrix.M21;
            double m22 = m.Matrix.M22;
            double dx = m.Matrix.OffsetX;
            double dy = m.Matrix.OffsetY;

            double det = m11 * m22 - m12 * m21;

            if (det == 0)
            {
                mt.Matrix = new Matrix(1, 0, 0, 1, 0, 0);
                return mt;
            }

            mt.Matrix = new Matrix(m22 / det, -m12 / det, -m21 / det, m11 / det,
                                ((-m22 * dx) + (m21 * dy)) / det,
                                ((m12 * dx) - (m11 * dy)) / det);

            return mt;
        }

        /// <summary>
        /// Splits on parentheses, commas and spaces, and takes the first six tokens as M11, M12,
        /// M21, M22, OffsetX and OffsetY; "(1, 0, 0, 1, 5, 6)" gives a translation by (5,6). The
        /// numbers must come first, since a leading word would be read as M11 and fail conversion,
        /// and fewer than six tokens throws.
        /// </summary>
        public static MatrixTransform ParseTransformAttribute(string element)
        {
            double[] parsed_elements = new double[6];
            string[] separators = { ")", "(", ",", " " };
            string[] parts = element.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            parsed_elements[0] = Convert.ToDouble(parts[0]);
            parsed_elements[1] = Convert.ToDouble(parts[1]);
            parsed_elements[2] = Convert.ToDouble(parts[2]);
            parsed_elements[3] = Convert.ToDouble(parts[3]);
            parsed_elements[4] = Convert.ToDouble(parts[4]);
            parsed_elements[5] = Convert.ToDouble(parts[5]);

            Matrix m = new Matrix(parsed_elements[0], parsed_elements[1], parsed_elements[2], parsed_elements[3], parsed_elements[4], parsed_elements[5]);
            MatrixTransform result = new MatrixTransform();
            result.Matrix = m;
            return result;
        }
        /// <summary>
        /// Maps a border style value to a width: 0 gives 0, 1 gives 1, 2 to 4 give 2, and
        /// everything else, including negatives and 5 or more, gives 3.
        /// </summary>
        public static int GetBorderWidth(int borderStyleValue)
        {
            if (borderStyleValue == 0)
            {
                return 0;
            }
            else if (borderStyleValue == 1)
            {
                return 1;
            }
            else if (borderStyleValue > 1 && borderStyleValue < 5)
            {
                return 2;
            }
            return 3;
        }
        #endregion

        #region Utility Functions
        /// <summary>
        /// An explicit color other than auto is used as given. Otherwise the text's own background
        /// is checked first, then each ancestor's, nearest first; the first opaque solid color or
        /// bitmap image decides. A weighted brightness 0.30R+0.59G+0.11B below 128 gives white
        /// text, anything else black: (51,51,51) scores 51 and gets white, (200,200,200) gets
        /// black. If nothing qualifies, the brush is left unchanged.
        /// </summary>
        private void SetForegroundBrush(Dictionary<string, string> attributes, SolidColorBrush backgroundBrush, ref SolidColorBrush foregroundBrush)
        {
            bool foregroundBrushSet = false;
            if (!attributes.ContainsKey("color") || attributes["color"] == "auto")
            {
                // fix automatic foreground color by basing it on background color of parent
                m_objStack.Push(null);
                // A null is pushed so ToArray, which lists the top first, has a slot at index 0
                // for the text's own background, followed by its parent chain; it is popped at
                // once so the stack is unchanged.
                UIElementObject[] arrayOfElements = m_objStack.ToArray();
                m_objStack.Pop();
                for (int i = 0; i != arrayOfElements.Length; i++)
                {
                    var element = arrayOfElements[i];
                    if ((element == null) && (i != 0))
                        continue;;

                    // Index 0 uses the backgroundBrush argument, and every other index asks the
                    // element for its background.
                    var brush = (i == 0) ? backgroundBrush : element.GetBackground();
                    if (brush == null) continue;
                    if (brush is SolidColorBrush)
                    {
                        var background = (SolidColorBrush)brush;
                        // Alpha 0 means the color is invisible, so the search continues outward.
                        if (background.Color.A == 0) continue;


                        if (((0.30f * background.Color.R) + (0.59f * background.Color.G) + (0.11f * background.Color.B)) < 128)
                        {
                            foregroundBrush = ColorHelper.GetBrushFromColorString("white");
                        }
                        else
                        {
                            foregroundBrush = ColorHelper.GetBrushFromColorString("black");
                        }

                        foregroundBrushSet = true;
                        break;
                    }
                    else if ((brush is ImageBrush) && ((ImageBrush)brush).ImageSource is BitmapImage)
                    {
                        // solve "inline" image background
                        var meanColor = GetImageMeanColor(((ImageBrush)brush).ImageSource as BitmapImage);
                        if (((0.30f * meanColor.R) + (0.59f * meanColor.G) + (0.11f * meanColor.B)) < 128)
                        {
                            foregroundBrush = ColorHelper.GetBrushFromColorString("white");
                        }
                        else
                        {
                            foregroundBrush = ColorHelper.GetBrushFromColorString("black");
                        }

                        foregroundBrushSet = true;
                        break;
                    }
                }
                return;
            }
            // Reached only with an explicit color other than auto.
            if (attributes.ContainsKey("color") && (!foregroundBrushSet))
            {
                foregroundBrush = ColorHelper.GetBrushFromColorString(attributes["color"]);
            }
        }

        /// <summary>
        /// Averages the channels of images with 24 or more bits per pixel, reading each pixel's
        /// bytes at offsets 0, 1 and 2 as blue, green and red. A null image, fewer than 24 bits per
        /// pixel or any exception gives white. Example: in a 2×1, 32 bpp image, red bytes 200 and
        /// 100 sum to 300, divided by 2 pixels gives 150. The result's alpha is left at 0; the
        /// caller reads only R, G and B.
        /// </summary>
        public static Color GetImageMeanColor(BitmapImage bitmapImage)
        {
            if (bitmapImage == null) return Colors.White;
            if (bitmapImage.Format.BitsPerPixel < 24) return Colors.White;

            try
            {
                int imageWidth = bitmapImage.PixelWidth;
                int imageHeight = bitmapImage.PixelHeight;
                int bitsPerPixel = bitmapImage.Format.BitsPerPixel;
                // The stride assumes no row padding: width times bytes per pixel, so a 3-pixel row
                // at 32 bpp takes 3 × 32 / 8 = 12 bytes.
                int imageStride = imageWidth * bitsPerPixel / 8;
                byte[] pixelArray = new byte[imageHeight * imageStride];
                uint r = 0, g = 0, b = 0;

                //paint bitmapImage in a bitmap
                bitmapImage.CopyPixels(pixelArray, imageStride, 0);

                for (int rowNo = 0; rowNo < imageHeight; rowNo++)
                {
                    // Steps one pixel at a time by bytes per pixel (3 or 4), so a fourth byte such
                    // as alpha is skipped.
                    for (int colNo = 0; colNo < imageStride; colNo += (bitsPerPixel / 8))
                    {
                        //red
                        r += pixelArray[imageStride * rowNo + colNo + 2];
                        //green
                        g += pixelArray[imageStride * rowNo + colNo + 1];
                        //blue
                        b += pixelArray[imageStride * rowNo + colNo + 0];
                    }
                }

                return new Color
                {
                    R = (byte)(r / (imageHeight * imageWidth)),
                    G = (byte)(g / (imageHeight * imageWidth)),
                    B = (byte)(b / (imageHeight * imageWidth))
                };

            }
            catch (Exception)
            {
                return Colors.White;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Restores the culture saved by the constructor on the calling thread; unless this runs on
        /// the creating thread, that thread keeps the invariant culture.
        /// </summary>
        public void Dispose()
        {
            // restore / reset CultureInfo
            Thread.CurrentThread.CurrentCulture = prevCultureInfo;
        }

        #endregion
    }
    #endregion
}
