using RallaRen.DocumentAssembly.Engine.Objects;
using RallaRen.DocumentConversion.InMemoryOutput;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;

namespace RallaRen.DocumentAssembly.Engine
{
    /// <summary>
    /// A lightweight xml sax parser that builds an in-memory DOM structure of the document to be exported.
    /// </summary>
    internal class XmlSAXParser : IDisposable
    {
        /// <summary>
        /// Default page size in 96-per-inch units, used when a page element gives no size; both
        /// still pass through the clamp applied when the page is built.
        /// </summary>
        private static readonly double DefaultPageWidth = 816.0; //8.5inches * 96
        private static readonly double DefaultPageHeight = 1056.0; //11inches * 96

        /// <summary>
        /// Open elements in document order; each start tag that builds an object pushes it and its
        /// matching end tag pops it, so pushes and pops must stay paired or later children attach
        /// to the wrong parent.
        /// </summary>
        private Stack<BaseObject> m_ObjectStack = new Stack<BaseObject>();
        private PageObject m_PageObject;

        private readonly ResourceMap m_Resources;
        /// <summary>
        /// When set, parsing stops as soon as the first page element has been read, leaving the
        /// page object with no children.
        /// </summary>
        private readonly bool m_PagePropsOnly;
        private bool m_ParsedPageProps;
        /// <summary>
        /// Set by a bullet drawing and cleared when an ordinary drawing starts or a canvas element
        /// closes; while set, img elements build nothing and drawing and img end tags pop nothing.
        /// </summary>
        private bool m_foundBulletDrawing = false;
        /// <summary>
        /// Constructor for the parser object
        /// </summary>
        /// <param name="resources">Tells the instantiator on how to retrieve references back to resources</param>
        public XmlSAXParser(ResourceMap resources)
            : this(resources, false)
        {
        }

        /// <summary>
        /// A parser made with pagePropsOnly set reads only the first page's attributes and size.
        /// </summary>
        public XmlSAXParser(ResourceMap resources, bool pagePropsOnly)
        {
            m_Resources = resources;
            m_PagePropsOnly = pagePropsOnly;
        }

        /// <summary>
        /// Instances the structure representation of the document
        /// </summary>
        public PageObject PageObject { get { return m_PageObject; } }

        /// <summary>
        /// Parses the given string stream
        /// </summary>
        /// <param name="stm">A stream to an xml document</param>
        public void Parse(Stream stm)
        {
            XmlReader xmlReader = XmlReader.Create(stm);
            this.Parse(xmlReader);
        }

