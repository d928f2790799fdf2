/*
 * Turns a flat, ordered list of start, end and text items describing one fixed-layout page into a
 * tree of HTML output objects rooted at an HtmlPage. ConvertFixedToOm resets the converter's state
 * and walks the list with one shared cursor, m_position. Most Extract methods are entered with the
 * cursor on their start item. They recurse into the child kinds they know and skip all others,
 * then return with the cursor on their matching end item, or at the end of the list, so the
 * caller's loop step moves past it. Absolutely positioned drawings also get order and parent ids
 * from running counters and may be put straight into the page's in-flow, front or back lists,
 * which is why callers skip drawings that have a nonzero ParentId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Silverlight;
using RallaRen.DocumentConversion.HtmlOutput.Objects;
using RallaRen.DocumentConversion.HtmlOutput.Objects.SVG;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.Thumbnails.WPFRenderer;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class OmConverter
    {
        /// <summary>
        /// Shared read cursor into m_elements; every Extract method advances it, so the order of
        /// their calls follows the order of the items.
        /// </summary>
        private int m_position;
        /// <summary>
        /// Page info for the current call; supplies HasZIndex for drawing placement and InputFormat
        /// for containers and the chart reordering.
        /// </summary>
        private FixedDocumentPageInfo m_pgInfo;
        private Page m_inMemPage;
        /// <summary>
        /// Both dictionaries are passed unchanged to the HtmlPage and to each HtmlImage.
        /// </summary>
        private Dictionary<string, string> m_paths;
        private Dictionary<string, byte[]> m_outResources;
        /// <summary>
        /// Running image count for the current call; it is incremented before each image is built,
        /// so the first image is given 1.
        /// </summary>
        private int elementNumber;
        /// <summary>
        /// Page being built; ExtractDrawing adds positioned drawings to its lists directly, not
        /// only through return values.
        /// </summary>
        private HtmlPage page;
        /// <summary>
        /// Last id handed out to a parent of a positioned drawing; 0 means none yet, so the first
        /// id given is 1.
        /// </summary>
        private int elementId;
        /// <summary>
        /// Last OrderId given to an absolutely positioned drawing in the current call.
        /// </summary>
        private int drawingOrderId;
        private List<FixedXmlElement> m_elements;
        /// <summary>
        /// Running index for text spans; unlike the other counters it is not reset by
        /// ConvertFixedToOm, so numbering continues across calls on the same instance.
        /// </summary>
        private int _currentTextElementIndex;
        /// <summary>
        /// Converts the sequence of FixedXmlElements into a HtmlPage object
        /// </summary>
        /// <param name="elements">Sequence of fixed elements</param>
        /// <returns>a HtmlPage object</returns>
        public HtmlPage ConvertFixedToOm(List<FixedXmlElement> elements, FixedDocumentPageInfo pgInfo, Page inMemPage, Dictionary<string, string> paths, Dictionary<string, byte[]> outResources)
        {
            this.m_pgInfo = pgInfo;
            this.m_inMemPage = inMemPage;
            this.m_paths = paths;
            this.m_outResources = outResources;
            // Every counter except _currentTextElementIndex restarts for each page.
            this.m_position = 0;
            this.elementNumber = 0;
            this.elementId = 0;
            this.drawingOrderId = 0;
            this.m_elements = elements;
            // Precondition: elements holds at least one item, and the first item's attributes set
            // up the page; the loop below starts again at index 0, so that item also goes through
            // the switch.
            this.page = new HtmlPage(m_elements[m_position].Attributes, this.m_inMemPage, this.m_paths, this.m_outResources);

            while (m_position < m_elements.Count)
            {
                // Only these top-level kinds become objects; any other item, including leftover
                // end items, is passed over by the loop step.
                switch (m_elements[m_position].LocalName)
                {
                    case "table":
                        Table table = this.ExtractTable(this.page);
                        this.page.InFlowElements.Add(table);
                        break;
                    case "para":
                        Paragraph paragraph = this.ExtractParagraph(this.page);
                        this.page.InFlowElements.Add(paragraph);
                        break;
                    case "drawing":
                        Drawing drawing = this.ExtractDrawing(this.page);
                        // When ExtractDrawing takes its absolute-position branch it gives the
                        // drawing a nonzero ParentId and has already added it to one of the page's
                        // lists, so adding it here as well would list it twice.
                        if (drawing.ParentId != 0)
                        {
                            // we don't want to put un-resolved relations as direct children under the Page.
                            // since we care about pos = absoulte (which creates OrderId), we might have much
                            // more engery there. But for now, we're comfortable putting them at the end.
                            // the diff between when Parent is top level.
                            break;
                        }
                        this.page.InFlowElements.Add(drawing);
                        break;
                    case "canvas":
                        Canvas canvas = this.ExtractCanvas(this.page);
                        this.page.InFlowElements.Add(canvas);
                        break;
                    default:
                        break;
                }
                // Each Extract call leaves the cursor on the item it stopped at, so this step
                // moves past it.
                ++this.m_position;
            }
            // A zero height or width from the page attributes is replaced by this fixed fallback
            // size.
            if (page.Height == 0)
                page.Height = 1054;
            if (page.Width == 0)
                page.Width = 816;
            return this.page;
        }

        /// <summary>
        /// Extracts a table object
        /// </summary>
        /// <returns>A table object</returns>
        public Table ExtractTable(HtmlElement parent)
        {
            // Unlike most Extract methods this one does not step past its start item first; that
            // item falls to the default case, and the loop stops on the table's end item, leaving
            // the cursor there.
            Table tbl = new Table(this.m_elements[this.m_position].Attributes, parent);
            double maxWidth = 0;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("table"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "table-column":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            // Example: repeat=3 with width=100 adds three entries of 100 to
                            // ColumnWidths and raises maxWidth by 300.
                            int repeatCount = 1;
                            if (this.m_elements[this.m_position].Attributes.ContainsKey("repeat"))
                            {
                                repeatCount = HtmlUtils.ParseInt(this.m_elements[this.m_position].Attributes["repeat"]);
                            }

                            for (int i = 1; i <= repeatCount; ++i)
                            {
                                tbl.ColumnWidths.Add(HtmlUtils.ParseDouble(this.m_elements[this.m_position].Attributes["width"]));
                                maxWidth = maxWidth + HtmlUtils.ParseDouble(this.m_elements[this.m_position].Attributes["width"]);
                            }
                        }
                        break;
                    case "table-row":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            TableRow row = this.ExtractRow(tbl);
                            tbl.TableRows.Add(row);
                            // The table's width ends as the larger of the summed column widths and
                            // the widest row; a row can be wider than its columns when unwrapped
                            // cell content overflows.
                            if (row.Width > maxWidth)
                                maxWidth = row.Width;
                        }
                        break;
                    default:
                        break;
                }
                if (this.m_elements[this.m_position].LocalName == "table" && this.m_elements[this.m_position].ElementType == FixedXmlElement.Type.End)
                    break;// this is the end of the table
                ++this.m_position;
            }
            tbl.Width = maxWidth;
            return tbl;
        }

        /// <summary>
        /// Extracts a table-row
        /// </summary>
        /// <param name="table">Table that contains the row</param>
        /// <returns>A table-row object</returns>
        private TableRow ExtractRow(Table table)
        {
            TableRow row = new TableRow(this.m_elements[this.m_position].Attributes, table);
            // The row height set by its constructor is added to the table at once, so the table's
            // height accumulates over its rows.
            table.Height += row.Height;
            ++this.m_position;
            double width = 0d;
            double calculatedWidth = 0d;
            // i steps once per row-level item; ExtractCell leaves the cursor on the cell's end
            // item, so a whole cell counts as one step and i picks that cell's entry in
            // ColumnWidths.
            int i = 0;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("table-row"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "table-cell":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            TableCell cell = this.ExtractCell(row);
                            row.TableCells.Add(cell);
                            var cellwidth = cell.GetMaxWidth();
                            // Example with columns of 100 and 100: an unwrapped first cell 150
                            // wide gives calculatedWidth 0+150 = 150; a second cell 50 wide then
                            // gives max(150, 100+100) = 200, while an unwrapped second cell 180
                            // wide would give 100+180 = 280.
                            if (cellwidth > table.ColumnWidths[i] && !cell.Wrap)
                            {
                                calculatedWidth = width + cellwidth;
                            }
                            else
                            {
                                calculatedWidth = Math.Max(calculatedWidth, width + table.ColumnWidths[i]);
                            }
                            // width always advances by the column width, not the content width, so
                            // each cell starts at its column's offset.
                            width = width + table.ColumnWidths[i];
                        }
                        break;
                }
                i++;
                ++this.m_position;
            }
            row.Width = calculatedWidth;
            return row;
        }
        /// <summary>
        /// Extracts a table-cell
        /// </summary>
        /// <param name="parent">Row that contains the cell</param>
        /// <returns>A table-cell object</returns>
        private TableCell ExtractCell(HtmlElement parent)
        {
            // Paragraphs, nested tables and bookmarks are collected in document order; nested
            // calls return on their own end items, so an inner table's cells cannot end this cell
            // early.
            TableCell cell = new TableCell(this.m_elements[this.m_position].Attributes, parent);
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("table-cell"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "para":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            Paragraph paragraph = this.ExtractParagraph(cell);
                            cell.Elements.Add(paragraph);
                        }
                        break;
                    case "table":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            Table table = this.ExtractTable(cell);
                            cell.Elements.Add(table);
                        }
                        break;
                    case "bookmark":
                        Bookmark Bookmark = new Bookmark(m_elements[m_position].Attributes);
                        cell.Elements.Add(Bookmark);
                        break;
                    default:
                        break;
                }
                ++this.m_position;
            }
            return cell;
        }
        /// <summary>
        /// Extracts a paragraph
        /// </summary>
        /// <param name="parent">Element that contains the paragraph</param>
        /// <returns>A paragraph object</returns>
        private Paragraph ExtractParagraph(HtmlElement parent)
        {
            Paragraph paragraph = new Paragraph(this.m_elements[this.m_position].Attributes, parent);
            ++this.m_position;

            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("para"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "canvas":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            Canvas canvas = this.ExtractCanvas(paragraph);
                            paragraph.Elements.Add(canvas);
                        }
                        break;
                    case "size":
                        // Size items are the only children besides canvases that affect the
                        // paragraph; each of width and height is set only when its attribute is
                        // present.
                        if (this.m_elements[this.m_position].Attributes.ContainsKey("width"))
                        {
                            paragraph.Width = HtmlUtils.ParseDouble(this.m_elements[this.m_position].Attributes["width"]);
                        }
                        if (this.m_elements[this.m_position].Attributes.ContainsKey("height"))
                        {
                            paragraph.Height = HtmlUtils.ParseDouble(this.m_elements[this.m_position].Attributes["height"]);
                        }
                        break;
                    default:
                        break;
                }
                ++this.m_position;
            }
            return paragraph;
        }
        /// <summary>
        /// Extracts a canvas
        /// </summary>
        /// <returns>A Omcanvas object</returns>
        private Canvas ExtractCanvas(HtmlElement parent)
        {
            Canvas canvas = new Canvas(this.m_elements[this.m_position].Attributes, parent);
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("canvas"))
            {
                Table table;
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "text":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            // The span's text is read from the item right after the start item;
                            // the cursor is not moved here, so later loop steps pass over that
                            // text item.
                            var txtElement = new Span(m_elements[m_position].Attributes,m_elements[m_position + 1].Text, parent);
                            // Each span takes the current counter value before it is increased,
                            // e.g. 0, 1, 2 for the first three spans read by a new instance.
                            txtElement.TextElementIndex = this._currentTextElementIndex++;
                            canvas.Elements.Add(txtElement);
                        }
                        break;
                    case "annotation":
                        // Only start items whose type is lineBreak produce output, as an HTML line
                        // break.
                        if (this.m_elements[this.m_position].IsStartElement && m_elements[m_position].Attributes["type"] == "lineBreak")
                        {
                            canvas.Elements.Add(new Annotation("<br/>", parent));
                        }
                        break;
                    case "table":
                        table = this.ExtractTable(canvas);
                        canvas.Elements.Add(table);
                        break;
                    case "drawing":
                        Drawing drawing = this.ExtractDrawing(canvas);
                        // As in ConvertFixedToOm, a positioned drawing already put into a page
                        // list is not also nested in this canvas.
                        if (drawing.ParentId != 0)
                        {
                            // we don't want to put un-resolved relations as direct children under the Page.
                            // since we care about pos = absoulte (which creates OrderId), we might have much
                            // more engery there. But for now, we're comfortable putting them at the end.
                            // the diff between when Parent is top level.
                            break;
                        }
                        canvas.Elements.Add(drawing);
                        break;
                    case "container":
                        var container = ExtractContainer(canvas);
                        canvas.Elements.Add(container);
                        break;
                    case "bookmark":
                        Bookmark Bookmark = new Bookmark(m_elements[m_position].Attributes);
                        canvas.Elements.Add(Bookmark);
                        break;
                    default:
                        break;
                }
                ++this.m_position;
            }
            return canvas;
        }

        private Drawing ExtractDrawing(HtmlElement parent)
        {
            // Kept so the drawing's own start item can be read again after the loop has moved the
            // cursor to its end item.
            int startPosition = m_position;
            Drawing drawing = new Drawing(this.m_elements[this.m_position].Attributes, parent);

            ++this.m_position;
            bool isClip = false;
            bool isTextPath = false;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("drawing"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "img":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            // The count goes to HtmlImage together with the page number and the
                            // page's resource map.
                            this.elementNumber++;
                            HtmlImage img = new HtmlImage(this.m_elements[this.m_position].Attributes, HtmlRenderer.GetPageNumber(this.m_inMemPage), this.elementNumber, this.m_paths, this.m_outResources, WPFUtilsOutput.GetResourceMap(this.m_inMemPage), drawing);
                            drawing.Elements.Add(img);
                        }
                        break;
                    case "drawing":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            Drawing child = this.ExtractDrawing(drawing);
                            drawing.Elements.Add(child);
                        }
                        break;
                    case "para":
                        Paragraph paragraph = this.ExtractParagraph(drawing);
                        drawing.Elements.Add(paragraph);
                        break;
                    case "container":
                        var container = ExtractContainer(drawing);
                        drawing.Elements.Add(container);
                        break;
                    case "clip-path":
                        // The flag is set on the clip-path start item and cleared on its end item,
                        // so only paths between them become the clip path; text-path works the
                        // same way, and the clip check comes first when both are open.
                        isClip = m_elements[m_position].IsStartElement;
                        break;
                    case "text-path":
                        isTextPath = m_elements[m_position].IsStartElement;
                        break;
                    case "path":
                        SVGPath path = this.ExtractPath(drawing);
                        if (isClip)
                        {
                            drawing.ClipPath = path;
                        } else if (isTextPath)
                        {
                            drawing.TextPath = path;
                        } else
                        {
                            drawing.Shapes.Add(path);
                        }
                        break;
                    case "round-rect":
                    case "rect":
                        var rect = this.ExtractRect(drawing);
                        drawing.Shapes.Add(rect);
                        break;
                    case "oval":
                        var oval = this.ExtractEllipse(drawing);
                        drawing.Shapes.Add(oval);
                        break;
                    case "chart":
                        var chart = this.ExtractChart(drawing);
                        drawing.Elements.Add(chart);
                        break;
                }
                ++this.m_position;
            }

            // order ids
            if (this.m_elements[startPosition].Attributes.ContainsKey("pos") && (this.m_elements[startPosition].Attributes["pos"] == "absolute"))
            {
                this.drawingOrderId++;
                drawing.OrderId = this.drawingOrderId;

                // The drawing is placed on the page when it has no Drawing ancestor or is
                // positioned relative to something other than None.
                if (this.IsTopLevel(drawing) || drawing.HRelativeTo != "None" || drawing.VRelativeTo != "None")
                {
                    // A parent gets an id from the shared counter the first time a positioned
                    // child needs one, so later siblings reuse it; the first such parent gets 1.
                    if (parent != null && parent.ElementId == 0)
                    {
                        this.elementId++;
                        parent.ElementId = this.elementId;
                    }
                    // With a null parent the drawing takes the latest id handed out, which is 0 if
                    // none has been.
                    drawing.ParentId = parent != null ? parent.ElementId : this.elementId;

                    // With z-index data, 0 keeps the drawing in flow, a positive value puts it in
                    // front and a negative value behind; without it every placed drawing goes in
                    // flow.
                    if (m_pgInfo.HasZIndex)
                    {
                        if (drawing.ZIndex == 0)
                            this.page.InFlowElements.Add(drawing);
                        else if (drawing.ZIndex > 0)
                            this.page.FrontCanvasElements.Add(drawing);
                        else
                            this.page.BackCanvasElements.Add(drawing);
                    }
                    else
                    {
                        this.page.InFlowElements.Add(drawing);
                    }
                }
            }

            return drawing;
        }

        private Chart ExtractChart(HtmlElement parent)
        {
            Chart chart = null;
            // chartType stays empty when there is no type attribute, and the same string is later
            // passed to FixBarChartView.
            string chartType = string.Empty;
           if ( this.m_elements[this.m_position].Attributes != null && this.m_elements[this.m_position].Attributes.ContainsKey("type"))
            {
                chartType = this.m_elements[this.m_position].Attributes["type"];
                // BarChart and LineChart default to just new Chart;
                // the other charts are not considered different enough to dedicate classes or attributes.
                if (chartType == "BubbleChart")// it's very different
                    chart = new BubbleChart(this.m_elements[this.m_position].Attributes, parent);
               else
                {
                    switch (chartType)
                    {
                        case "PieChart": // these are similar 
                        case "DoughnutChart":
                            chart = new PieChart(this.m_elements[this.m_position].Attributes, parent);
                            break;
                        case "ScatterChart":
                            chart = new ScatterChart(this.m_elements[this.m_position].Attributes, parent);
                            break;
                        case "StockChart":
                            chart = new StockChart(this.m_elements[this.m_position].Attributes, parent);
                            break;
                        default:
                            chart = new Chart(this.m_elements[this.m_position].Attributes, parent);
                            break;
                    }
                }
            }
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("chart"))
            {
                // Only series items are read; each ExtractSeries call consumes items up to its own
                // end item.
                if (this.m_elements[this.m_position].LocalName == "series")
                {
                    Series series = this.ExtractSeries(chartType);
                    chart.SeriesList.Add(series);
                }
                ++this.m_position;
            }
            // Validate runs on the finished series list, before the ppt/pptx reordering.
            chart.Validate();
            FixBarChartView(chart, chartType);
            return chart;
        }

        /// <summary>
        /// Changes data order only for ppt or pptx input whose chart has reverseOrder equal to
        /// false in any letter case. Bar charts get each series' categories reversed. Then, for any
        /// chart type, the series list itself is reversed when the first series is not
        /// PercentStacked and the series use more than one distinct AxisID: axis ids 1, 1, 2 give
        /// two distinct values and trigger it, while 1, 1, 1 do not.
        /// </summary>
        private void FixBarChartView(Chart chart, string chartType)
        {
            // If we have reverseOrder info and InputFormat is ppt/ppx
            // Check if there is any redundant Reverse()
            if (chart.CheckAttributeKey("reverseOrder") && IsPptOrPptx &&
                chart.GetAttributeValue("reverseOrder").Equals("false", StringComparison.CurrentCultureIgnoreCase))
            {
                //Case 1: The input data has reverseOrder = false
                if (chartType.Equals("BarChart", StringComparison.CurrentCultureIgnoreCase))
                {
                    //a. The chart is a BarChart, remove the `Reverse`
                    chart.SeriesList.ForEach(x => { x.Categories.Reverse(); });
                }
                
                if (chart.SeriesList.Count != 0 && !chart.SeriesList[0].Grouping.Equals("PercentStacked", StringComparison.CurrentCultureIgnoreCase))
                {
                    //b. The chart is either BarChart or LineChart,
                    //remove the `Reverse` unless it is clustered column
                    // There are cases where there is one AxisID for charts like
                    // BubbleChart, StockChart in which case we should not reverse.
                    if (chart.SeriesList.Select(x => x.AxisID).Distinct().Count() != 1)
                    {
                        chart.SeriesList.Reverse();
                    }
                }
            }
        }

        private Boolean IsPptOrPptx
        {
            get
            {
                // input format should be ppt or pptx
                return m_pgInfo.InputFormat == InputFormat.PPTDocument ||
                       m_pgInfo.InputFormat == InputFormat.PPTXDocument;
            }
        }

        /// <summary>
        /// Each data start item becomes a Category, appended in document order; other items inside
        /// the series are skipped.
        /// </summary>
        private Series ExtractSeries(string chartType)
        {
            Series series = new Series(this.m_elements[this.m_position].Attributes);
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("series"))
            {
                if (this.m_elements[this.m_position].LocalName == "data" && this.m_elements[this.m_position].IsStartElement)
                {
                    Category category = new Category(this.m_elements[this.m_position].Attributes);
                    series.Categories.Add(category);
                }
                ++this.m_position;
            }
            return series;
        }
        /// <summary>
        /// An element counts as top level when GetAncestor finds no Drawing in its parent chain,
        /// which the constructors set up from the parent arguments.
        /// </summary>
        private bool IsTopLevel(HtmlElement element)
        {
            return element.GetAncestor<Drawing>() == null;
        }

        private Container ExtractContainer(HtmlElement parent)
        {
            // The container also receives the input format; only tables and paragraphs inside it
            // are kept.
            Container container = new Container(this.m_elements[this.m_position].Attributes, parent, m_pgInfo.InputFormat);
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("container"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "table":
                        Table table = this.ExtractTable(container);
                        container.Elements.Add(table);
                        break;
                    case "para":
                        Paragraph paragraph = this.ExtractParagraph(container);
                        container.Elements.Add(paragraph);
                        break;
                    default:
                        break;
                }
                ++this.m_position;
            }
            return container;
        }
        /// <summary>
        /// Handles both rect and round-rect: the current item's name picks the SVG class, and the
        /// loop stops on the end item of either name.
        /// </summary>
        private SVGElement ExtractRect(Drawing parent)
        {
            SVGElement svgElement = null;
            if (this.m_elements[this.m_position].LocalName == "round-rect")
            {
                svgElement = new SVGRoundRect(this.m_elements[this.m_position].Attributes, parent);
            } else
            {
                svgElement = new SVGRect(this.m_elements[this.m_position].Attributes, parent);
            }

            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && (!this.m_elements[this.m_position].EndOf("rect") && 
                !this.m_elements[this.m_position].EndOf("round-rect")))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "stroke":
                        this.ExtractStrokeProperties(svgElement);
                        break;
                    case "fill":
                        this.ExtractFillProperties(svgElement);
                        break;
                }
                ++this.m_position;
            }
            return svgElement;
        }
        private SVGEllipse ExtractEllipse(Drawing parent)
        {
            // Oval items become an SVG ellipse with the same stroke and fill handling as
            // rectangles.
            SVGEllipse svgElement = new SVGEllipse(this.m_elements[this.m_position].Attributes, parent);
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("oval"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "stroke":
                        this.ExtractStrokeProperties(svgElement);
                        break;
                    case "fill":
                        this.ExtractFillProperties(svgElement);
                        break;
                }
                ++this.m_position;
            }
            return svgElement;
        }
        private SVGPath ExtractPath(Drawing parent)
        {
            // Sub-paths are added in document order, and stroke and fill children set the path's
            // own paint.
            SVGPath svgPath = new SVGPath(this.m_elements[this.m_position].Attributes, parent);
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("path"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "sub-path":
                        SVGSubPath svgSubPath = this.ExtractSubPath(svgPath);
                        svgPath.AddSubPath(svgSubPath);
                        break;
                    case "stroke":
                        this.ExtractStrokeProperties(svgPath);
                        break;
                    case "fill":
                        this.ExtractFillProperties(svgPath);
                        break;
                }
                ++this.m_position;
            }
            return svgPath;
        }
        private SVGSubPath ExtractSubPath(SVGPath parent)
        {
            // Only start items add an instruction, and instructions are kept in document order.
            SVGSubPath svgSubPath = new SVGSubPath(this.m_elements[this.m_position].Attributes, parent);
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("sub-path"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "move-to":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            MoveTo moveTo = new MoveTo(this.m_elements[this.m_position].Attributes);
                            svgSubPath.AddInstruction(moveTo);
                        }
                        break;
                    case "line-to":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            LineTo lineTo = new LineTo(this.m_elements[this.m_position].Attributes);
                            svgSubPath.AddInstruction(lineTo);
                        }
                        break;
                    case "curve-to":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            CurveTo curveTo = new CurveTo(this.m_elements[this.m_position].Attributes);
                            svgSubPath.AddInstruction(curveTo);
                        }
                        break;
                    case "quad-bez-to":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            QuadBezTo quadBezTo = new QuadBezTo(this.m_elements[this.m_position].Attributes);
                            svgSubPath.AddInstruction(quadBezTo);
                        }
                        break;
                    case "arc-to":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            ArcTo arcTo = new ArcTo(this.m_elements[this.m_position].Attributes);
                            svgSubPath.AddInstruction(arcTo);
                        }
                        break;
                }
                ++this.m_position;
            }
            return svgSubPath;
        }
        private SVGGradient ExtractGradient()
        {
            SVGGradient svgGradient = null;
            // A Path attribute selects a radial gradient; without it the gradient is linear.
            if (this.m_elements[this.m_position].Attributes != null && this.m_elements[this.m_position].Attributes.ContainsKey("Path"))
            {
                svgGradient = new SVGRadialGradient(this.m_elements[this.m_position].Attributes);
            } else
            {
                svgGradient = new SVGLinearGradient(this.m_elements[this.m_position].Attributes);
            }
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("gradient"))
            {
                // Each stop is built from its start item plus the next item, and the extra step
                // skips that next item so it is not read again as a stop.
                if (this.m_elements[this.m_position].IsStartElement)
                {
                    SVGGradientStop gradientStop = new
                    SVGGradientStop(m_elements[m_position].Attributes,
                    m_elements[m_position + 1].Attributes);
                    ++this.m_position;
                    svgGradient.GradientStops.Add(gradientStop);
                }
                ++this.m_position;
            }
            return svgGradient;
        }
        private void ExtractFillProperties(SVGElement svgElement)
        {
            // Entered on the fill start item and returns on its end item, so the caller's loop
            // step moves past it.
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("fill"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "color":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            // Example: r=255, g=0, b=0, a=128 give Fill rgb(255,0,0) and
                            // FillOpacity 128/255, about 0.5.
                            svgElement.Fill = "rgb(" +
                                this.m_elements[this.m_position].Attributes["r"] + "," +
                                this.m_elements[this.m_position].Attributes["g"] + "," +
                                this.m_elements[this.m_position].Attributes["b"] + ")";

                            svgElement.FillOpacity = HtmlUtils.ParseDouble(this.m_elements[this.m_position].Attributes["a"]) / 255;
                        }
                        break;
                    case "gradient":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            var svgGradient = ExtractGradient();
                            svgElement.GradientFill = svgGradient;
                            svgElement.Fill = "url(#gradient";

                        }
                        break;
                    case "stroke":
                        // A stroke nested in a fill consumes items up to its own end item, and the
                        // fill loop then carries on after it.
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            ExtractStrokeProperties(svgElement);
                        }
                        break;
                    case "pattern":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            ExtractPattern(svgElement);
                        }
                        break;

                }
                ++this.m_position;
            }
        }

        private void ExtractPattern(SVGElement svgElement)
        {
            // Reads only the name attribute and does not move the cursor; each call looks the
            // pattern up in a newly created predefined pattern library.
            var patternName = m_elements[m_position].Attributes["name"];
            svgElement.PatternFill = QueryPatternByName(patternName, new PptxPredefinedPatternLibrary());
        }
        
        private SVGPattern QueryPatternByName(string patternName, IPatternLibrary patternLibrary)
        {
           return patternLibrary.PatternByName(patternName);
        }

        private void ExtractStrokeProperties(SVGElement element)
        {
            // Entered on the stroke start item and returns on its end item; opacity is worked out
            // as for fills, alpha divided by 255.
            ++this.m_position;
            while (this.m_position < this.m_elements.Count() && !this.m_elements[this.m_position].EndOf("stroke"))
            {
                switch (this.m_elements[this.m_position].LocalName)
                {
                    case "dash-array":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            // The dash pattern is copied as given, without parsing.
                            element.StrokeDashArray = this.m_elements[this.m_position].Attributes["val"];
                        }
                        break;
                    case "color":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            element.Stroke = "rgb(" +
                                this.m_elements[this.m_position].Attributes["r"] + "," +
                                this.m_elements[this.m_position].Attributes["g"] + "," +
                                this.m_elements[this.m_position].Attributes["b"] + ")";

                            element.StrokeOpacity = HtmlUtils.ParseDouble(this.m_elements[this.m_position].Attributes["a"]) / 255;
                        }
                        break;
                    case "weight":
                        if (this.m_elements[this.m_position].IsStartElement)
                        {
                            element.StrokeWidth = HtmlUtils.ParseDouble(this.m_elements[this.m_position].Attributes["val"]);
                        }
                        break;
                }
                ++this.m_position;
            }
        }
    }
}
