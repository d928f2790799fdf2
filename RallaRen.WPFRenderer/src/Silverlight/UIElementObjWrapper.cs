/*
 * Builds a tree of wrappers over UIElementObject nodes and writes the XML snippet for a selection
 * from it. AddChildren creates a typed wrapper for each child and decides whether to keep it, and
 * SortByXMLPosition orders every level by source start line. Write then walks the tree, running
 * AdjustObjectProperties, WriteObject and Write on each child in that order. All wrappers share
 * one StreamReader over the source XML and one line counter passed by ref, so raw copying only
 * moves forward through the source. TableWrapper regenerates table markup for the rows touched by
 * rectangles on the shared selection canvas, and SnippetOutput carries the XML and resource keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Xml;

namespace RallaRen.Silverlight
{
    internal class UIElementObjWrapperCompare : System.Collections.Generic.IComparer<UIElementObjWrapper>
    {
        public int Compare(UIElementObjWrapper k1, UIElementObjWrapper k2)
        {
            // A reference-equal pair is the only case that yields 0.
            if (k1 == k2)
            {
                return 0;
            }
            else if (k1.Element.XmlPosition.Start.LineNumber > k2.Element.XmlPosition.Start.LineNumber)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }

    }

    /// <summary>
    /// Snippet to be rendered.
    /// </summary>
    public class SnippetOutput
    {
        /// <summary>
        /// Starts as an empty string and an empty list; DrawingWrapper.UpdateResources appends keys
        /// to the list.
        /// </summary>
        private string m_xml;
        private List<string> m_resourceKeys;
        public SnippetOutput()
        {
            m_xml = "";
            m_resourceKeys = new List<string>();
        }

        /// <summary>
        /// The XML of the snippet
        /// </summary>
        public string SnippetXml
        {
            get
            {
                return m_xml;
            }
            set
            {
                m_xml = value;
            }
        }

        /// <summary>
        /// The keys of the resources used by the snippet
        /// </summary>
        public List<string> ResourceKeys
        {
            get
            {
                return m_resourceKeys;
            }
            set
            {
                m_resourceKeys = value;
            }
        }
    }

    internal class TableRow
    {
        private List<TableCell> m_cells;
        private double m_height;
        /// <summary>
        /// Reads the "height" attribute. When it is missing or fails to parse, TryParse leaves 0,
        /// and WriteObjectImpl writes no height attribute for a row whose height is 0.
        /// </summary>
        internal TableRow(Dictionary<string, string> attributes)
        {
            m_cells = new List<TableCell>();            
            if (attributes.ContainsKey("height"))
            {
                double res = 0;
                double.TryParse(attributes["height"], out res);
                m_height = res;
            }
            else
                m_height = 0;
        }

        internal void AddCell(TableCell cell)
        {
            m_cells.Add(cell);
        }

        internal List<TableCell> Cells
        {
            get { return m_cells; }
        }

        internal double Height
        {
            get { return m_height; }
        }

    }

    /// <summary>
    /// Writes a table as regenerated markup that covers only the rows touched by selection
    /// rectangles. AdjustObjectProperties builds a per-cell selection map, and WriteObject relies
    /// on that map, so the map must be built first, as Write does.
    /// </summary>
    internal class TableWrapper : UIElementObjWrapper
    {
        /// <summary>
        /// Set to false in the constructor; when true, WriteObject first copies the table's source
        /// XML before the regenerated markup.
        /// </summary>
        bool m_writeAll;
        /// <summary>
        /// One list per row of the table body and one flag per cell, in the order of
        /// TableRow.Cells; true means the cell is shown and covered by a selection rectangle.
        /// </summary>
        List<List<bool>> m_tableMapper;
        /// <summary>
        /// The first TableBody child of the table, found during AdjustObjectProperties and read by
        /// WriteObjectImpl for rows and column widths.
        /// </summary>
        TableBody tableBody = null;


        public TableWrapper(UIElementObject elem, UIElementObjWrapper parent, PageObject pageObject, Canvas selectionCanvas)
        : base(elem, parent, pageObject, selectionCanvas)
        {
            m_writeAll = false;
        }

        public override void AdjustObjectProperties(Canvas m_selectionCanvas)
        {
            // With no selection rectangles, no map is built and the fields keep their earlier
            // values.
            if (m_selectionCanvas.Children.Count == 0)
                return;
            AdjustObjectPropertiesImpl(m_selectionCanvas);
        }
        private void AdjustObjectPropertiesImpl(Canvas m_selectionCanvas)
        {

            // Only the first TableBody child is used.
            foreach (UIElementObject uiElem in Element.Children)
            {
                if (uiElem is TableBody)
                {
                    tableBody = (TableBody)uiElem;
                    break;
                }
            }
            if (tableBody == null)
                return;


            List<TableRow> rows = tableBody.Rows;
            if (rows == null)
                return;

            List<TableCell> selectedElements = new List<TableCell>();

            int lineIndex = -1;
            int colIndex = -1;            
            // The map is rebuilt on every call, so it reflects the selection rectangles present at
            // the moment Write reaches this table.
            m_tableMapper = new List<List<bool>>();

            // map the table
            foreach (TableRow row in rows)
            {
                m_tableMapper.Add(new List<bool>());
                colIndex = -1;
                lineIndex++;
                foreach (TableCell cell in row.Cells)
                {
                    colIndex++;
                    // Cells that are not attached under the main window are marked false without
                    // being hit-tested.
                    if (!CheckElementIsInVisualTree(cell.VisualElement))
                    {
                        m_tableMapper[m_tableMapper.Count - 1].Add(false);
                        continue;
                    }
                    if (CheckTableCellInSelection(cell, m_selectionCanvas))
                    {
                        m_tableMapper[m_tableMapper.Count - 1].Add(true);
                        selectedElements.Add(cell);
                        continue;
                    }
                    m_tableMapper[m_tableMapper.Count - 1].Add(false);
                }
            }
          
        }
        /// <summary>
        /// Tests every rectangle on the selection canvas, with the cell and each rectangle measured
        /// relative to the page. A cell counts as selected when an overlap has nonzero width and
        /// covers at least half the cell's height. Example: for a cell 20 high, an overlap 5 wide
        /// and 12 high selects it, while one 8 high does not.
        /// </summary>
        private bool CheckTableCellInSelection(TableCell cell, Canvas m_selectionCanvas)
        {
            bool retVal = false;  
            // try to find if any selection rectangle is covering the element.            
            System.Windows.Rect r = Utils.GetRelativeRect(cell.VisualElement, (System.Windows.FrameworkElement)(m_pageObject.VisualElement as FixedDocumentPage));
            foreach (var item in m_selectionCanvas.Children)
            {
                // The cast requires every child of the selection canvas to be a Rectangle.
                System.Windows.Rect r2 = Utils.GetRelativeRect((System.Windows.Shapes.Rectangle)item, (System.Windows.FrameworkElement)(m_pageObject.VisualElement as FixedDocumentPage));
                r2.Intersect(r);
                // Rect.Intersect turns r2 into Rect.Empty when the two rectangles do not meet.
                if (r2 != System.Windows.Rect.Empty && r2.Width != 0 && r2.Height >= r.Height / 2)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Walks up the visual tree through VisualTreeHelper.GetParent and answers true once the
        /// main window is reached. A null element, or running out of parents first, answers false.
        /// </summary>
        private static bool CheckElementIsInVisualTree(System.Windows.UIElement element)
        {
            if (element == null)
                return false;
            if (System.Windows.Application.Current.MainWindow == element)
                return true;

            return CheckElementIsInVisualTree((System.Windows.UIElement)System.Windows.Media.VisualTreeHelper.GetParent(element));            
        }

        /// <summary>
        /// Descends through first children until it finds a node whose first child is a Text, and
        /// returns that Text. It returns null when the chain ends first. Example: cell, para,
        /// canvas, text returns the text; texts that are not first children are never reached.
        /// </summary>
        private Text ExtractText(TableCell iter)
        {
            Text txt = null;
            UIElementObject tmp = iter;
            while (tmp.Children.Count > 0 && !(tmp.Children[0] is Text))
                tmp = tmp.Children[0];

            if (tmp.Children.Count > 0 && tmp.Children[0] is Text)
                txt = (Text)tmp.Children[0];

            return txt;
        }

        public override void WriteObject(System.IO.StreamReader stmReader, System.Xml.XmlWriter writer, ref int lineCount)
        {
            if (m_writeAll)
                base.WriteObject(stmReader, writer, ref lineCount);
            // The regenerated table markup is always written, whether or not the raw copy ran.
            WriteObjectImpl(stmReader, writer, ref lineCount);
        }

        private void WriteObjectImpl(System.IO.StreamReader stmReader, System.Xml.XmlWriter writer, ref int lineCount)
        {
            // Column widths come from the Table that owns the body, so every table-column is
            // written even when only some rows are selected.
            List<double> widths = ((Table)tableBody.Parent).GetColumnWidth();

            writer.WriteStartElement(SnippetConstants.Table);

            foreach (double width in widths)
            {
                writer.WriteStartElement(SnippetConstants.TableColumn);
                writer.WriteAttributeString(SnippetConstants.Width, width.ToString());
                writer.WriteEndElement();
            }

            writer.WriteStartElement(SnippetConstants.TableBody);

            int beginRowElementIndex = -1,
          endRowElementIndex = -1;
            // Gives -1 for both bounds when the map is missing or has no true flag; in that case
            // the body stays empty.
            FindSelectedTablePart(out beginRowElementIndex, out endRowElementIndex);

            List<TableRow> rows = tableBody.Rows;
            if (beginRowElementIndex != -1 && endRowElementIndex != -1)
            {
                int rowCnt = -1, colCount = -1;
                foreach (List<bool> row in m_tableMapper)
                {
                    rowCnt++;
                    colCount = -1;
                    // Rows outside the selected span are skipped. Inside it, every cell is written
                    // so the table keeps its shape, but text goes only into the flagged cells.
                    // Example: flags [F,F] [F,T] [T,F] [F,F] write rows 1 and 2, with text only in
                    // cell (1,1) and cell (2,0).
                    if (rowCnt < beginRowElementIndex)
                        continue;
                    if (rowCnt > endRowElementIndex)
                        break;

                    writer.WriteStartElement(SnippetConstants.TableRow);
                    if (rows[rowCnt].Height != 0)
                    {
                        writer.WriteAttributeString(SnippetConstants.Height, rows[rowCnt].Height.ToString());
                    }

                    foreach (bool cell in row)
                    {                    
                        colCount++;
                        // The cell index from the map matches row.Cells because the map was built
                        // with one flag per cell in that order.
                        TableCell tc = rows[rowCnt].Cells[colCount];
                        WriteStartCell(writer, tc);
                        CanvasObject cnv = null;
                        // The text comes only from a canvas that is the first child of the cell's
                        // first paragraph.
                        if (tc.Children.Count != 0 && tc.Children[0] is Paragraph)
                        {
                            Paragraph p = (Paragraph)tc.Children[0];
                            // Takes the canvas from the first paragraph's first child, when
                            // the paragraph has one.
                            if (p != null && p.Children.Count > 0 && p.Children[0] is CanvasObject)
                                cnv = (CanvasObject)p.Children[0];
                        }

                        if (cnv != null)
                        {
                            if (cell)
                            {
                                // The foreach casts every child of the canvas to Text, so a
                                // flagged cell's canvas must hold only Text children.
                                foreach (Text item in cnv.Children)
                                {                                
                                    WriteCell(writer, item, item.InnerText);
                                }
                            }
                        }
                        

                        // Closes the para and canvas elements opened by WriteStartCell, then the
                        // cell itself.
                        WriteEndCell(writer, tc);
                    }
                    writer.WriteEndElement();
                }
            }
            // close the </table-body> and </table>
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a text element carrying all of the Text's attributes, with p as its content.
        /// </summary>
        private void WriteCell(System.Xml.XmlWriter writer, Text txt, string p)
        {
            writer.WriteStartElement(SnippetConstants.Text);

            foreach (KeyValuePair<string, string> item in txt.Attributes)
            {
                // xml:space goes through the prefix overload so that the reserved xml prefix is
                // written as a prefix rather than as part of a local name.
                if (item.Key == "xml:space")
                    writer.WriteAttributeString("xml", "space", "", item.Value);
                else
                    writer.WriteAttributeString(item.Key, item.Value);
            }

            writer.WriteString(p);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Opens a table-cell element and writes its border, span, fill, align and wrap attributes.
        /// If the cell has a Paragraph child, it also opens a para and a canvas element and leaves
        /// them open, so WriteCell output lands inside them until WriteEndCell closes them.
        /// </summary>
        private void WriteStartCell(System.Xml.XmlWriter writer, TableCell tc)
        {
            writer.WriteStartElement(SnippetConstants.TableCell);
            //write border attributes            

            if (tc.LeftBorder.Width != 0)
                writer.WriteAttributeString(SnippetConstants.BorderLeftWidth, tc.LeftBorder.Width.ToString());
            // Border colours go through GetColorStrFromBrush, so any brush that is not a
            // SolidColorBrush gives an empty string.
            if (tc.LeftBorder.Color != null)
                writer.WriteAttributeString(SnippetConstants.BorderLeftColor, GetColorStrFromBrush(tc.LeftBorder.Color));

            if (tc.RightBorder.Width != 0)
                writer.WriteAttributeString(SnippetConstants.BorderRightWidth, tc.RightBorder.Width.ToString());
            if (tc.RightBorder.Color != null)
                writer.WriteAttributeString(SnippetConstants.BorderRightColor, GetColorStrFromBrush(tc.RightBorder.Color));

            if (tc.TopBorder.Width != 0)
                writer.WriteAttributeString(SnippetConstants.BorderTopWidth, tc.TopBorder.Width.ToString());
            if (tc.TopBorder.Color != null)
                writer.WriteAttributeString(SnippetConstants.BorderTopColor, GetColorStrFromBrush(tc.TopBorder.Color));

            if (tc.BottomBorder.Width != 0)
                writer.WriteAttributeString(SnippetConstants.BorderBottomWidth, tc.BottomBorder.Width.ToString());
            if (tc.BottomBorder.Color != null)
                writer.WriteAttributeString(SnippetConstants.BorderBottomColor, GetColorStrFromBrush(tc.BottomBorder.Color));

            if (tc.ColumnSpanStr != string.Empty)
                writer.WriteAttributeString(SnippetConstants.Columnspan, tc.ColumnSpanStr);

            if (tc.RowSpanStr != string.Empty)
                writer.WriteAttributeString(SnippetConstants.Rowspan, tc.RowSpanStr);

            if (tc.Background != null)
                writer.WriteAttributeString(SnippetConstants.Fill, GetColorStrFromBrush(tc.Background));


            writer.WriteAttributeString(SnippetConstants.Align, tc.Align);
            writer.WriteAttributeString(SnippetConstants.Wrap, tc.Wrap.ToString().ToLower());

            // Only the first Paragraph child opens a para element, because the loop breaks after
            // it.
            foreach (UIElementObject item in tc.Children)
            {
                Paragraph val = item as Paragraph;
                if (val != null)
                {
                    writer.WriteStartElement(SnippetConstants.Paragraph);                    
                    writer.WriteAttributeString(SnippetConstants.MarginBottom, val.MarginBottom.ToString());
                    writer.WriteStartElement(SnippetConstants.Canvas);
                    break;
                }
            }

        }
        /// <summary>
        /// When the cell has children, the first child is cast to Paragraph; the method closes the
        /// canvas, writes a size element from that paragraph's width and height, then closes the
        /// para and the table-cell. A cell without children only closes the table-cell.
        /// </summary>
        private void WriteEndCell(System.Xml.XmlWriter writer, TableCell tc)
        {
            if (tc.Children.Count != 0)
            {                
                Paragraph p = (Paragraph)tc.Children[0];
                writer.WriteEndElement(); // write </canvas>                
                writer.WriteStartElement(SnippetConstants.Size);
                writer.WriteAttributeString(SnippetConstants.Width, p.Width.ToString());
                writer.WriteAttributeString(SnippetConstants.Height, p.Height.ToString());
                writer.WriteEndElement(); // write </size>                
                writer.WriteEndElement(); // write </para>                
                writer.WriteEndElement(); // write </table-cell>
            }
            else
                writer.WriteEndElement(); // write </table-cell>
        }

        /// <summary>
        /// Returns the indexes of the first and last rows that contain a flagged cell. Example:
        /// flags in rows 1 and 3 give 1 and 3, and row 2 is written as well.
        /// </summary>
        private void FindSelectedTablePart(out int firstRow, out int lastRow)
        {
            firstRow = -1;
            lastRow = -1;
            if (m_tableMapper == null)
                return;

            int lineIndex = -1;
            foreach (List<bool> row in m_tableMapper)
            {
                lineIndex++;

                foreach (bool hasCell in row)
                {
                    if (hasCell)
                    {
                        if (firstRow == -1)
                            firstRow = lineIndex;

                        lastRow = lineIndex;
                    }

                }
            }

        }
        
        /// <summary>
        /// Color.ToString on a WPF Color gives a "#AARRGGBB" hex string.
        /// </summary>
        private string GetColorStrFromBrush(System.Windows.Media.Brush pen)
        {
            string color = "";
            if (pen is System.Windows.Media.SolidColorBrush)
                color = ((System.Windows.Media.SolidColorBrush)(pen)).Color.ToString();
            return color;
        }
    }

    /// <summary>
    /// Writes a text node as a text element holding newText, preceded by a raw copy of its source
    /// when the text has not changed.
    /// </summary>
    internal class TextWrapper : UIElementObjWrapper
    {
        /// <summary>
        /// All three fields are set in the constructor: both flags to false and newText to an empty
        /// string.
        /// </summary>
        bool m_hasChangedText;
        bool m_textBoxFound;
        string newText;



        public TextWrapper(UIElementObject elem, UIElementObjWrapper parent, PageObject pageObject, Canvas selectionCanvas)
          : base(elem, parent, pageObject, selectionCanvas)
        {
            m_hasChangedText = false;
            m_textBoxFound = false;
            newText = "";
        }

        /// <summary>
        /// Nothing is written unless m_textBoxFound is true.
        /// </summary>
        public override void WriteObject(StreamReader stmReader, XmlWriter writer, ref int lineCount)
        {
            // sanity checks
            if (!m_textBoxFound)
                return;
            if (!m_hasChangedText)
                base.WriteObject(stmReader, writer, ref lineCount);
            // The text element is written in both cases, after the raw copy when one ran.
            writer.WriteStartElement(SnippetConstants.Text);
            foreach (KeyValuePair<string, string> item in ((Text)m_element).Attributes)
            {
                if (item.Key == "xml:space")
                    writer.WriteAttributeString("xml", "space", "", item.Value);
                else
                    writer.WriteAttributeString(item.Key, item.Value);
            }

            writer.WriteString(newText);
            writer.WriteEndElement();
        }
        public override void Write(StreamReader stmReader, XmlWriter writer, ref int lineCount)
        {
            base.Write(stmReader, writer, ref lineCount);
        }
        /// <summary>
        /// Overridden empty, so a text wrapper computes nothing from the selection.
        /// </summary>
        public override void AdjustObjectProperties(Canvas m_selectionCanvas) { } // empty obj for text                    
    }

    /// <summary>
    /// Base wrapper for a single tree node. It keeps its kept children, its parent, the page object
    /// and the selection canvas, and by default copies its node's source XML raw and then writes
    /// its children.
    /// </summary>
    internal class UIElementObjWrapper
    {
        protected UIElementObject m_element;
        /// <summary>
        /// Computed once in the constructor from the wrapped element; AddChildren uses it to decide
        /// whether to keep new children.
        /// </summary>
        protected UIElementObjectType m_type;
        protected List<UIElementObjWrapper> m_children;
        protected UIElementObjWrapper m_parent;
        protected PageObject m_pageObject;
        protected Canvas m_selectionCanvas;


        /// <summary>
        /// Each child built by AddChildren receives the same page object and selection canvas, so
        /// the whole tree shares them.
        /// </summary>
        public UIElementObjWrapper(UIElementObject _element, UIElementObjWrapper _parent, PageObject _pageObject, Canvas _selectionCanvas)
        {
            m_element = _element;
            m_parent = _parent;
            m_pageObject = _pageObject;
            m_selectionCanvas = _selectionCanvas;
            m_children = new List<UIElementObjWrapper>();
            m_type = SnippetConstants.GetUIElementObjectType(_element);
        }

        /// <summary>
        /// Creates the wrapper subclass that matches the child's type, then decides by this
        /// wrapper's own type whether to keep it. Text and Table wrappers never keep children, a
        /// Drawing keeps one only when its element has a Paragraph child, and every other type
        /// keeps it. The new wrapper is returned even when it is not kept.
        /// </summary>
        public UIElementObjWrapper AddChildren(UIElementObject child)
        {
            UIElementObjWrapper retVal = null;
            UIElementObjectType t = SnippetConstants.GetUIElementObjectType(child);

            switch (t)
            {
                case (UIElementObjectType.Text):
                    retVal = new TextWrapper(child, this, m_pageObject, m_selectionCanvas);
                    break;
                case (UIElementObjectType.Table):
                    retVal = new TableWrapper(child, this, m_pageObject, m_selectionCanvas);
                    break;
                case (UIElementObjectType.Paragraph):
                    retVal = new ParagraphWrapper(child, this, m_pageObject, m_selectionCanvas);
                    break;
                case (UIElementObjectType.Canvas):
                    retVal = new CanvasWrapper(child, this, m_pageObject, m_selectionCanvas);
                    break;
                case (UIElementObjectType.Drawing):
                    retVal = new DrawingWrapper(child, this, m_pageObject, m_selectionCanvas);
                    break;
                default:
                    retVal = new UIElementObjWrapper(child, this, m_pageObject, m_selectionCanvas);
                    break;
            }

            switch (m_type)
            {
                case (UIElementObjectType.Text):
                case (UIElementObjectType.Table):
                    break;
                case (UIElementObjectType.Drawing):
                    bool found = false;
                    // look for para tag
                    foreach (UIElementObject item in Element.Children)
                    {
                        if (item is Paragraph)
                        {
                            found = true;
                            break;
                        }
                    }
                    // The same test holds for every child of the drawing, so either all of its
                    // children are kept or none are.
                    if (found)
                        m_children.Add(retVal);
                    break;
                default:
                    m_children.Add(retVal);
                    break;
            }

            return retVal;
        }

        public virtual void AdjustObjectProperties(Canvas m_selectionCanvas) { }

        public virtual void UpdateResources(SnippetOutput output) { }

        public virtual void WriteObject(StreamReader stmReader, XmlWriter writer, ref int lineCount)
        {
            // Elements without a valid XML position produce no output.
            if (!m_element.XmlPosition.IsValid)
                return;

            string line = string.Empty;
            // seek to the begining of the interesting part
            while (m_element.XmlPosition.Start.LineNumber > lineCount)
            {
                // Lines before the start line are read and dropped. If the start line has already
                // been read, line stays empty, which is why the wrappers must be visited in
                // ascending start order.
                line = stmReader.ReadLine();
                lineCount++;
            }

            if (m_element.XmlPosition.End.LineNumber == lineCount)
            {
                // only one line to rewrite
                writer.WriteRaw(line);
                return;
            }
            else
            {
                // ReadLine strips line endings, so the copied lines are written one after another
                // without line breaks.
                writer.WriteRaw(line);
                // more lines to rewrite
                while ((line = stmReader.ReadLine()) != null)
                {
                    lineCount++;
                    if (m_element.XmlPosition.End.LineNumber == lineCount)
                    {
                        writer.WriteRaw(line);
                        break;
                    }
                    else
                    {
                        writer.WriteRaw(line);
                    }
                }
            }

        }

        /// <summary>
        /// Visits the kept children in list order. For each child it first adjusts the child to the
        /// selection, then writes the child's own content, then recurses into the child's children.
        /// Container subclasses wrap this call in their opening and closing tags.
        /// </summary>
        public virtual void Write(StreamReader stmReader, XmlWriter writer, ref int lineCount)
        {
            if (m_element == null)
                return;

            foreach (UIElementObjWrapper child in m_children)
            {
                // This must run before WriteObject, because TableWrapper writes from the map it
                // builds here.
                child.AdjustObjectProperties(m_selectionCanvas);
                child.WriteObject(stmReader, writer, ref lineCount);
                child.Write(stmReader, writer, ref lineCount);
            }
        }

        /// <summary>
        /// Sorts depth-first by source start line, so that Write meets the elements in the order
        /// the forward-only reader can serve them.
        /// </summary>
        public void SortByXMLPosition()
        {
            foreach (UIElementObjWrapper child in m_children)
            {
                child.SortByXMLPosition();
            }
            m_children.Sort(new UIElementObjWrapperCompare());
        }

        public UIElementObject Element
        {
            get { return m_element; }
        }

        public UIElementObjectType Type
        {
            get { return m_type; }
        }

        public List<UIElementObjWrapper> Children
        {
            get { return m_children; }
        }

        public UIElementObjWrapper Parent
        {
            get { return m_parent; }
        }

        /// <summary>
        /// Write-only; it replaces the page object used by this wrapper and by wrappers that
        /// AddChildren creates afterwards.
        /// </summary>
        public PageObject PageObject
        {
            set { m_pageObject = value; }
        }
    }
}
