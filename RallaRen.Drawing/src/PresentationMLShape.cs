/*
 * Turns one PresentationML shape element into drawing output. Create parses the element into a
 * DrawingML shape, or hands pictures to PresentationMLImage. Convert then resolves geometry, fill,
 * stroke and text bodies, and Draw writes them. Convert must run before Draw, because it chooses
 * between the parsed shape and a fallback rectangle and fills the text-body list that Draw reads.
 * When the element's own geometry is not valid, the fallback comes from the element's xfrm, or
 * else from a matching placeholder on the slide layout and then on the slide master. Position,
 * size and rotation are written as drawing attributes, straight into the caller's writer inside
 * diagrams and buffered into a reader otherwise.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using P = DocumentFormat.OpenXml.Presentation;
using D = DocumentFormat.OpenXml.Drawing;

using RallaRen.OpenXmlDrawingShapes;
using System.Drawing;
using System.IO;

namespace RallaRen
{
    /// <summary>
    /// Convert and Draw share state through these fields: the parsed shape, the fallback rectangle,
    /// the text bodies with their rectangles, and the layout and master resolved during the
    /// fallback lookup.
    /// </summary>
    internal class PresentationMLShape : DrawingElementBase
    {
        /// <summary>
        /// Name, id and placeholder of the element, gathered by GetLayoutDefinedShape; its
        /// placeholder drives the layout and master lookups.
        /// </summary>
        ShapeIdentificator m_shapeId;
        /// <summary>
        /// When true, Draw writes the drawing attributes directly onto the caller's current element
        /// instead of buffering them.
        /// </summary>
        bool m_isInDiagram;
        /// <summary>
        /// Shape parsed from the element. Convert uses it without a null check, and Draw returns
        /// early when it is null.
        /// </summary>
        OpenXmlDrawingShapes.DrawingMLShape m_shape;
        /// <summary>
        /// Pairs each txBody element with the rectangle it is laid out in; AddTextBox fills it and
        /// Draw writes the entries in insertion order.
        /// </summary>
        readonly List<KeyValuePair<RectangleF, OpenXmlElement>> m_foreignContentMap
            = new List<KeyValuePair<RectangleF, OpenXmlElement>>(2);
        /// <summary>
        /// Fallback rectangle, used only when m_shape is not valid after conversion; it stays null
        /// when no fallback geometry was found.
        /// </summary>
        PresetShapeRect m_defaultShape;
        /// <summary>
        /// Slide that holds the element; it is passed to ColorParser and is replaced by
        /// GetLayoutDefinedShape with the root of the drawing's slide part.
        /// </summary>
        P.Slide m_baseSlide;
        /// <summary>
        /// Layout of the slide, resolved during the fallback lookup; placeholders are matched on it
        /// first.
        /// </summary>
        P.SlideLayout m_baseSlideLayout;
        /// <summary>
        /// Master of the layout, searched after the layout when a placeholder lookup fails there.
        /// </summary>
        P.SlideMaster m_baseSlideMaster;
        /// <summary>
        /// Placeholder type string set from outside. Draw uses it to skip title and picture text
        /// that lives on layouts, and it is written out as shape-phType.
        /// </summary>
        public string m_PhType;

        /// <summary>
        /// Parses the element once and dispatches on the result: a DrawingML shape becomes a
        /// PresentationMLShape, a picture becomes a PresentationMLImage, and anything else throws.
        /// </summary>
        internal static DrawingElementBase Create(P.Slide parentSlide, OpenXmlElement rootDrawingElement, IHostDocumentContentHandler foreignDocumentHandler, bool isInDiagram)
        {
            DrawingMLElement drawing = DrawingMLElement.Create(parentSlide, rootDrawingElement, foreignDocumentHandler);
            OpenXmlDrawingShapes.DrawingMLShape shape = drawing as OpenXmlDrawingShapes.DrawingMLShape;
            if (shape != null)
            {
                return new PresentationMLShape(parentSlide, rootDrawingElement, shape,
                    foreignDocumentHandler, isInDiagram);
            }

            DrawingMLPicture image = drawing as DrawingMLPicture;
            if (image != null)
            {
                return new PresentationMLImage(rootDrawingElement, image, foreignDocumentHandler, isInDiagram);
            }

            // A null root and an unsupported root type are reported with different inner messages;
            // the second one names the element's runtime type.
            if (rootDrawingElement == null)
            {
                throw new UnexpectedErrorException("Presentation ML Shape constructor",
                    new InvalidParameterException("Root drawing element is null."));
            }

            throw new UnexpectedErrorException("Presentation ML Shape constructor",
                new InvalidParameterException("Root drawing element is of unsupported type: " +
                                              rootDrawingElement.GetType().ToString()));
        }

        /// <summary>
        /// Parses the element again when no shape is passed in; Create always passes the shape it
        /// has already checked as non-null.
        /// </summary>
        private PresentationMLShape(P.Slide parentSlide, OpenXmlElement rootDrawingElement, OpenXmlDrawingShapes.DrawingMLShape drawingShape,
            IHostDocumentContentHandler foreignDocumentHandler, bool isInDiagram)
            : base(rootDrawingElement, foreignDocumentHandler)
        {
            // The hyperlink handler comes from the foreign document handler, so
            // SetPropertiesAsValidShape and WriteDrawingAttributes share one instance.
            this.HyperlinkHandler = foreignDocumentHandler.HyperlinkHandler;
            this.m_baseSlide = parentSlide;
            this.m_isInDiagram = isInDiagram;
            this.m_shape = (drawingShape != null
                ? drawingShape
                : DrawingMLElement.Create(parentSlide, rootDrawingElement, foreignDocumentHandler) as OpenXmlDrawingShapes.DrawingMLShape);
        }

        /// <summary>
        /// The steps run in a fixed order. Group properties come first, so both the shape and any
        /// fallback can be adjusted to the group. Shape conversion comes next and decides validity.
        /// Then fill and position are set. Text boxes come last because they read BoundingBox and
        /// TextBoxRect.
        /// </summary>
        public override void Convert()
        {
            InitializeGroupProperties(RootDrawingElement);
            // Records whether the preset path has already applied the group adjustment, so that
            // SetPropertiesAsValidShape does not apply it a second time.
            bool adjusted = InitiliazeShape();
            if (!m_shape.IsValid)
            {
                InitializeDefaultShape();
            }

            // With neither geometry available, the error is reported and conversion stops before
            // any text boxes are added; Draw then writes nothing for this element.
            if (!m_shape.IsValid && m_defaultShape == null)
            {
                ErrorHandler.ReportError(new Exception("Could not find the shape for this drawing"));
                return;
            }

            if (m_shape.IsValid)
            {
                SetPropertiesAsValidShape(adjusted);
            }
            else
            {
                SetPropertiesAsDefaultShape();
            }

            // Runs after the bounding box is set, because the default text bounds are a rectangle
            // of the box's size placed at the origin.
            AddTextBox(RootDrawingElement);
        }


        /// <summary>
        /// Custom geometry has its path adjusted to the group before conversion. Preset geometry
        /// gets rotation and group adjustment, and the method returns true. Any other shape type is
        /// converted unadjusted and returns false, which leaves the adjustment to
        /// SetPropertiesAsValidShape.
        /// </summary>
        private bool InitiliazeShape()
        {
            bool adjusted = false;
            if (m_shape.ShapeProperties.ShapeType == DrawingMLShapeType.Custom)
            {
                m_shape.AdjustGeometryToGroup(m_grpPrLst);
            }
            else if (m_shape.ShapeProperties.ShapeType == DrawingMLShapeType.Preset)
            {
                m_shape.AdjustToGroup(m_rotAdjust, m_grpPrLst);
                adjusted = true;
            }

            // This conversion determines m_shape.IsValid, which Convert checks right after the
            // call.
            m_shape.Convert();

            return adjusted;
        }

        /// <summary>
        /// Prefers the element's own geometry. If the first spPr descendant holds an xfrm, an
        /// unstroked rectangle is built from that spPr. Otherwise the geometry is inherited from a
        /// layout or master placeholder, which may yield null.
        /// </summary>
        private void InitializeDefaultShape()
        {
            // Check if xfrm node is present
            if (RootDrawingElement.Descendants<P.ShapeProperties>().Count() > 0)
            {
                P.ShapeProperties sp = RootDrawingElement.Descendants<P.ShapeProperties>().First();
                var xFrms = sp.Descendants<D.Transform2D>();
                if (xFrms.Count() > 0)
                {
                    var xFrm = xFrms.First();
                    this.m_defaultShape = new PresetShapeRect();
                    this.m_defaultShape.IsStroked = false;
                    this.m_defaultShape.ExtractShapeInformation(sp);
                }
                else
                {
                    this.m_defaultShape = GetLayoutDefinedShape(RootDrawingElement);
                }
            }
            else
            {
                this.m_defaultShape = GetLayoutDefinedShape(RootDrawingElement);
            }
        }

        /// <summary>
        /// Parses colours with the shape's style-ignore flag and copies the fill or gradient and
        /// the stroke into m_shape. It applies the group adjustment if InitiliazeShape did not,
        /// then places the bounding box at the shape's offset.
        /// </summary>
        private void SetPropertiesAsValidShape(bool adjusted)
        {
            ColorParserResult colorParserResult = ColorParser.Create(m_foreignDocumentHandler, m_baseSlide).Parse(RootDrawingElement, m_shape.IgnoreShapeStyle);

            // A gradient fill on the shape properties takes precedence over the parsed flat fill
            // colour.
            if(m_shape.ShapeProperties.GradientFill!=null)
            {
                SetGradientProperties(colorParserResult, m_shape.ShapeProperties.GradientFill);
            }
            else
            {
                SetSimpleFillProperties(colorParserResult);
            }

            m_shape.IsStroked = colorParserResult.IsStroked;
            m_shape.StrokeColor = colorParserResult.StrokeColor;
            m_shape.StrokeWidth = colorParserResult.StrokeWidth;
            m_shape.StrokeDashArray = colorParserResult.StrokeDashArray;

            // Preset shapes were already adjusted in InitiliazeShape; adjusting them again would
            // apply the group transforms twice.
            if (!adjusted)
            {
                m_shape.AdjustToGroup(m_rotAdjust, m_grpPrLst);
            }

            this.Anchor = new PointF(m_shape.OffsetX, m_shape.OffsetY);
            // The box is first sized at the origin and then moved to the anchor. For example,
            // offset (10, 20) with size 100 x 50 ends as the rectangle (10, 20, 100, 50).
            this.BoundingBox = new RectangleF(0f, 0f, m_shape.Width, m_shape.Height);
            this.BoundingBox = new RectangleF(this.Anchor.X, this.Anchor.Y,
                this.BoundingBox.Width, this.BoundingBox.Height);
            // The hyperlink is processed only when a handler is present; WriteDrawingAttributes
            // later writes the href key for the same shape.
            if (m_shape.NonVisualShapeProperties != null && m_shape.NonVisualShapeProperties.HasHyperlink
                && this.HyperlinkHandler != null)
            {
                this.HyperlinkHandler.Process(m_shape.NonVisualShapeProperties.HyperlinkOnClick, ForeignDocumentHandler.ResourcesHandler);
            }
        }

        private void SetSimpleFillProperties(ColorParserResult colorParserResult)
        {
           
            m_shape.Fill = colorParserResult.FillColor;
            m_shape.FillType = colorParserResult.FillType;
            
        }

        /// <summary>
        /// Builds a new brush for m_shape from a linear or path gradient. It corrects the angle for
        /// the shape rotation when the gradient does not rotate with the shape, records flips, and
        /// adds the stops in document order.
        /// </summary>
        private void SetGradientProperties(ColorParserResult colorParserResult, D.GradientFill gradient)
        {
            m_shape.GradientBrush = new GradientBrush();
            D.LinearGradientFill LinearGradient = gradient.GetFirstChild<D.LinearGradientFill>();
            if (LinearGradient != null)
            { 
                // DrawingML angles are in 60000ths of a degree, so 5400000 becomes 90. A missing
                // angle gives 0.
                m_shape.GradientBrush.SetAngle((decimal)((LinearGradient.Angle ?? 0)/60000));
            }
            else
            {
                D.PathGradientFill radialGradient = gradient.GetFirstChild<D.PathGradientFill>();
                if(radialGradient!=null)
                {
                    D.FillToRectangle radialGradientRect = radialGradient.GetFirstChild<D.FillToRectangle>();
                    // A missing fillToRect is replaced by an empty one, so the call still receives
                    // its unset edge values instead of dereferencing null.
                    if (radialGradientRect == null)
                        radialGradientRect = new D.FillToRectangle();
                    m_shape.GradientBrush.AddRadialGradient(radialGradient.Path.InnerText, radialGradientRect.Left, radialGradientRect.Right, radialGradientRect.Top, radialGradientRect.Bottom);
                }
            }
            // The xfrm is looked up among the gradient's siblings, that is, in the shape
            // properties that hold both.
            D.Transform2D XFrms = gradient.Parent.GetFirstChild<D.Transform2D>();
            if (XFrms != null)
            {
                // An absent rotWithShape counts as false. In that case the shape rotation is
                // subtracted and replaces the angle set above. For example, angle 5400000 with
                // rotation 1800000 gives (5400000 - 1800000) / 60000 = 60 degrees.
                if (gradient.RotateWithShape == null || !gradient.RotateWithShape.Value)
                {
                    if (XFrms.Rotation != null)
                    {
                        if (LinearGradient != null)
                        {
                            m_shape.GradientBrush.SetAngle((decimal)(((LinearGradient.Angle ?? 0) - XFrms.Rotation.Value) / 60000));
                        }
                        else
                        {
                            // For path gradients the brush angle comes from the shape rotation
                            // alone, e.g. 1800000 gives 30.
                            m_shape.GradientBrush.SetAngle((decimal)(XFrms.Rotation.Value/ 60000));
                        }
                    }
                }
                // Both flips can be recorded on the same brush, one call each.
                if (XFrms.HorizontalFlip != null && XFrms.HorizontalFlip.Value)
                {
                    m_shape.GradientBrush.SetRotationWithShape("flipH");
                }

                if (XFrms.VerticalFlip != null && XFrms.VerticalFlip.Value)
                {
                    m_shape.GradientBrush.SetRotationWithShape("flipV");
                }
            }
            // Each child of the stop list is cast to GradientStop, so the list is expected to hold
            // only stops.
            foreach (OpenXmlElement OXigradientStop in gradient.GradientStopList)
            {
                D.GradientStop gradientStop = (D.GradientStop)OXigradientStop;
                m_shape.GradientBrush.AddGradientStop(gradientStop,colorParserResult);
            }
        }

        /// <summary>
        /// Mirrors the valid-shape path for the fallback rectangle, with three differences: colours
        /// are parsed without the style-ignore flag, the group adjustment is always applied, and no
        /// hyperlink is processed.
        /// </summary>
        private void SetPropertiesAsDefaultShape()
        {
            ColorParserResult colorParserResult = ColorParser.Create(m_foreignDocumentHandler, m_baseSlide).Parse(RootDrawingElement);
            m_defaultShape.Fill = colorParserResult.FillColor;
            m_defaultShape.FillType = colorParserResult.FillType;
            m_defaultShape.IsStroked = colorParserResult.IsStroked;
            m_defaultShape.StrokeColor = colorParserResult.StrokeColor;
            m_defaultShape.StrokeWidth = colorParserResult.StrokeWidth;
            m_shape.StrokeDashArray = colorParserResult.StrokeDashArray;

            m_defaultShape.AdjustToGroup(m_rotAdjust, m_grpPrLst);

            this.Anchor = new PointF(m_defaultShape.OffsetX, m_defaultShape.OffsetY);
            this.BoundingBox = new RectangleF(0f, 0f, m_defaultShape.Width, m_defaultShape.Height);
            // The box ends at the fallback's offset with the fallback's size, in the same two
            // steps as for valid shapes.
            this.BoundingBox = new RectangleF(this.Anchor.X, this.Anchor.Y,
                this.BoundingBox.Width, this.BoundingBox.Height);
        }

        /// <summary>
        /// Writes the attributes first, then either the parsed shape or the fallback, and then each
        /// stored text body with its rectangle through the foreign document handler.
        /// </summary>
        public override void Draw(XmlWriter pen)
        {
            bool foreignDocumentWritten = false;

            // Draw is a no-op when no DrawingML shape was created, or when Convert abandoned it.
            if (this.m_shape == null || (!this.m_shape.IsValid && this.m_defaultShape == null))
                return;

            // Write drawing-attributes
            if (this.m_isInDiagram)
            {
                WriteDrawingAttributes(pen);
            }
            else
            {
                WriteDrawingAttributes();
            }

            // Write drawing
            if (this.m_shape != null && this.m_shape.IsValid)
            {
                m_shape.Draw(pen);
            }
            else
            {
                // The fallback rectangle is drawn only when m_shape is not valid; the early return
                // above guarantees it is non-null here.
                m_defaultShape.Draw(pen, true);
            }

            // Write foreign document nodes
            foreach (KeyValuePair<RectangleF, OpenXmlElement> content in this.m_foreignContentMap)
            {
                // If element's content does not exists do not draw the element 
                OpenXmlElement element = content.Value;
                // Text bodies with no text are skipped, so empty placeholders produce no output.
                if (element != null && !string.IsNullOrEmpty(element.InnerText))
                {
                    // Explicitly do not draw content in layout if Placeholder is Title or Picture type 
                    if (OOXmlUtil.GetBaseElement(element) is P.SlideLayout && (IsTitle(this.m_PhType) || IsPicture(this.m_PhType)))
                        continue;

                    // The stored rectangle positions the written content: the shape's TextBoxRect,
                    // or the box size at the origin.
                    m_foreignDocumentHandler.WriteHostDocumentContent(element, pen, content.Key);
                    foreignDocumentWritten = true;
                }
            }
        }

        /// <summary>
        /// Compares m_PhType with "pic", the placeholder type for pictures.
        /// </summary>
        bool IsPicture(string type)
        {
            return this.m_PhType == "pic";
        }

        /// <summary>
        /// Title, centred title and subtitle placeholder types all count as titles.
        /// </summary>
        bool IsTitle(string type)
        {
            return (
                type == "subTitle"
                || type == "ctrTitle"
                || type == "title"
            );
        }

        /// <summary>
        /// Group transforms of PresentationML elements are resolved by OOXmlUtil.
        /// </summary>
        protected override D.TransformGroup GetTransformGroup(OpenXmlElement groupShape)
        {
            return OOXmlUtil.GetTransformGroup(groupShape);
        }

        protected override List<D.TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            return OOXmlUtil.GetTransformGroupList(drawing);
        }

        /// <summary>
        /// Builds a standalone drawing-attributes element in memory and exposes it as a reader. The
        /// writer is flushed and the stream rewound before the reader is created; otherwise the
        /// reader could see incomplete data or start at the end of the stream.
        /// </summary>
        private void WriteDrawingAttributes()
        {
            MemoryStream stream = new MemoryStream();
            XmlWriter penDrAttr = DrawingWriter.CreateXmlWriter(stream);

            // Write drawing attributes
            penDrAttr.WriteStartElement("drawing-attributes");

            // Write pen XML
            WriteDrawingAttributes(penDrAttr);

            // Write pen XML to end
            penDrAttr.WriteEndElement();
            penDrAttr.Flush();

            stream.Seek(0, SeekOrigin.Begin); 
            this.m_drawingAttributes = XmlReader.Create(stream);
        }

        /// <summary>
        /// Writes the absolute position, the centre, the rotation and the shape name from whichever
        /// geometry Draw will render. The placeholder type and the hyperlink key follow when
        /// present.
        /// </summary>
        private void WriteDrawingAttributes(XmlWriter penDrAttr)
        {
            bool hyperlinkPresent = false;

            // Position values are written with the invariant culture's number format.
            penDrAttr.WriteAttributeString("pos", "absolute");

            if (this.m_shape != null && this.m_shape.IsValid)
            {
                penDrAttr.WriteAttributeString("x", this.m_shape.OffsetX.ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("y", this.m_shape.OffsetY.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The centre is relative to the shape, so width 100 and height 50 give center-x 50
                // and center-y 25.
                penDrAttr.WriteAttributeString("center-x", (this.m_shape.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("center-y", (this.m_shape.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                // A vertical flip combined with a 180-degree rotation is written as rotation 0,
                // while flip-v is still written below.
                penDrAttr.WriteAttributeString("rot", (this.m_shape.FlipV && this.m_shape.Rotation == 180.0f) ? "0" : this.m_shape.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("dml-id", this.m_shape.ShapeName);
                // The hyperlink flag is set only for valid shapes, so fallback rectangles never
                // get an href key.
                if (m_shape.NonVisualShapeProperties != null && m_shape.NonVisualShapeProperties.HasHyperlink)
                {
                    hyperlinkPresent = true;
                }

                if (this.m_shape.FlipH)
                {
                    penDrAttr.WriteAttributeString("flip-h", "true");
                }

                if (this.m_shape.FlipV)
                {
                    penDrAttr.WriteAttributeString("flip-v", "true");
                }
            }
            else
            {
                penDrAttr.WriteAttributeString("x", this.m_defaultShape.OffsetX.ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("y", this.m_defaultShape.OffsetY.ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("center-x", (this.m_defaultShape.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("center-y", (this.m_defaultShape.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("rot", (this.m_defaultShape.Rotation).ToString(System.Globalization.CultureInfo.InvariantCulture));
                penDrAttr.WriteAttributeString("dml-id", this.m_defaultShape.ShapeName);
            }

            // Write placeholder type
            if (!String.IsNullOrEmpty(this.m_PhType))
            {
                penDrAttr.WriteAttributeString("shape-phType", m_PhType);
            }

            // Write hyperlinks
            if (hyperlinkPresent)
            {
                this.HyperlinkHandler.WriteHrefAttributeAsKey(penDrAttr);
            }
        }

        /// <summary>
        /// Every descendant with local name txBody is stored, whatever its namespace, and all of
        /// them share one rectangle. That rectangle is the shape's TextBoxRect, or the bounding box
        /// size at the origin when TextBoxRect is null.
        /// </summary>
        private void AddTextBox(OpenXmlElement element)
        {
            RectangleF bound = this.m_shape.TextBoxRect == null
                ? new RectangleF(0f, 0f, this.BoundingBox.Width, this.BoundingBox.Height)
                : (RectangleF)this.m_shape.TextBoxRect;

            foreach (OpenXmlElement foreignPart in element.Descendants().Where(x => 
                x.LocalName == "txBody" 
            )
            )
            {
                m_foreignContentMap.Add(new KeyValuePair<RectangleF, OpenXmlElement>(bound, foreignPart));
            }
        }

        /// <summary>
        /// Resolves fallback geometry in steps. It first matches a layout placeholder by idx, then
        /// a layout placeholder by type, then the slide master by type. A placeholder type guessed
        /// from the shape name skips the layout type match. It returns null when the slide has no
        /// layout or nothing matches.
        /// </summary>
        private PresetShapeRect GetLayoutDefinedShape(OpenXmlElement drawing)
        {
            PresetShapeRect shapeRect;
            bool retainDrawingPlaceHolderType;

            // When several non-visual property elements exist, the last one wins, since each
            // iteration overwrites the id and name.
            foreach (P.NonVisualDrawingProperties nonVisProp in drawing.Descendants<P.NonVisualDrawingProperties>())
            {
                Id = nonVisProp.Id;
                m_shapeId.name = nonVisProp.Name;
                m_shapeId.refId = nonVisProp.Id;
                m_shapeId.placeHolder = null;
            }

            foreach (D.ChartDrawing.NonVisualDrawingProperties nonVisProp in drawing.Descendants<D.ChartDrawing.NonVisualDrawingProperties>())
            {
                Id = nonVisProp.Id;
                m_shapeId.name = nonVisProp.Name;
                m_shapeId.refId = nonVisProp.Id;
                m_shapeId.placeHolder = null;
            }

            // Only the first placeholder is used. A missing type is written back onto the element
            // itself as Body, so later reads of the element see Body.
            foreach (P.PlaceholderShape placeHolder in drawing.Descendants<P.PlaceholderShape>())
            {
                if (placeHolder.Type == null)
                {
                    placeHolder.Type = P.PlaceholderValues.Body;
                }

                m_shapeId.placeHolder = placeHolder;
                break;
            }

            // Acquire nodes of slide layout
            m_baseSlide = (P.Slide)OOXmlUtil.GetSlidePart(drawing).RootElement;

            // When several layout parts are related to the slide, the last one found is used.
            foreach (IdPartPair part in m_baseSlide.SlidePart.Parts)
            {
                if (part.OpenXmlPart != null
                    && part.OpenXmlPart.RootElement != null
                    && part.OpenXmlPart.RootElement.GetType() == typeof(P.SlideLayout))
                {
                    m_baseSlideLayout = (P.SlideLayout)part.OpenXmlPart.RootElement;
                }
            }

            if (m_baseSlideLayout == null)
            {
                return null;
            }

            // Check idx is specified in layout parent placeholder
            if (m_shapeId.placeHolder != null && m_shapeId.placeHolder.Index != null)
            {
                foreach (P.Shape shape in m_baseSlideLayout.Descendants<P.Shape>())
                {
                    P.PlaceholderShape ph = shape.Descendants<P.PlaceholderShape>().Count() > 0 ? shape.Descendants<P.PlaceholderShape>().First() : null;
                    if (ph != null && ph.Index != null && ph.Index.Value == m_shapeId.placeHolder.Index.Value)
                    {
                        shapeRect = new PresetShapeRect();
                        shapeRect.StrokeColor = Color.Black;
                        shapeRect.StrokeWidth = 1.0f;
                        shapeRect.IsStroked = false;
                        P.ShapeProperties sp = shape.Descendants<P.ShapeProperties>().First();
                        if (sp != null && sp.Descendants<D.Transform2D>().Count() ==0)
                        {
                            sp = GetMasterDefinedShape(drawing);
                        }
                        shapeRect.ExtractShapeInformation(sp);
                        return shapeRect;
                    }
                }
            }
         
            retainDrawingPlaceHolderType = false;
            // The type is always set a few lines above when a placeholder exists, so this branch
            // runs only if there is no placeholder or that type was later removed.
            if (m_shapeId.placeHolder == null || m_shapeId.placeHolder.Type == null)
            {
                // The name checks run in order, and later ones override earlier ones. A name
                // containing both "content" and "title" ends as Title, and "Footer date" ends as
                // Footer.
                string shapeName = this.m_shapeId.name;
                m_shapeId.placeHolder = new P.PlaceholderShape();

                if (shapeName.ToLower().Contains("content"))
                {
                    m_shapeId.placeHolder.Type = P.PlaceholderValues.Body;
                }
                if (shapeName.ToLower().Contains("title"))
                {
                    m_shapeId.placeHolder.Type = P.PlaceholderValues.Title;
                }
                if (shapeName.ToLower().Contains("slide number"))
                {
                    m_shapeId.placeHolder.Type = P.PlaceholderValues.SlideNumber;
                }
                if (shapeName.ToLower().Contains("date"))
                {
                    m_shapeId.placeHolder.Type = P.PlaceholderValues.DateAndTime;
                }
                if (shapeName.ToLower().Contains("footer"))
                {
                    m_shapeId.placeHolder.Type = P.PlaceholderValues.Footer;
                }

                // A guessed type skips the layout type match and goes straight to the master.
                retainDrawingPlaceHolderType = true;
            }

            if (!retainDrawingPlaceHolderType)
            {
                shapeRect = this.GetShapeRectByType(m_baseSlideLayout, drawing);
                if (shapeRect != null)
                {
                    return shapeRect;
                }
            }

            // When several slide-master parts are related to the layout, the last one is used.
            foreach (IdPartPair part in m_baseSlideLayout.SlideLayoutPart.Parts)
            {
                if (part.OpenXmlPart is SlideMasterPart)
                {
                    m_baseSlideMaster = part.OpenXmlPart.RootElement as P.SlideMaster;
                }
            }
            shapeRect = GetShapeRectByType(m_baseSlideMaster, drawing);

            if (shapeRect != null)
            {
                return shapeRect;
            }

            return null;
        }

        /// <summary>
        /// Scans the placeholder shapes of the given layout or master. Each type match builds an
        /// unstroked rectangle from its spPr, or from the master's when that spPr lacks an xfrm,
        /// and overwrites the previous rectangle. A perfect match returns at once. Otherwise the
        /// last loose match is returned, or null when nothing matched or the type is unset.
        /// </summary>
        private PresetShapeRect GetShapeRectByType(OpenXmlElement slide, OpenXmlElement drawing)
        {
            PresetShapeRect shapeRect = null;

            if (m_shapeId.placeHolder.Type != null && m_shapeId.placeHolder.Type.HasValue)
            {
                foreach (P.Shape shape in slide.Descendants<P.Shape>())
                {
                    P.PlaceholderShape ph = shape.Descendants<P.PlaceholderShape>().Count() > 0 ? shape.Descendants<P.PlaceholderShape>().First() : null;

                    if (ph != null && ph.Type != null && ph.Type.HasValue && DrawingUtil.CheckPlaceholderMatch(ph.Type.Value, m_shapeId.placeHolder.Type.Value))
                    {
                        shapeRect = new PresetShapeRect();
                        shapeRect.IsStroked = false;

                        P.ShapeProperties sp = shape.Descendants<P.ShapeProperties>().First();
                        if (sp != null && sp.Descendants<D.Transform2D>().Count() == 0)
                        {
                            sp = GetMasterDefinedShape(drawing);
                        }
                        shapeRect.ExtractShapeInformation(sp);
                        // A loose match is kept while the scan continues, so a later perfect match
                        // can still replace it.
                        if (DrawingUtil.CheckPerfectPlaceholderMatch(ph.Type.Value, m_shapeId.placeHolder.Type.Value))
                        {
                            return shapeRect;
                        }
                    }
                }
            }
            return shapeRect;
        }

        /// <summary>
        /// Finds an spPr with an xfrm on the slide master for the current placeholder. An idx match
        /// ends the search: with an xfrm it is taken, and without one the search stops but keeps
        /// any earlier type match. Type matches without an xfrm are skipped. A loose type match is
        /// kept while scanning continues, and a perfect match stops the scan.
        /// </summary>
        private P.ShapeProperties GetMasterDefinedShape(OpenXmlElement drawing)
        {
            P.ShapeProperties slpLayStyle = null;

            // Get slide master
            foreach (IdPartPair part in m_baseSlideLayout.SlideLayoutPart.Parts)
            {
                if (part.OpenXmlPart is SlideMasterPart)
                {
                    m_baseSlideMaster = part.OpenXmlPart.RootElement as P.SlideMaster;
                }
            }

             // Get shape defined shape from master
            slpLayStyle = null;

            foreach (P.Shape shape in m_baseSlideMaster.Descendants<P.Shape>())
            {
                Boolean ph_exists = (
                    shape.Descendants<P.PlaceholderShape>().Count() > 0
                );

                if (!ph_exists)
                    continue;

                P.PlaceholderShape ph = shape.Descendants<P.PlaceholderShape>().Count() > 0 ? shape.Descendants<P.PlaceholderShape>().First() : null;

                if (ph != null)
                {
                    // Index is checked before type for each shape, so a shape that matches by idx
                    // is never considered by type.
                    if (
                        (ph.Index != null)
                        && (m_shapeId.placeHolder.Index != null)
                        && (ph.Index.Value == m_shapeId.placeHolder.Index.Value)
                    )
                    {
                        P.ShapeProperties sp = shape.Descendants<P.ShapeProperties>().Count() > 0 ? shape.Descendants<P.ShapeProperties>().First() : null;

                        if (sp == null || sp.Descendants<D.Transform2D>().Count() == 0)
                        {
                            break;
                        }

                        slpLayStyle = sp;
                        break;
                    }

                    if (
                        ph.Type != null && ph.Type.HasValue
                        && m_shapeId.placeHolder.Type != null
                        && DrawingUtil.CheckPlaceholderMatch(ph.Type.Value, m_shapeId.placeHolder.Type.Value)
                    )
                    {
                        P.ShapeProperties sp = shape.Descendants<P.ShapeProperties>().Count() > 0 ? shape.Descendants<P.ShapeProperties>().First() : null;
                        if (sp == null || sp.Descendants<D.Transform2D>().Count() == 0)
                        {
                            // A type match without an xfrm is skipped, unlike an idx match, and
                            // scanning moves on to the next shape.
                            continue;
                        }

                        slpLayStyle = sp;
                        if (DrawingUtil.CheckPerfectPlaceholderMatch(ph.Type.Value, m_shapeId.placeHolder.Type.Value))
                        {
                            break;
                        }
                    }
                }
            }

            // Null when no usable master shape was found before the scan ended.
            return slpLayStyle;
        }
    }
}