        /// <summary>
        /// Parses the given xml reader
        /// </summary>
        /// <param name="reader">A reader over an xml document</param>
        public void Parse(XmlReader reader)
        {
            // The page-props check runs before each Read, so the loop exits on the node after the
            // page start tag rather than reading the whole stream.
            while (!reader.EOF)
            {
                //if we only want the page properties and we've already parsed them, stop here
                if (m_PagePropsOnly && m_ParsedPageProps)
                    return;

                reader.Read();

                switch (reader.NodeType)
                {
                    // The empty-element flag and the name are read before walking the attributes,
                    // because MoveToNextAttribute leaves the reader on an attribute node.
                    case XmlNodeType.Element:
                        //check to see if this is an empty element
                        bool isEmptyElement = reader.IsEmptyElement;

                        string elementName = reader.LocalName;

                        //read all of our attributes into a dictionary
                        Dictionary<string, string> attributes = new Dictionary<string, string>();

                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                // Keyed by the qualified name, so a prefixed attribute is stored
                                // under its prefix, not its local name; a repeated name keeps the
                                // last value.
                                attributes[reader.Name] = reader.Value;
                            }
                        }

                        //handle any xml events we generate
                        OnStartElement(elementName, attributes);

                        //if this was an empty element we need to trigger an artificial
                        //end element event, since it won't have one
                        if (isEmptyElement)
                            this.OnEndElement(elementName);
                        break;
                    // End tags are matched by qualified name while start tags use the local name,
                    // so a prefixed element would start and end under different names.
                    case XmlNodeType.EndElement:
                        //handle any xml events we generate
                        this.OnEndElement(reader.Name);
                        break;
                    // Plain whitespace nodes are ignored; only text and significant whitespace
                    // reach the current text object.
                    case XmlNodeType.Text:
                    case XmlNodeType.SignificantWhitespace:
                        //handle any xml events we generate
                        this.OnText(reader.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Handles start element events coming from the xml reader
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="attributes"></param>
        private void OnStartElement(string elementName, Dictionary<string, string> attributes)
        {

            switch (elementName)
            {
                case "page":
                    {
                        //get basic page info
                        double pageHeight = DefaultPageHeight;
                        double pageWidth = DefaultPageWidth;
                        double pageMargin = 0;
                        Brush pageBackgroundColor = null;

                        if (attributes.ContainsKey("page-height"))
                            pageHeight = Convert.ToDouble(attributes["page-height"]);
                        if (attributes.ContainsKey("page-width"))
                            pageWidth = Convert.ToDouble(attributes["page-width"]);
                        if (attributes.ContainsKey("page-margin"))
                            pageMargin = Convert.ToDouble(attributes["page-margin"]);
                        if (attributes.ContainsKey("use-min-width"))
                        {
                            bool usemin = Convert.ToBoolean(attributes["use-min-width"]);
                        }
                        if (attributes.ContainsKey("use-min-height"))
                        {
                            bool useminheight = Convert.ToBoolean(attributes["use-min-height"]);
                        }

                        // A background colour is taken only when no background image is given, so
                        // an image always wins over a colour.
                        if (!attributes.ContainsKey("background-image") && attributes.ContainsKey("background"))
                            pageBackgroundColor = ColorHelper.GetBrushFromColorString(attributes["background"]);

                        m_PageObject = new PageObject();
                        // The page keeps its own copy of the attributes, unlike paragraphs and
                        // drawing elements, which share the dictionary they were given.
                        m_PageObject.Attributes = new Dictionary<string, string>(attributes);

                        // Set as soon as a page starts, so in page-props mode later pages and all
                        // content are skipped.
                        m_ParsedPageProps = true;

                        //set document name and page in document
                        if (attributes.ContainsKey("document-name")
                            && attributes.ContainsKey("page-index"))
                        {
                            m_PageObject.DocumentName = attributes["document-name"];
                            m_PageObject.PageIndex = attributes["page-index"];
                        }

                        if (pageBackgroundColor != null)
                            m_PageObject.Background = pageBackgroundColor;

                        m_PageObject.PageMargin = pageMargin;

                        //sanity check page heights
                        //we must have page heights

                        Size minPageSize = new Size(700, 700);
                        Size maxPageSize = new Size(31680, 31680); //22in * 96 * 15
                        // Clamps each side to 700..31680; for example a height of 500 becomes 700
                        // and a width of 40000 becomes 31680.
                        m_PageObject.PageHeight = Math.Min(maxPageSize.Height, Math.Max(minPageSize.Height, pageHeight));
                        m_PageObject.PageWidth = Math.Min(maxPageSize.Width, Math.Max(minPageSize.Width, pageWidth));
                        m_ObjectStack.Push(m_PageObject);
                        break;
                    }
                case "text":
                    {
                        TextObject textObject = new TextObject();
                        foreach (string attributeKey in attributes.Keys)
                        {
                            textObject.Attributes[attributeKey] = attributes[attributeKey];
                        }
                        // Peek throws on an empty stack, so every content element must sit inside
                        // a page.
                        m_ObjectStack.Peek().AddChildren(textObject);
                        m_ObjectStack.Push(textObject);
                        break;
                    }
                case "annotation":
                    {
                        var annotationObject = new AnnotationObject();
                        foreach (string attributeKey in attributes.Keys)
                        {
                            annotationObject.Attributes[attributeKey] = attributes[attributeKey];
                        }
                        m_ObjectStack.Peek().AddChildren(annotationObject);
                        m_ObjectStack.Push(annotationObject);
                        break;
                    }
                case "para":
                    {
                        ParagraphObject paraObject = new ParagraphObject();
                        // The paragraph shares the parsed dictionary, so the list entries written
                        // below change both views.
                        paraObject.Attributes = attributes;

                        //get list info
                        if (attributes.ContainsKey("list-type"))
                        {
                            paraObject.Attributes["list-type"] = attributes["list-type"];
                            if (attributes.ContainsKey("list-format"))
                            {
                                paraObject.Attributes["list-format"] = attributes["list-format"];
                            }
                            if (attributes.ContainsKey("list-level"))
                            {
                                paraObject.Attributes["list-level"] = attributes["list-level"];
                            }
                            else
                            {
                                // A list paragraph with no level gets level 0, so later list
                                // handling can always read a level.
                                paraObject.Attributes["list-level"] = "0";
                            }
                        }

                        paraObject.ExtractProperties(attributes);
                        m_ObjectStack.Peek().AddChildren(paraObject);
                        m_ObjectStack.Push(paraObject);
                        break;
                    }
                case "drawing":
                    //special maintain for the drawing element
                    if (attributes.ContainsKey("is-bullet") && attributes["is-bullet"] == "true")
                    {

                        m_foundBulletDrawing = true;

                        //list value is false if there is not bullet so no need to check
                        BaseObject drawingParent = m_ObjectStack.Peek();
                        if (!drawingParent.Attributes.ContainsKey("list-type"))
                        {
                            // Add is safe here only because the key was just checked for; the
                            // parent's own values are never overwritten.
                            drawingParent.Attributes.Add("list-type", "bulleted");
                        }
                        if (!drawingParent.Attributes.ContainsKey("list-level"))
                        {
                            drawingParent.Attributes.Add("list-level", "0");
                        }
                    }
                    else
                    {
                        m_foundBulletDrawing = false;
                        DrawingObject drawingObject = new DrawingObject();
                        drawingObject.Attributes = new Dictionary<string, string>(attributes);

                        m_ObjectStack.Peek().AddChildren(drawingObject);
                        m_ObjectStack.Push(drawingObject);
                    }
                    break;

                case "img":
                    {
                        //bullets come as images, some exported bullets are in wingdings which we cannot do anything with in the renderer
                        if (!m_foundBulletDrawing)
                        {
                            ImageObject imageObject = new ImageObject();
                            imageObject.Attributes = new Dictionary<string, string>(attributes);

                            m_ObjectStack.Peek().AddChildren(imageObject);
                            m_ObjectStack.Push(imageObject);
                        }
                        break;
                    }

                case "container":
                    {
                        ContainerObject containerObject = new ContainerObject();
                        containerObject.Attributes = new Dictionary<string, string>(attributes);

                        m_ObjectStack.Peek().AddChildren(containerObject);
                        m_ObjectStack.Push(containerObject);
                        break;
                    }

                case "table-header":
                    {
                        TableHeaderObject tableHeaderObject = new TableHeaderObject();
                        m_ObjectStack.Peek().AddChildren(tableHeaderObject);
                        m_ObjectStack.Push(tableHeaderObject);
                        break;
                    }

                case "table-body":
                    {
                        TableBodyObject tableBodyObject = new TableBodyObject();
                        m_ObjectStack.Peek().AddChildren(tableBodyObject);
                        m_ObjectStack.Push(tableBodyObject);
                        break;
                    }

                case "table-footer":
                    {
                        TableFooterObject tableFooterObject = new TableFooterObject();
                        m_ObjectStack.Peek().AddChildren(tableFooterObject);
                        m_ObjectStack.Push(tableFooterObject);
                        break;
                    }

                case "table":
                    {

                        //tables have 'all borders' not all cells
                        bool tableHasAllBorders = false;
                        // Only the exact string "1" turns on all borders; "true" or any other
                        // value leaves them off.
                        if (attributes.ContainsKey("all-borders") && attributes["all-borders"] == "1")
                            tableHasAllBorders = true;

                        TableObject tableObject = new TableObject(tableHasAllBorders);


                        m_ObjectStack.Peek().AddChildren(tableObject);
                        m_ObjectStack.Push(tableObject);
                        break;
                    }

                case "table-column":
                    {
                        // A repeat that is missing keeps 1, but a value that fails to parse sets
                        // it to 0, so no width is added.
                        int repeat = 1;
                        if (attributes.ContainsKey("repeat"))
                            int.TryParse(attributes["repeat"], out repeat);

                        if (attributes.ContainsKey("width"))
                        {
                            double columnWidth = Convert.ToDouble(attributes["width"]);

                            for (int i = 0; i < repeat; i++)
                                ((TableObject)m_ObjectStack.Peek()).AddColumnWidth(columnWidth);
                        }
                        break;
                    }

                case "table-row":
                    {
                        TableRowObject tableRowObject = new TableRowObject();
                        foreach (string key in attributes.Keys)
                        {
                            tableRowObject.Attributes.Add(key, attributes[key]);
                        }
                        m_ObjectStack.Peek().AddChildren(tableRowObject);
                        m_ObjectStack.Push(tableRowObject);
                        break;
                    }

                case "table-cell":
                    {
                        // GetAncestor returns null when no table encloses the cell, and reading
                        // HasAllBorders then throws.
                        bool tableHasAllBorders = m_ObjectStack.Peek().GetAncestor<TableObject>().HasAllBorders;
                        TableCellObject tableCellObject = new TableCellObject(tableHasAllBorders);

                        foreach (string key in attributes.Keys)
                        {
                            //we need borders
                            if (key.StartsWith("border"))
                                tableCellObject.Attributes.Add(key, attributes[key]);
                        }

                        if (attributes.ContainsKey("fill"))
                            tableCellObject.Attributes["fill"] = attributes["fill"];
                        if (attributes.ContainsKey("rowspan"))
                            tableCellObject.Attributes["rowspan"] = attributes["rowspan"];
                        if (attributes.ContainsKey("columnspan"))
                            tableCellObject.Attributes["columnspan"] = attributes["columnspan"];

                        tableCellObject.ExtractProperties(attributes);

                        m_ObjectStack.Peek().AddChildren(tableCellObject);
                        m_ObjectStack.Push(tableCellObject);
                        break;
                    }
                case "size":
                    {
                        double width = 0;
                        double height = 0;
                        if (attributes.ContainsKey("width"))
                            width = Convert.ToDouble(attributes["width"]);
                        // Negative sizes become 0; a size element outside a paragraph is read but
                        // not applied.
                        if (width < 0)
                            width = 0;
                        if (attributes.ContainsKey("height"))
                            height = Convert.ToDouble(attributes["height"]);
                        if (height < 0)
                            height = 0;

                        if (m_ObjectStack.Peek() is ParagraphObject)
                        {
                            ((ParagraphObject)(m_ObjectStack.Peek())).Width = width;
                            ((ParagraphObject)(m_ObjectStack.Peek())).Height = height;
                        }
                        break;
                    }

                // Resource elements and canvas build nothing and push nothing, so their end tags
                // must not pop.
                case "font-resource":
                    break;

                case "image-resource":
                    break;

                case "canvas":
                    break;
                default:
                    // Names not handled here fall through to drawing elements and then chart
                    // elements; unknown names build nothing.
                    OnStartDrawingElement(elementName, attributes);
                    break;
            }
        }

        /// <summary>
        /// Handles the start element events of drawing elements
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="attributes"></param>
        private void OnStartDrawingElement(string elementName, Dictionary<string, string> attributes)
        {
            switch (elementName)
            {
                case "quad-bez-to":
                    //create a new drawing object and add it as a child to our current parent
                    QuadBezToObject quadBezToObject = new QuadBezToObject();
                    quadBezToObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(quadBezToObject);
                    m_ObjectStack.Push(quadBezToObject);
                    break;

                case "move-to":
                    //create a new drawing object and add it as a child to our current parent
                    MoveToObject moveToObject = new MoveToObject();
                    moveToObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(moveToObject);
                    m_ObjectStack.Push(moveToObject);
                    break;

                case "sub-path":
                    //create a new drawing object and add it as a child to our current parent
                    SubPathObject subPathObject = new SubPathObject();
                    subPathObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(subPathObject);
                    m_ObjectStack.Push(subPathObject);
                    break;

                case "line-to":
                    //create a new drawing line-to object and add it as a child to our current parent
                    LineToObject lineObject = new LineToObject();
                    lineObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(lineObject);
                    m_ObjectStack.Push(lineObject);
                    break;

                case "curve-to":
                    //create a new drawing curve-to object and add it as a child to our current parent
                    CurveToObject curveObject = new CurveToObject();
                    curveObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(curveObject);
                    m_ObjectStack.Push(curveObject);
                    break;

                case "arc-to":
                    //create a new drawing arc to object and add it as a child to our current parent
                    ArcToObject arcObject = new ArcToObject();
                    arcObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(arcObject);
                    m_ObjectStack.Push(arcObject);
                    break;

                case "path":
                    //create a new drawing path object and add it as a child to our current parent
                    PathObject pathObject = new PathObject();
                    pathObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(pathObject);
                    m_ObjectStack.Push(pathObject);
                    break;

                case "rect":
                    //create a new drawing object and add it as a child to our current parent
                    RectObject rectObject = new RectObject();
                    rectObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(rectObject);
                    m_ObjectStack.Push(rectObject);
                    break;

                case "oval":
                    //create a new drawing oval object and add it as a child to our current parent
                    OvalObject ovalObject = new OvalObject();
                    ovalObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(ovalObject);
                    m_ObjectStack.Push(ovalObject);
                    break;

                case "round-rect":
                    //create a new drawing round rect object and add it as a child to our current parent
                    RoundRectObject roundrectObject = new RoundRectObject();
                    roundrectObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(roundrectObject);
                    m_ObjectStack.Push(roundrectObject);
                    break;

                case "color":
                    //create a new drawing color object and add it as a child to our current parent
                    ColorObject colorObject = new ColorObject();
                    colorObject.Attributes = attributes;
                    // The colour is stored as an upper-case hex string; missing r, g or b, or
                    // values outside 0..255, make byte.Parse throw.
                    colorObject.hexRGBcolor = ColorHelper.GetGuaranteedRGBHexColorString(GetDrawingColor(attributes).Color).ToUpper();
                    m_ObjectStack.Peek().AddChildren(colorObject);
                    m_ObjectStack.Push(colorObject);
                    break;

                case "weight":
                    //create a new drawing weight object and add it as a child to our current parent
                    WeightObject weightObject = new WeightObject();
                    weightObject.Attributes = attributes;
                    m_ObjectStack.Peek().AddChildren(weightObject);
                    m_ObjectStack.Push(weightObject);
                    break;


                case "fill":
                    {
                        //create a new fill object and add it as a child to our current parent
                        FillObject fill = new FillObject();
                        // Fill and stroke take no attributes; their settings come from child
                        // elements such as color and weight.
                        m_ObjectStack.Peek().AddChildren(fill);
                        m_ObjectStack.Push(fill);
                        break;
                    }

                case "stroke":
                    {
                        //create a new stroke object and add it as a child to our current parent
                        StrokeObject stroke = new StrokeObject();
                        m_ObjectStack.Peek().AddChildren(stroke);
                        m_ObjectStack.Push(stroke);
                        break;
                    }

                // Already handled by the start-element switch, so these never arrive here.
                case "drawing":
                case "img":
                    break;

                default:
                    OnStartChartElement(elementName, attributes);
                    break;
            }
        }

        private void OnStartChartElement(string elementName, Dictionary<string, string> attributes)
        {
            switch (elementName)
            {
                case "chart":
                    {
                        ChartObject chartObject = new ChartObject();
                        chartObject.Attributes = attributes;
                        m_ObjectStack.Peek().AddChildren(chartObject);
                        m_ObjectStack.Push(chartObject);
                        break;
                    }

                case "chart-data":
                    break;

                case "series":
                    {
                        ChartSeriesObject chartSeriesObject = new ChartSeriesObject();
                        chartSeriesObject.Attributes = attributes;
                        m_ObjectStack.Peek().AddChildren(chartSeriesObject);
                        m_ObjectStack.Push(chartSeriesObject);
                        break;
                    }

                case "data":
                    {
                        ChartDataObject chartDataObject = new ChartDataObject();
                        chartDataObject.Attributes = attributes;
                        m_ObjectStack.Peek().AddChildren(chartDataObject);
                        m_ObjectStack.Push(chartDataObject);
                        break;
                    }

                default:
                    break;
            }
        }

        /// <summary>
        /// Gets drawing color info out of the attribute dicitonary
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        private SolidBrush GetDrawingColor(Dictionary<string, string> attributes)
        {
            string red, blue, green;
            // Alpha defaults to fully opaque when the a attribute is absent.
            string alpha = "255";

            attributes.TryGetValue("r", out red);
            attributes.TryGetValue("g", out green);
            attributes.TryGetValue("b", out blue);
            if (attributes.ContainsKey("a"))
                alpha = attributes["a"];

            return new SolidBrush(Color.FromArgb(byte.Parse(alpha), byte.Parse(red), byte.Parse(green), byte.Parse(blue)));
        }

        private void ExtractDrawingInfo(string elementName, Dictionary<string, string> attributes)
        {
        }

        /// <summary>
        /// Handle element closing events
        /// </summary>
        /// <param name="elementName"></param>
        private void OnEndElement(string elementName)
        {
            switch (elementName)
            {
                // Pops only when an object was pushed; a bullet drawing or a skipped image pushed
                // nothing.
                case "drawing":
                case "img":
                    //see above, handle bullet edge case
                    if (!m_foundBulletDrawing)
                        m_ObjectStack.Pop();
                    break;

                case "page":
                case "para":
                case "table":
                case "table-header":
                case "table-footer":
                case "table-body":
                case "table-cell":
                case "table-row":
                case "text":
                case "annotation":
                case "container":
                    m_ObjectStack.Pop();
                    break;
                // Closing a canvas ends bullet mode, so images after it are built again.
                case "canvas":
                    m_foundBulletDrawing = false;
                    break;
                default:
                    OnEndDrawingElement(elementName);
                    break;
            }
        }

        private void OnEndDrawingElement(string elementName)
        {
            switch (elementName)
            {
                #region Drawing Objects

                case "move-to":
                case "line-to":
                case "curve-to":
                case "arc-to":
                case "quad-bez-to":
                case "round-rect":
                case "oval":
                case "color":
                case "weight":
                case "rect":
                case "stroke":
                case "fill":
                case "path":
                case "sub-path":
                    m_ObjectStack.Pop();
                    break;
                #endregion

                case "ellipse":
                case "img":
                case "drawing":
                    break;
                default:
                    OnEndChartElement(elementName);
                    break;
            }
        }

        private void OnEndChartElement(string elementName)
        {
            switch (elementName)
            {
                case "chart":
                case "series":
                case "data":
                    m_ObjectStack.Pop();
                    break;

                default:
                    break;

            }
        }

        /// <summary>
        /// Handle appending text element streams to document objects
        /// </summary>
        /// <param name="text"></param>
        private void OnText(string text)
        {
            // Exact type match, so text under subclasses of TextObject or other objects is
            // dropped; a second text node replaces the first.
            if (m_ObjectStack.Peek().GetType() == typeof(TextObject))
                ((TextObject)m_ObjectStack.Peek()).Text = text;
        }

        #region Matrix Calculations

        /// <summary>
        /// Safely invert the given matrix; if it cannot be inverted
        /// then we return the identity matrix instead.
        /// </summary>
        /// <param name="m">Matrix to inverter</param>
        private Matrix Inverse(Matrix m)
        {
            // GDI+ Elements order is m11, m12, m21, m22, dx, dy.
            float m11 = m.Elements[0];
            float m12 = m.Elements[1];
            float m21 = m.Elements[2];
            float m22 = m.Elements[3];
            float m31 = m.Elements[4];
            float m32 = m.Elements[5];

            // Determinant of the 2x2 linear part; the translation never makes a matrix singular.
            float det = m11 * m22 - m12 * m21;

            if (det == 0)
            {
                //0 determinant, identity matrix instead
                return new Matrix(1, 0, 0, 1, 0, 0);
            }

            // Closed-form inverse of the affine matrix; for example scale 2 with offset (4, 6)
            // inverts to scale 0.5 with offset (-2, -3).
            return new Matrix(m22 / det, -m12 / det, -m21 / det, m11 / det, (-m22 * m31 + m21 * m32) / det, (m12 * m31 - m11 * m32) / det);
        }

        /// <summary>
        /// Examines the given element for a matrix string and returns
        /// a matrix extracted from it.
        /// </summary>
        /// <param name="element">The XML string data from the element</param>
        /// <returns>A parsed matrix</returns>
        private Matrix ParseTransformAttribute(string element)
        {
            float[] numArray = new float[6];
            String[] _seperators = new String[] { ")", "(", ",", " " };
            // Splitting on brackets, commas and spaces accepts forms like "matrix(1,0,0,1,5,5)"
            // with the leading word removed; fewer than six numbers throws.
            String[] strArray = element.Split(_seperators, StringSplitOptions.RemoveEmptyEntries);

            numArray[0] = (float)Convert.ToDouble(strArray[0]);
            numArray[1] = (float)Convert.ToDouble(strArray[1]);
            numArray[2] = (float)Convert.ToDouble(strArray[2]);
            numArray[3] = (float)Convert.ToDouble(strArray[3]);
            numArray[4] = (float)Convert.ToDouble(strArray[4]);
            numArray[5] = (float)Convert.ToDouble(strArray[5]);

            return new Matrix(numArray[0], numArray[1], numArray[2], numArray[3], numArray[4], numArray[5]);
        }

        #endregion

        /// <summary>
        /// Maps a border style value to width: 0 gives 0, 1 gives 1, 2 to 4 give 2, and everything
        /// else, including negatives, gives 3.
        /// </summary>
        public static int GetBorderWidth(int borderStyleValue)
        {

            if (borderStyleValue == 0)
                return 0;

            if (borderStyleValue == 1)
                return 1;

            if (borderStyleValue > 1 && borderStyleValue < 5)//dotted to solid
                return 2;

            return 3;
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }

}
