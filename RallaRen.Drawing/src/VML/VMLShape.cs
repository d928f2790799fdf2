/*
 * Turns one VML drawing element into the renderer's XML output. Convert must run first: it gets a
 * drawing object from VMLShapeFactory and has it extract its shape data. It then sets the position
 * type, finds the text box rectangle with its insets, and applies group scaling and translation to
 * the drawing's bounding box. Draw then writes a drawing-attributes element into a memory stream
 * exposed as m_drawingAttributes, writes the shape itself to the given writer, and passes any text
 * box content to the host document handler along with the computed rectangle. The path-related
 * properties return data only when the drawing is a VMLShapeResource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using System.Drawing;
using System.Xml;
namespace RallaRen.VML
{
    /// <summary>
    /// Wraps one VML drawing: Convert extracts and positions it, Draw writes its attributes and
    /// content.
    /// </summary>
    class VMLShape : VMLElement
    {

        /// <summary>
        /// Set only in Convert from VMLShapeFactory; while it is null, Draw writes neither
        /// attributes nor shape, only any text content.
        /// </summary>
        private VMLBaseDrawing m_drawing;
        /// <summary>
        /// Returns null when the drawing is missing or is any type other than VMLShapeResource;
        /// callers must handle that.
        /// </summary>
        public VMLPathDecoder PathDecoder
        {
            get
            {
                if (m_drawing is VMLShapeResource)
                {
                    return ((VMLShapeResource)m_drawing).PathDecoder;
                }
                else
                {
                    return null;
                }
            }
        }
        public string[] PathParameters
        {
            get
            {
                if (m_drawing != null && m_drawing is VMLShapeResource)
                {
                    return ((VMLShapeResource)m_drawing).Parameters;
                }
                else
                {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Falls back to a unit coordinate space of (1, 1) when the drawing is null or not a
        /// VMLShapeResource.
        /// </summary>
        public PointF CoordinateSize 
        {
            get
            {
                if (m_drawing is VMLShapeResource)
                {
                    return ((VMLShapeResource)m_drawing).CoordinateSize;
                }
                return new PointF(1, 1);
            }
        }
        /// <summary>
        /// Rectangle handed to the host handler with m_textElement; it stays empty until Convert
        /// finds a text box.
        /// </summary>
        private RectangleF m_textBBox;
        /// <summary>
        /// Text box whose content Draw writes after the shape; when several exist, Convert keeps
        /// the last one.
        /// </summary>
        private DocumentFormat.OpenXml.OpenXmlElement m_textElement;
        public VMLShape(DocumentFormat.OpenXml.OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            m_textBBox = new RectangleF();
        }
        public override void Draw(XmlWriter pen)
        {

            // The stream is not disposed here because the reader stored in m_drawingAttributes
            // reads from it after Draw returns.
            MemoryStream mstream = new MemoryStream();
            XmlWriter writer = DrawingWriter.CreateXmlWriter(mstream);

            // The attributes are written into a separate stream and kept as a reader in
            // m_drawingAttributes; only the shape itself goes to pen.
            if (m_drawing != null && m_drawing.Style != null)
            {
                writer.WriteStartElement("drawing-attributes");

                // ZIndex is refreshed only when the drawing has a style; otherwise it keeps its
                // earlier value.
                this.ZIndex = m_drawing.Style.ZIndex;

                if (m_drawing.Style.PositionAttributes.ContainsKey("h-relative-to") 
                    && m_drawing.Style.PositionAttributes.ContainsKey("v-relative-to"))
                {
                    // Only char horizontally with line vertically counts as inline.
                    if (m_drawing.Style.PositionAttributes["h-relative-to"] == "char"
                    && m_drawing.Style.PositionAttributes["v-relative-to"] == "line")
                    {
                        this.IsInline = true;
                    }
                }

                // A single flip reverses the rotation sense; with both flips or none the angle is
                // kept.
                if (m_drawing.Style.Angle != 0)
                {
                    if (!(m_drawing.Style.FlipX && m_drawing.Style.FlipY))
                    {
                        if (m_drawing.Style.FlipX || m_drawing.Style.FlipY)
                        {
                            m_drawing.Style.Angle = -m_drawing.Style.Angle;
                        }
                    }
                }

                // Inline drawings get position plus a use-transform flag, with no rot or centre.
                // Absolute drawings also get the rotation and a centre relative to the box.
                // Example: a 200 by 100 box gives center-x 100 and center-y 50.
                if (this.IsInline)
                {
                    
                    writer.WriteAttributeString("pos", "inline");
                    writer.WriteAttributeString("use-transform", "true");
                    writer.WriteAttributeString("x", m_drawing.BoundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("y", m_drawing.BoundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteAttributeString("pos", "absolute");
                    writer.WriteAttributeString("x", m_drawing.BoundingBox.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("y", m_drawing.BoundingBox.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("rot", m_drawing.Style.Angle.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("center-x", (m_drawing.BoundingBox.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("center-y", (m_drawing.BoundingBox.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                if (m_drawing.Style.FlipX)
                {
                    writer.WriteAttributeString("flipX", Boolean.TrueString);
                }
                if (m_drawing.Style.FlipY)
                {
                    writer.WriteAttributeString("flipY", Boolean.TrueString);
                }

                writer.WriteAttributeString("z-index", ZIndex.ToString());
                
                // The drawing adds its own dml-id attribute here, for example "rect" for VMLRect
                // or "roundRect" for VMLRoundRect.
                m_drawing.WriteShapeName(writer);

                // ActualPosition can match at most one of these two checks, so at most one wrap
                // attribute is written here.
                if (m_drawing.Style.ActualPosition == VMLShapeStylePosition.TopAndBottom)
                {
                    writer.WriteAttributeString("wrap", "top-and-bottom");
                }

                if (m_drawing.Style.ActualPosition == VMLShapeStylePosition.Square)
                {
                    writer.WriteAttributeString("wrap", "square");
                }

                // These keys follow the fixed attributes; a key already written, such as one also
                // named here, would cause a duplicate-attribute error.
                if (m_drawing.Style.PositionAttributes != null)
                {
                    foreach (var key in m_drawing.Style.PositionAttributes)
                    {
                        writer.WriteAttributeString(key.Key, key.Value);
                    }
                }

                // The hyperlink is registered as a resource with the host's resource handler
                // before its href attribute is written into the attributes element.
                if (!string.IsNullOrEmpty(m_drawing.Href))
                {
                    DocxHyperlinkHandler docHyperlinkHandler = new DocxHyperlinkHandler(this.ForeignDocumentHandler);
                    docHyperlinkHandler.ProcessHyperlinkAndAddAsResource(m_drawing.Href, base.ForeignDocumentHandler.ResourcesHandler);
                    docHyperlinkHandler.WriteHrefAttribute(writer);
                }

                writer.WriteEndElement();
                writer.Flush();
                // Rewinding is needed so the reader starts at the drawing-attributes element that
                // was just flushed, not at the end of the stream.
                mstream.Seek(0, SeekOrigin.Begin);
                m_drawingAttributes = XmlReader.Create(mstream);

                // The shape goes to pen only after its attributes are captured, and only when the
                // drawing has a style.
                m_drawing.Draw(pen);
            }

            // Text content is written whether or not a drawing or style exists, using the
            // rectangle Convert computed.
            if (m_textElement != null)
                m_foreignDocumentHandler.WriteHostDocumentContent(m_textElement, pen, m_textBBox);
        }

        /// <summary>
        /// Call before Draw; m_drawing and the text box are only set here.
        /// </summary>
        public override void Convert()
        {
            // Under the old grouping logic, group properties are gathered from the root element
            // here and applied later from m_grpPrLst. Under the new logic, the group list is built
            // further down from the element's Group descendants.
            if (!m_foreignDocumentHandler.UseNewGroupingLogic)
            {
                InitializeGroupProperties(RootDrawingElement);
            }
            // The factory may return null, and Convert then stops at the early return below,
            // leaving the text box, Id and BoundingBox unset.
            m_drawing = VMLShapeFactory.CreateVMLShape(RootDrawingElement, this);

            // The annotation is only applied when the factory returned a drawing.
            if (m_drawing != null && RootDrawingElement.Annotation<GradientBrush>() != null)
            {
                m_drawing.GradBrush = RootDrawingElement.Annotation<GradientBrush>();
                m_drawing.Brush = null;
            }

            if (m_drawing == null) return;

            // Extraction fills the drawing's style, bounding box, brush and stroke, which the rest
            // of Convert reads; text wrap is parsed from the same root element afterwards.
            m_drawing.ExtractShapeInformation(RootDrawingElement);
            if (m_drawing.Style != null)
                m_drawing.Style.ParseTextWrap(RootDrawingElement);

            VMLShapeStyle shapeStyle = null;
            if (m_drawing != null)
                shapeStyle = m_drawing.Style;

            // Unknown h-relative-to values leave PositionType unchanged; no position keys at all
            // means relative to margin.
            if (shapeStyle != null && shapeStyle.PositionAttributes.Count() != 0)
            {
                // Character, column and margin anchors all count as margin-relative; only page is
                // page-relative.
                if (shapeStyle.PositionAttributes.ContainsKey("h-relative-to"))
                {
                    switch (shapeStyle.PositionAttributes["h-relative-to"])
                    {
                        case "character":
                        case "column":
                        case "margin":
                            PositionType = TextBoxPositionType.RelativeToMargin;
                            break;
                        case "page":
                            PositionType = TextBoxPositionType.RelativeToPage;
                            break;
                    }
                }
            }
            else if (shapeStyle != null && shapeStyle.PositionAttributes.Count() == 0)
            {
                PositionType = TextBoxPositionType.RelativeToMargin;
            }

            // Every VML text box anywhere under the root is visited, including ones nested in
            // groups.
            IEnumerable<DocumentFormat.OpenXml.Vml.TextBox> textBoxes = RootDrawingElement.Descendants<DocumentFormat.OpenXml.Vml.TextBox>();
            float[] insetPadding = new float[] {0,0,0,0};
            // With several text boxes, only the last one's element and box are kept.
            foreach (var textBox in textBoxes)
            {
                m_textElement = textBox;
                // Insets are parsed once per text box and added to the rectangle below, separately
                // from the trim GetTextBox applies.
                insetPadding = DrawingUtil.GetInsetValues(textBox.Inset);
                if (m_foreignDocumentHandler.UseNewGroupingLogic)
                {
                    var group = RootDrawingElement.GetFirstChild<DocumentFormat.OpenXml.Vml.Group>();
                    if (group != null)
                    {
                        // Inside a group, the text box starts at the origin, sized as the style
                        // size multiplied by the group's scale from its bounding box and style.
                        float width = m_drawing.Style.Width;
                        float height = m_drawing.Style.Height;
                        RectangleF bb = DrawingUtil.GroupBoundingBox(group);
                        VMLShapeStyle shapeStyleAttr = new VMLShapeStyle(group.Style);
                        shapeStyleAttr.Parse();
                        var value = DrawingUtil.GetLeftAndTop(m_drawing.Style.Style);
                        var scale = DrawingUtil.GetScaleValues(bb, shapeStyleAttr);
                        width *= scale.Width;
                        height *= scale.Height;
                        m_textBBox = new RectangleF(0, 0, width, height);
                        foreach (var path in RootDrawingElement.Descendants<DocumentFormat.OpenXml.Vml.Path>())
                        {
                            
                            if (path.TextboxRectangle != null)
                            {
                                string textValue = path.TextboxRectangle;
                                var w = m_drawing.Style.Width;
                                var h = m_drawing.Style.Height;
                                w *= scale.X;
                                h *= scale.Y;
                                // A zero width or height is replaced by 1 before computing the
                                // text box.
                                var x = (w == 0) ? 1 : w;
                                var y = (h == 0) ? 1 : h;
                                // Each path with a textbox rectangle recomputes the text box from
                                // the rectangle string, the shape's formula values and its
                                // coordinate size, scaled to x by y. A later path overwrites an
                                // earlier result.
                                m_textBBox = VMLPathDecoder.GetTextBB(textValue, ((VMLShapeResource)m_drawing).FormulaValues, ((VMLShapeResource)m_drawing).CoordinateSize, x, y);
                            }
                        }
                    }
                    else
                    {
                        // Without a group, the drawing supplies its own text rectangle, which the
                        // text box inset then trims through GetTextBox.
                        m_textBBox = m_drawing.GetTextBoxRect(RootDrawingElement);
                        m_textBBox = GetTextBox(textBox.Inset, m_textBBox);
                    }
                }
                else
                {
                    m_textBBox = m_drawing.GetTextBoxRect(RootDrawingElement);
                    m_textBBox = GetTextBox(textBox.Inset, m_textBBox);
                }
                // The inset is added to X and Y and subtracted from width and height once, on top
                // of any trim from GetTextBox.
                m_textBBox.X = m_textBBox.X + insetPadding[0];
                m_textBBox.Y = m_textBBox.Y + insetPadding[1];
                m_textBBox.Width = m_textBBox.Width - insetPadding[2];
                m_textBBox.Height = m_textBBox.Height - insetPadding[3];
            }

            
            if (m_drawing != null)
            {
                // Id and Href are copied from the drawing so the container reports the same
                // reference and link.
                Id = m_drawing.RefId;
                Href = m_drawing.Href;
            }

            if (!m_foreignDocumentHandler.UseNewGroupingLogic)
            {
                // The old logic uses the list gathered by InitializeGroupProperties, applied in
                // its stored order.
                AdjustToGroup(0, m_grpPrLst);
            }
            else
            {
                var group = RootDrawingElement.Descendants<DocumentFormat.OpenXml.Vml.Group>();
                List<GroupProperties> grpPrLst = new List<GroupProperties>();
                // Groups are applied innermost first, each scaling then offsetting by its own
                // origin times scale.
                foreach (var item in group.Reverse<DocumentFormat.OpenXml.Vml.Group>())
                {
                    RectangleF bb = DrawingUtil.GroupBoundingBox(item);
                    VMLShapeStyle shapeStyleAttr = new VMLShapeStyle(item.Style);
                    shapeStyleAttr.Parse();
                    RectangleF scale = DrawingUtil.GetScaleValues(bb, shapeStyleAttr);
                    // Translation moves the group's own origin to zero after scaling. Example: a
                    // group box left of 100 with scale 0.5 gives translation X of -50.
                    grpPrLst.Add(new GroupProperties() { Scale = new PointF(scale.Width, scale.Height),
                    Translation = new PointF(-bb.Left * scale.Width, -bb.Top * scale.Height)});
                }
                AdjustToGroup(0, grpPrLst);

            }
            // Copied after group adjustment, so this element reports the box in the final,
            // group-adjusted coordinates.
            BoundingBox = m_drawing.BoundingBox;
        }
        /// <summary>
        /// For each group the box is scaled then translated. Example: x 100 with scale 0.5 and t
        /// -10 gives 40. rot is not used.
        /// </summary>
        public void AdjustToGroup(float rot, List<GroupProperties> grpPrLst)
        {
            // List order is application order, so each group's scale also scales the offsets added
            // by earlier groups.
            for (int i = 0; i < grpPrLst.Count; i++)
            {
                
                m_drawing.BoundingBox.X = (m_drawing.BoundingBox.X * grpPrLst[i].Scale.X) ;
                m_drawing.BoundingBox.Y = (m_drawing.BoundingBox.Y * grpPrLst[i].Scale.Y) ;
                m_drawing.BoundingBox.Width = (m_drawing.BoundingBox.Width * grpPrLst[i].Scale.X) ;
                m_drawing.BoundingBox.Height = (m_drawing.BoundingBox.Height * grpPrLst[i].Scale.Y);
                m_drawing.BoundingBox.X = (m_drawing.BoundingBox.X + grpPrLst[i].Translation.X) ;
                m_drawing.BoundingBox.Y = (m_drawing.BoundingBox.Y + grpPrLst[i].Translation.Y) ;

              
            }
        }

        protected override TransformGroup GetTransformGroup(OpenXmlElement groupShapeElement)
        {
            // Transform groups are not used for VML shapes; any caller of this override gets
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Two values trim width and height; four values shrink all sides but keep the original
        /// left and top. Any other count returns the box unchanged.
        /// </summary>
        protected RectangleF GetTextBox(DocumentFormat.OpenXml.StringValue value, RectangleF textBoxRect)
        {
            // Example with two values: "5,10" on a 100 by 50 box gives a 95 by 40 box at the same
            // left and top, provided each value parses to its plain number.
            if (value != null && value.HasValue)
            {
                var values = value.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                float widthTrim = 0f, heightTrim = 0f;
                // Empty entries are removed, so a string such as "5,,10" still counts as two
                // values.
                if (values.Length == 2)
                {
                    widthTrim = DrawingUtil.ParseValue(values[0]);
                    heightTrim = DrawingUtil.ParseValue(values[1]);
                    return new System.Drawing.RectangleF(textBoxRect.Left, textBoxRect.Top, textBoxRect.Width - widthTrim, textBoxRect.Height - heightTrim);
                }
                else if (values.Length == 4)
                {
                    widthTrim = DrawingUtil.ParseValue(values[0]);
                    heightTrim = DrawingUtil.ParseValue(values[1]);
                    // Example with four values: "5,10,5,10" on a box at (0,0) sized 100 by 50
                    // gives left 5, top 10, right 95 and bottom 40. The result is a 90 by 30 box
                    // that stays at (0,0).
                    var left = textBoxRect.Left +  DrawingUtil.ParseValue(values[0]);
                    var top = textBoxRect.Top + DrawingUtil.ParseValue(values[1]);
                    var right = textBoxRect.Right - DrawingUtil.ParseValue(values[2]);
                    var bottom = textBoxRect.Bottom - DrawingUtil.ParseValue(values[3]);
                    return new System.Drawing.RectangleF(textBoxRect.Left, textBoxRect.Top, right - left, bottom - top);
                }
                else
                    return textBoxRect;
            }
            else
                return new System.Drawing.RectangleF(textBoxRect.Left, textBoxRect.Top, textBoxRect.Width, textBoxRect.Height);
        }
    }
}
