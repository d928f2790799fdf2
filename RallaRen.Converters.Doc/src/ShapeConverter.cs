/*
 * Turns binary Word drawing records into Open XML picture elements that hold VML shapes.
 * ConvertShape is the entry point. It sends shape and group containers to ConvertToOpenXml, which
 * classifies each container with GetShapeType. Pictures and OLE objects then go through
 * ProcessPicture, while plain shapes and text boxes go through BinaryDrawingConverter in
 * ProcessShape. Pictures get a VML style string from CreateStyle and AddProperties, image bytes
 * from the drawing group's blip store, and a wrap element taken from the file shape address last
 * passed to SetNewFileShapeAdrress. Text box content is read from the text box story using the
 * parser's paragraph and table parsers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RallaRen.DocumentConversion.Output;
using RallaRen.OfficeBinaryRecords;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Vml.Wordprocessing;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    class ShapeConverter
    {
        /// <summary>
        /// When true, CreateStyle writes position, size and z-index taken from the current file
        /// shape address. When false, only the property-driven positioning from AddProperties ends
        /// up in the style.
        /// </summary>
        bool m_documentBase;
        BStoreContainer m_blipStore;
        MainDocumentPart m_document;
        /// <summary>
        /// Chooses between the "inline" and "absolute" values that CreateStyle writes for both the
        /// pos and position keys.
        /// </summary>
        public bool IsInline;
        DocParser m_docParser;
        /// <summary>
        /// Current file shape address, replaced for each shape through SetNewFileShapeAdrress. It
        /// supplies the bounds, the wrap mode m_wr and the below-text flag.
        /// </summary>
        FileShapeAddress m_fspa;
        /// <summary>
        /// Set as a side effect of AddProperties when it meets an lPwzHyperlink property.
        /// ProcessPicture clears it before styling, so a link from an earlier shape is not carried
        /// onto the next one.
        /// </summary>
        HyperlinkObject m_hyperlinkObject = null;
        /// <summary>
        /// Starts at -1, so the first ProcessOleObject call raises it to 0. Each OLE shape is then
        /// paired with the FloatingFields entry at the same position in call order.
        /// </summary>
        private int m_oleIdx = -1;

        /// <summary>
        /// Keeps the document part and parser, and looks up the blip store container inside the
        /// drawing group data. If there is no drawing content, m_blipStore stays null and
        /// ProcessImageData then finds no image entries.
        /// </summary>
        public ShapeConverter(bool documentBase, MainDocumentPart document, DocParser docParser)
        {
            m_documentBase = documentBase;
            m_document = document;
            m_docParser = docParser;
            BStoreContainer bc = null;
            // Both the drawing content and its group data can be absent, for example in a document
            // without drawings, so each is checked before GetChild is called.
            if (docParser.Document.DocumentContext.GetOfficeDrawingContent != null && docParser.Document.DocumentContext.GetOfficeDrawingContent.DrawingGroupData != null)
            {
                bc = docParser.Document.DocumentContext.GetOfficeDrawingContent.DrawingGroupData.GetChild<BStoreContainer>();
            }
                
            if (bc != null)
            {
                this.m_blipStore = bc;
            }
            else
            {
                Logger.Debug("Unsupported binary drawing");
            }
        }


        /// <summary>
        /// When m_documentBase is set, CreateStyle reads this address without a null check. It
        /// therefore has to be set before a shape is converted in that mode.
        /// </summary>
        public void SetNewFileShapeAdrress(FileShapeAddress fspa)
        {
            m_fspa = fspa;
        }

        /// <summary>
        /// Builds the VML style string. In document-base mode it writes positioning, size and
        /// z-index first, then appends whatever AddProperties derives from the shape options. The
        /// index parameter is the container's z-order and is used only for wrap-through shapes.
        /// </summary>
        private string CreateStyle(ChildAnchorRecord anchor, List<ShapeProperty> options, int index)
        {
            StringBuilder style = new StringBuilder();


            // Position
            if (m_documentBase)
            {
                // The file shape address bounds are in twips; width and height are the differences
                // between the right/left and bottom/top edges.
                double x = m_fspa.m_xaLeft;
                double y = m_fspa.m_yaTop;
                double width = m_fspa.m_xaRight - m_fspa.m_xaLeft;
                double height = m_fspa.m_yaBottom - m_fspa.m_yaTop;

                style.Append("pos:" + (IsInline ? "inline;" : "absolute;"));
                style.Append("position:" + (IsInline ? "inline;" : "absolute;"));
                // For a shape whose anchor's grandparent is a group container, the raw numbers are
                // written without a unit. They are then read in the group's own coordinate space
                // instead of as points.
                if (anchor != null && anchor.Parent.Parent is GroupContainer) //Fragment
                {
                    style.Append("margin-left:" + x.ToString() + ";");
                    style.Append("margin-top:" + y.ToString() + ";");
                    style.Append("width:" + width.ToString() + ";");
                    style.Append("height:" + height.ToString() + ";");
                }
                else
                {
                    // Twips become points by dividing by 20, since there are 1440 twips per inch
                    // and 72 points per inch. For example, a left edge of 1440 gives
                    // "margin-left:72pt;". The invariant culture keeps the decimal point a dot.
                    style.Append("margin-left:" + (x / 20.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt;");
                    style.Append("margin-top:" + (y / 20.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt;");
                    style.Append("width:" + (width/20.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt;");
                    style.Append("height:" + (height/20.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt;");
                }

                int zindex;
                // Only wrap mode 3 (through) gets a layered z-index; every other wrap mode gets 0.
                switch (m_fspa.m_wr)
                {
                    case 3: // wrThrough
                        if (m_fspa.m_fBelowText)
                            zindex = Int32.MinValue + index;
                        else
                            zindex = index;
                        break;
                    default:
                        zindex = 0;
                        break;
                }
                style.Append(string.Format("z-index:{0};", zindex));
            }


            // Runs in both modes, so the mso-position keys and rotation are appended even when no
            // FSPA geometry was written.
            AddProperties(style,options);

            return style.ToString();
        }




        /// <summary>
        /// Appends the mso-position, rotation and similar keys derived from the shape's property
        /// list, and captures a hyperlink if one is present. AddPositionAttributes also calls it to
        /// extend a group's existing style.
        /// </summary>
        public void AddProperties(StringBuilder style,List<ShapeProperty> options)
        {
            bool shouldReduceHorizontalReltive = false;
            bool usedVerticalRelative = false;

            foreach (var option in options)
            {
                switch (option.pid)
                {
                    case ShapePropertyId.hPosition:
                        style.Append("mso-position-horizontal:" +
                                     getHorizontalPosition((HorizontalPos)(int)option.op) + ";");      //left, center, right, inside, outside, page, margin,                    
                        break;
                    case ShapePropertyId.hPositionRelative:
                        style.Append("mso-position-horizontal-relative:" +
                                     getHorizontalPositionRelative((HorizontalRelativePos)(int)option.op) + ";");  // margin, page, text, char
                        shouldReduceHorizontalReltive = true;
                        break;
                    case ShapePropertyId.vPosition:
                        style.Append("mso-position-vertical:" + getVerticalPosition((VerticalPos)(int)option.op) + ";");   //top, center, bottom, inside, outside,  page, margin,                   
                        break;
                    case ShapePropertyId.vPositionRelative:  // margin, page, text, line
                        style.Append("mso-position-vertical-relative:" + getVerticalPositionRelative((VerticalRelativePos)(int)option.op) + ";");
                        usedVerticalRelative = true;
                        break;
                    case ShapePropertyId.rotation:
                        // Rotation is stored as 16.16 fixed point, so dividing by 2^16 gives
                        // degrees; for example, 5898240 becomes 90.
                        style.Append("rotation:" + option.op / Math.Pow(2, 16) + ";");
                        break;
                    case ShapePropertyId.lPwzHyperlink:
                        // This produces no style text; the link is kept in m_hyperlinkObject for
                        // ProcessPicture to copy into the shape's href.
                        m_hyperlinkObject = new HyperlinkObject(option.opComplex);
                        break;
                }
            }
            
            // When a vertical relative position is present without a horizontal one, "char" is
            // added as the horizontal reference so that both axes have a reference.
            if (!shouldReduceHorizontalReltive && usedVerticalRelative)
            {
                // Automatically add horizontal relative position when missed but we have vertical position.
                HorizontalRelativePos pos = HorizontalRelativePos.Char;
                style.Append("mso-position-horizontal-relative:" + getHorizontalPositionRelative(pos) + ";");
            }

        }

     

        /// <summary>
        /// Maps the vertical position enum to its VML keyword; values not listed fall back to
        /// "absolute", the same as DefaultAbsolute.
        /// </summary>
        private string getVerticalPosition(VerticalPos vPos)
        {
            switch (vPos)
            {
                case VerticalPos.DefaultAbsolute:
                    return "absolute";
                case VerticalPos.Top:
                    return "top";
                case VerticalPos.Center:
                    return "center";
                case VerticalPos.Bottom:
                    return "bottom";
                case VerticalPos.Inside:
                    return "inside";
                case VerticalPos.Outside:
                    return "outside";
                default:
                    return "absolute";
            }
        }

        /// <summary>
        /// Maps the vertical reference frame to its VML keyword; unlisted values fall back to
        /// "margin".
        /// </summary>
        private  string getVerticalPositionRelative(VerticalRelativePos vRel)
        {
            switch (vRel)
            {
                case VerticalRelativePos.DefaultMargin:
                    return "margin";
                case VerticalRelativePos.Page:
                    return "page";
                case VerticalRelativePos.Text:
                    return "text";
                case VerticalRelativePos.Line:
                    return "line";
                default:
                    return "margin";
            }
        }

        /// <summary>
        /// Horizontal counterpart of getVerticalPosition, with unlisted values also mapped to
        /// "absolute".
        /// </summary>
        private string getHorizontalPosition(HorizontalPos hPos)
        {
            switch (hPos)
            {
                case HorizontalPos.DefaultAbsolute:
                    return "absolute";
                case HorizontalPos.Left:
                    return "left";
                case HorizontalPos.Center:
                    return "center";
                case HorizontalPos.Right:
                    return "right";
                case HorizontalPos.Inside:
                    return "inside";
                case HorizontalPos.Outside:
                    return "outside";
                default:
                    return "absolute";
            }
        }

        /// <summary>
        /// Horizontal reference mapping; it differs from the vertical one in having "char" where
        /// the vertical has "line".
        /// </summary>
        private  string getHorizontalPositionRelative(HorizontalRelativePos hRel)
        {
            switch (hRel)
            {
                case HorizontalRelativePos.DefaultMargin:
                    return "margin";
                case HorizontalRelativePos.Page:
                    return "page";
                case HorizontalRelativePos.Text:
                    return "text";
                case HorizontalRelativePos.Char:
                    return "char";
                default:
                    return "margin";
            }
        }

        /// <summary>
        /// Only the exact runtime types Shape and GroupShapeRecord in the first child slot are
        /// converted; subclasses and any other record give null. The container must have at least
        /// one child, because index 0 is read directly.
        /// </summary>
        public OpenXmlElement ConvertShape( ShapeContainer container)
        {
            Record child = container.Children[0];
            if (child.GetType() == typeof(Shape))
                return ConvertToOpenXml(container);
            if (child.GetType() == typeof(GroupShapeRecord))
                return ConvertToOpenXml(container);
            return null;
        }


        /// <summary>
        /// Builds a picture element in one pass. Picture and OLE types get an inline VML shape with
        /// style and image data, while shape and text box types are handed to
        /// BinaryDrawingConverter, whose result is cast to Picture.
        /// </summary>
        private OpenXmlElement CreateShape(ShapeContainer container)
        {
            OpenXmlElement result = new Picture();
            var shape = (Shape)container.Children[0];
            var type = GetShapeType(container);
            var options = container.ExtractProperties();
            var anchor = container.GetChild<ChildAnchorRecord>();
            var anchor2 = container.GetChild<ClientAnchorRecord>();
            DocumentFormat.OpenXml.Vml.Shape vShape = null;
            switch (type)
            {
                case ShapeType.Picture:
                case ShapeType.OleObject:
                    vShape = new DocumentFormat.OpenXml.Vml.Shape();
                    vShape.Id = CreateShapeId(shape);
                    vShape.Style = CreateStyle(anchor, options, container.Z_Index);
                    DocumentFormat.OpenXml.Vml.ImageData imageData = ProcessImageData(container);
                    if (imageData.HasAttributes) 
                        vShape.Append(imageData);
                    result.Append(vShape);
                    break;
                case ShapeType.Shape:
                case ShapeType.TextBox:
                    // The host info wraps the current file shape address, so the drawing converter
                    // places the shape against the same FSPA that CreateStyle uses.
                    IHostInfo storyHostInfo = new DocHostInfo(new DocShapeAnchor(m_fspa));
                    BinaryDrawingConverter binaryDrawingConverter = new BinaryDrawingConverter(GuestType.Word);
                    var drawing = binaryDrawingConverter.ConvertBinaryShapeToOpenXml(container, storyHostInfo);
                    if (drawing != null)
                    {
                        result = (Picture)drawing;
                    }
                    break;
                case ShapeType.Unknown:
                    break;
            }
            if (type == ShapeType.TextBox)
            {
                var record = container.GetChild<ClientTextBoxRecord>();
                if (record != null)
                {
                    // The 16-bit value at byte offset 2 of the client text box record is
                    // decremented to a zero-based index into the text box plex.
                    Int16 textBoxIndex = BitConverter.ToInt16(record.Bytes, 2);
                    textBoxIndex--;

                    DocumentFormat.OpenXml.Vml.TextBox textBox = ProcessTextBox(textBoxIndex);
                    DocumentFormat.OpenXml.Vml.Shape s = result.GetFirstChild<DocumentFormat.OpenXml.Vml.Shape>();
                    if ( s != null) 
                        s.Append(textBox);
                }
            }
            return result;
        }


        /// <summary>
        /// Converting binary shapes, tables and shape textboxes into DOCX shapes.
        /// </summary>
        /// <param name="container">Binary shape container.</param>
        /// <returns></returns>
        private OpenXmlElement ConvertToOpenXml(ShapeContainer container)
        {
            // A WordArt or Unknown classification matches none of the cases, so the result stays
            // null for those containers.
            OpenXmlElement result = null;
            var type = GetShapeType(container);
            switch (type)
            {
                case ShapeType.Picture:
                    result = ProcessPicture(container);
                    break;
                case ShapeType.OleObject:
                    result = ProcessOleObject(container);
                    break;
                case ShapeType.Shape:
                case ShapeType.TextBox:
                    result = ProcessShape(container, type == ShapeType.TextBox);
                    // When the drawing converter returns a group as the first child, the
                    // container's own positioning properties are merged into the group style.
                    if (result != null && result.FirstChild is DocumentFormat.OpenXml.Vml.Group)
                        AddPositionAttributes(result, container);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Add position attributes for group shape.
        /// </summary>
        /// <param name="result">Openxml character data element</param>
        /// <param name="container">Shape container</param>
        private void AddPositionAttributes(OpenXmlElement result, ShapeContainer container)
        {
            // Appends the container's positioning keys after the group's current style. It then
            // drops every other child of the result, so only the group remains.
            var group = result.GetFirstChild<DocumentFormat.OpenXml.Vml.Group>();
            if (group != null)
            {
                StringBuilder style = new StringBuilder();
                style.Append(group.Style);
                var options = container.ExtractProperties();
                AddProperties(style, options);
                group.Style = style.ToString();
                result.RemoveAllChildren();
                result.AppendChild(group);
            }
        }



        /// <summary>
        /// Converting OLE objects
        /// </summary>
        /// <param name="shapeContainer"></param>
        /// <returns></returns>
        private OpenXmlElement ProcessOleObject(ShapeContainer shapeContainer)
        {
            // A client anchor is preferred; the child anchor, used for shapes inside groups, is
            // the fallback.
            Record anchor = shapeContainer.GetChild<ClientAnchorRecord>();
            if (anchor == null)
            {
                anchor = shapeContainer.GetChild<ChildAnchorRecord>();
            }
            int pictureRef = BitConverter.ToInt32( anchor.Bytes, 0 );

            OpenXmlElement result = null;

            // Advanced on every call, including when it runs past the end of FloatingFields, so
            // the pairing depends on the order in which OLE shapes are converted.
            m_oleIdx++;
            int cpFirst = 0, cpLast = 0;
            int cpMark = 0;


            if (m_oleIdx < m_docParser.Document.DocumentContext.FloatingFields.Count)
            {
                cpFirst = m_docParser.Document.DocumentContext.FloatingFields[m_oleIdx].First;
                cpLast = m_docParser.Document.DocumentContext.FloatingFields[m_oleIdx].Second;

                // Searches the document text from the field start for the 0x14 separator
                // character. If there is none, SearchNextMark returns cpFirst itself.
                cpMark =  SearchNextMark(m_docParser.Document.DocumentContext.Text, cpFirst, '\x14'); // 0x13 - begin of field, 0x14 - separator, 0x15 - end;
            }

            // ReSharper disable once UnusedVariable
            string s = string.Empty;

            if (cpFirst != 0 && cpLast != 0)
            {
                var chars = new string(m_docParser.Document.DocumentContext.Text.GetRange(cpFirst, (cpLast - cpFirst + 1)).ToArray());
            }

            // The OLE object is output through ProcessPicture, the same path used for ordinary
            // pictures.
            result = ProcessPicture(shapeContainer);
            return result;
        }


        /// <summary>
        /// Delegates drawing to BinaryDrawingConverter and accepts only an exact Picture result,
        /// returning null with a warning otherwise. It then attaches text box content and a wrap
        /// element to the first VML shape, reporting any exception from those steps instead of
        /// throwing it.
        /// </summary>
        private OpenXmlElement ProcessShape(ShapeContainer shapeContainer, bool isTextBox)
        {
            Picture result = null;

            // Use universal converter
            IHostInfo storyHostInfo = new DocHostInfo(new DocShapeAnchor( m_fspa) );
            BinaryDrawingConverter binaryDrawingConverter = new BinaryDrawingConverter(GuestType.Word);

            var drawing = binaryDrawingConverter.ConvertBinaryShapeToOpenXml(shapeContainer, storyHostInfo);

            if (drawing != null && drawing.GetType() == typeof(Picture))
            {
                result = (Picture)drawing;
            }


            if (result == null)
            {
                Logger.Warn("Binary shape should be picture, but is null. Skipping...");
                return null;
            }

            try
            {

                if (isTextBox)
                {
                    var record = shapeContainer.GetChild<ClientTextBoxRecord>();
                    if (record != null)
                    {
                        Int16 textBoxIndex = BitConverter.ToInt16(record.Bytes, 2);
                        textBoxIndex--;
                        DocumentFormat.OpenXml.Vml.TextBox textBox = ProcessTextBox(textBoxIndex);
                        DocumentFormat.OpenXml.Vml.Shape shape = result.GetFirstChild<DocumentFormat.OpenXml.Vml.Shape>();
                        if (shape != null)
                        {
                            // The z-index is appended to the existing style: -1 when the shape is
                            // below text with wrap mode 3, otherwise 1.
                            shape.Style.Value += ";z-index:" + ((m_fspa.m_fBelowText && m_fspa.m_wr == 3) ? "-1" : "1") + ";"; 
                            shape.Append(textBox);
                        }
                    }
                }



                // The wrap mapping is the same as in ProcessPicture: modes 0 and 2 become square,
                // 1 top-and-bottom, 3 through, 4 and 5 tight, and anything else none.
                if (m_fspa != null)
                {
                    WrapValues textWrapping = WrapValues.None;
                    switch (m_fspa.m_wr)
                    {
                        case 0:
                        case 2:
                            textWrapping = WrapValues.Square;
                            break;

                        case 1:
                            textWrapping = WrapValues.TopAndBottom;
                            break;

                        // 3 - through
                        case 3:
                            textWrapping = WrapValues.Through;
                            break;

                        case 4:
                        case 5:
                            textWrapping = WrapValues.Tight;
                            break;
                        default:
                            textWrapping = WrapValues.None;
                            break;
                    }
                    TextWrap textWrap = new TextWrap() {Type = textWrapping};

                    DocumentFormat.OpenXml.Vml.Shape shape = result.GetFirstChild<DocumentFormat.OpenXml.Vml.Shape>();
                    if (shape !=null)
                        shape.Append(textWrap);
                }
            }    
            catch (Exception e)
            {
                ErrorHandler.ReportError(e);
            }
    



            return result;
        }


        /// <summary>
        /// Converting inline and not inline pictures
        /// </summary>
        /// <param name="shapeContainer">Container with shape and client / child anchor.</param>
        /// <returns></returns>
        private OpenXmlElement ProcessPicture(ShapeContainer shapeContainer)
        {
            // Builds a Picture holding one VML shape with id, style, optional href and image data.
            // It adds a wrap element when a file shape address is set.
            Picture result = new Picture();
            var shape = shapeContainer.GetChild<Shape>();
            ChildAnchorRecord anchor = shapeContainer.GetChild<ChildAnchorRecord>();

            DocumentFormat.OpenXml.Vml.Shape vShape = new DocumentFormat.OpenXml.Vml.Shape();
            vShape.Id = CreateShapeId(shape);
            // Cleared just before CreateStyle, because AddProperties sets it only when the current
            // shape has a hyperlink property.
            m_hyperlinkObject = null;
            vShape.Style = CreateStyle(anchor, shapeContainer.ExtractProperties(), shapeContainer.Z_Index);
            if (m_hyperlinkObject != null && !String.IsNullOrEmpty(m_hyperlinkObject.LinkTo))
            {
                vShape.Href = m_hyperlinkObject.LinkTo;
            }


            DocumentFormat.OpenXml.Vml.ImageData imageData = ProcessImageData(shapeContainer);
            // An image data element with no attributes means no blip and no crop values were
            // found, so nothing is appended.
            if (imageData.HasAttributes)
                vShape.Append(imageData);

            result.Append(vShape);


            if (m_fspa != null)
            {
                WrapValues textWrapping = WrapValues.None;


                switch (m_fspa.m_wr)
                {
                    case 0:
                    case 2:
                        textWrapping = WrapValues.Square;
                        break;

                    case 1:
                        textWrapping = WrapValues.TopAndBottom;
                        break;

                    // 3 - through
                    case 3:
                        textWrapping = WrapValues.Through;
                        break;

                    case 4:
                    case 5:
                        textWrapping = WrapValues.Tight;
                        break;
                    default:
                          textWrapping = WrapValues.None;
                        break;
                }

                try
                {
                    TextWrap textWrap = new TextWrap() { Type = textWrapping };

                    DocumentFormat.OpenXml.Vml.Shape s = result.GetFirstChild<DocumentFormat.OpenXml.Vml.Shape>();
                    if (s != null)
                        s.Append(textWrap);
                }
                catch (Exception e)
                {
                    ErrorHandler.ReportError(e);
                }
            }

            return result;
        }


        /// <summary>
        /// Process text box for binary shaoe.
        /// </summary>
        /// <param name="textBoxIndex">Index of the text box.</param>
        /// <returns></returns>
        private DocumentFormat.OpenXml.Vml.TextBox ProcessTextBox(int textBoxIndex)
        {
            // Reads the text box story range for one text box and converts its paragraphs and
            // tables into text box content.
            DocumentFormat.OpenXml.Vml.TextBox textBox = new DocumentFormat.OpenXml.Vml.TextBox();
            var txbxContent = new TextBoxContent();
            int cpFirst = 0, cpLast = 0;

            
            {

                // The text box story starts after the main, footnote, header, annotation and
                // endnote stories, so their character counts are summed to get its base position.
                cpFirst = m_docParser.Document.DocumentContext.FIB.ccpText + m_docParser.Document.DocumentContext.FIB.ccpFtn + m_docParser.Document.DocumentContext.FIB.ccpHdr + m_docParser.Document.DocumentContext.FIB.ccpAtn + m_docParser.Document.DocumentContext.FIB.ccpEdn;
                cpFirst += m_docParser.Document.DocumentContext.TextBoxPlex.CharacterPositionAt(textBoxIndex);

                cpLast = m_docParser.Document.DocumentContext.FIB.ccpText + m_docParser.Document.DocumentContext.FIB.ccpFtn + m_docParser.Document.DocumentContext.FIB.ccpHdr + m_docParser.Document.DocumentContext.FIB.ccpAtn + m_docParser.Document.DocumentContext.FIB.ccpEdn;
                // The end is the next plex entry, so the text box at index k covers the positions
                // from entry k up to entry k+1 after the base.
                cpLast += m_docParser.Document.DocumentContext.TextBoxPlex.CharacterPositionAt(textBoxIndex + 1);

            }

            // i - cp for shapes in WordStyle
            int i = cpFirst;
            while (i < cpLast)
            {
                // Maps the character position to its file position through the piece table, so
                // that the paragraph properties at that location can be found.
                int p = m_docParser.Document.DocumentContext.GetPieceTable.m_fileCharacterPositions[i];

                TableInfo ti = new TableInfo(m_docParser.Document.DocumentContext.FindValidPapx(p));

                // Is this paragraph in a table?
                if (ti.m_fInTable)
                {
                    // The table parser moves i past the whole table. A null table stops processing
                    // and returns the text box without the content gathered so far.
                    var table = m_docParser.TableParser.ParseTable(ref i, ti.m_iTap, 0);
                    txbxContent.Append(table);

                    if (table == null)
                    {
                        return textBox;
                    }
                }
                else
                {
                    m_docParser.ParseParagraph(txbxContent, ref i);
                }

                // Skips paragraph separator characters between blocks so that the next pass starts
                // at real content; the i < cpLast check keeps it inside the range.
                while (i < cpLast && AsciiCode.IsParagraphSeparator(m_docParser.Document.DocumentContext.Text[i]))
                {
                    i++;
                }
            }
            textBox.Append(txbxContent);
            return textBox;

        }

        /// <summary>
        /// Collects image data attributes from the shape properties. The pib property selects a
        /// blip store entry, whose image becomes a new image part referenced by relationship id.
        /// </summary>
        private DocumentFormat.OpenXml.Vml.ImageData ProcessImageData(ShapeContainer shapeContainer)
        {
            DocumentFormat.OpenXml.Vml.ImageData imageData = new DocumentFormat.OpenXml.Vml.ImageData();
            var options = shapeContainer.ExtractProperties();
            foreach (var option in options)
            {
                switch (option.pid)
                {                                                                                                           
                    case ShapePropertyId.pib:
                        // pib is one-based, so for example a value of 3 selects the blip store
                        // child at index 2. ElementAtOrDefault returns null for an out-of-range
                        // index instead of throwing.
                        int val = ((int)option.op) - 1;  // Index must be started from zero
                        var entry = m_blipStore != null
                            ? m_blipStore.Children.ElementAtOrDefault(val) as BlipStoreEntryRecord
                            : null;
                        if (entry == null)
                        {
                            Logger.Debug("Blip store entry not found");
                            break;
                        }
                        ImagePart imagePart = GetPicture(entry);
                        if (imagePart != null)
                            imageData.RelationshipId = m_document.GetIdOfPart(imagePart);
                        break;
                    // Crop values are written unchanged with an "f" suffix, which VML reads as a
                    // 16.16 fixed-point fraction; for example, 32768 becomes "32768f", a crop of
                    // half.
                    case ShapePropertyId.cropFromBottom: // Point to crop from bottom edge of picture cropped value (fixed point float through end)
                        int cropBottom = (int)option.op;
                        imageData.CropBottom = cropBottom.ToString() + "f";
                        break;

                    case ShapePropertyId.cropFromLeft:

                        int cropLeft = (int)option.op;
                        imageData.CropLeft = cropLeft.ToString() + "f";
                        
                        break;
                    case ShapePropertyId.cropFromRight: // Point to crop from right edge of picture cropped value (fixed point float through end

                        int cropRight = (int)option.op;
                        imageData.CropRight = cropRight.ToString() + "f";

                        
                        break;
                    case ShapePropertyId.cropFromTop: // Point to crop from top edge of picture cropped value (fixed point float through end)
                        int cropTop = (int)option.op;
                        imageData.CropTop = cropTop.ToString() + "f";

                        break;
                }
            }


            return imageData;
        }

        /// <summary>
        /// Builds a VML-style shape id from the binary shape id; for example, shape id 1025 gives
        /// "_x0000_s1025".
        /// </summary>
        private static string CreateShapeId(Shape shape)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("_x0000_s");
            sb.Append(shape.ShapeId);
            return sb.ToString();
        }


        /// <summary>
        /// Conderting blip into image part.
        /// </summary>
        /// <param name="bse">Refernce to blip.</param>
        /// <returns></returns>
        public ImagePart GetPicture(BlipStoreEntryRecord bse)
        {
            // Creates an image part whose type follows the blip's Windows type. It then seeks the
            // WordDocument stream to the blip's delay offset and parses the blip record there to
            // fill the part.
            ImagePart result = null;
            if (bse != null )
            {
              
                switch (bse.m_btWin32)
                {
                    case BlipStoreEntryRecord.BlipType.Emf:
                        result = m_document.AddImagePart(ImagePartType.Emf);
                        break;
                    case BlipStoreEntryRecord.BlipType.Wmf:
                        result = m_document.AddImagePart(ImagePartType.Wmf);
                        break;
                    case BlipStoreEntryRecord.BlipType.Jpeg:
                    case BlipStoreEntryRecord.BlipType.CmykJpeg:
                        result = m_document.AddImagePart(ImagePartType.Jpeg);
                        break;
                    case BlipStoreEntryRecord.BlipType.Png:
                        result = m_document.AddImagePart(ImagePartType.Png);
                        break;
                    case BlipStoreEntryRecord.BlipType.Tiff:
                        result = m_document.AddImagePart(ImagePartType.Tiff);
                        break;

                    // These blip types are stored as a Bmp part and reported through ErrorHandler.
                    // The second switch writes no bytes for them.
                    case BlipStoreEntryRecord.BlipType.Error:
                    case BlipStoreEntryRecord.BlipType.Unknown:
                    case BlipStoreEntryRecord.BlipType.Pict:
                    case BlipStoreEntryRecord.BlipType.Dib:
                    case BlipStoreEntryRecord.BlipType.Icon:
                    case BlipStoreEntryRecord.BlipType.LastClient:
                        result = m_document.AddImagePart(ImagePartType.Bmp);
                        ErrorHandler.ReportError(new Exception("Invalid Picture"));
                        break;
                }

                Stream st = result.GetStream();

                // This moves the position of the WordDocument stream held by the document context
                // to the blip's offset before a new reader reads the record.
                m_docParser.Document.DocumentContext.WordDocumentStream.Seek(bse.m_foDelay, SeekOrigin.Begin);
                BinaryReader br = new BinaryReader(m_docParser.Document.DocumentContext.WordDocumentStream);

                switch (bse.m_btWin32)
                {
                    case BlipStoreEntryRecord.BlipType.Emf:
                    case BlipStoreEntryRecord.BlipType.Wmf:
                        // Metafile blips are stored compressed and are expanded before writing;
                        // the null check skips writing when parsing yields nothing.
                        var blip = (MetaFileBlip)OfficeRecordManager.ParseRecord(br);
                        if (blip != null)
                        {
                            var bytes = blip.Decrompress();
                            st.Write(bytes, 0, bytes.Length);
                        }

                        break;
                    case BlipStoreEntryRecord.BlipType.Jpeg:
                    case BlipStoreEntryRecord.BlipType.Png:
                    case BlipStoreEntryRecord.BlipType.Tiff:
                    case BlipStoreEntryRecord.BlipType.CmykJpeg:
                        // Bitmap-type blips carry their image bytes directly, so the bytes are
                        // copied to the part unchanged.
                        OfficeBlip oblip = (OfficeBlip)OfficeRecordManager.ParseRecord(br);
                        st.Write(oblip.ImageBytes, 0, oblip.ImageBytes.Length);
                        break;
                }
            }
            return result;
        }







        /// <summary>
        /// Get shape type by children shape container
        /// </summary>
        /// <param name="shapeContainer"></param>
        /// <returns></returns>
        public static ShapeType GetShapeType(ShapeContainer shapeContainer)
        {
            // Defaults to Shape. The OLE flag on the shape record takes precedence over all
            // properties; otherwise the type comes from txid, pib or geotextUNICODE.
            var shapeRecord = shapeContainer.GetChild<Shape>();
            
            ShapeType result = ShapeType.Shape;
            if (shapeRecord != null && shapeRecord.ShapeIsOleObject)
            {                                                                
                result = ShapeType.OleObject;
            }
            else
            {
                // Every property is examined without stopping, so when several of txid, pib and
                // geotextUNICODE are present, the one that appears last decides the type.
                foreach (var option in shapeContainer.ExtractProperties())
                {
                    switch (option.pid)
                    {
                        case ShapePropertyId.txid: //  Id of text
                            result = ShapeType.TextBox;
                            break;
                        case ShapePropertyId.pib:
                            result = ShapeType.Picture;
                            break;
                        case ShapePropertyId.geotextUNICODE: // "WordArt" текст
                            result = ShapeType.WordArt;
                            break;
                    }
                }
            }
            return result;
        }



        // Try to find next CP where locate mark
        protected int SearchNextMark(List<char> chars, int initialCp, char mark)
        {
            int result = initialCp;
            for (int i = initialCp; i < chars.Count; i++)
            {
                if (chars[i] == mark)
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

    }
}
