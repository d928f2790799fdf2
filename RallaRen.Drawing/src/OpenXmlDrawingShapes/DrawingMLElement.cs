/*
 * Abstract base for DrawingML shapes and pictures. The static Create factory returns a shape or
 * picture subclass, chosen by the OpenXML element type, or null for any other element.
 * ExtractProperties reads the element's non-visual and shape-property children. When a shape has
 * neither geometry nor a transform, it borrows the shape properties of the matching slide-layout
 * placeholder. ProcessProperties then copies fill and stroke from a ColorParser and converts the
 * transform to pixels, so it must run after ExtractProperties or it returns without doing
 * anything. The group-adjust methods rescale the shape for nested groups, and WriteDrawings writes
 * its fill and stroke as XML elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using RallaRen.DocumentConversion.Output;
using DocumentFormat.OpenXml.Drawing;
using Color = System.Drawing.Color;
namespace RallaRen.OpenXmlDrawingShapes
{
    /// <summary>
    /// Base class of all DrawingML shapes
    /// Derived classes: DrawingMLPicture and DrawingMLShape.
    /// Creation of this class is only possible through its factory : static method Create.
    /// </summary>
    abstract class DrawingMLElement
    {
        /// <summary>
        /// Fill mode from the ColorParser; when it is None, WriteBackground writes no solid or
        /// pattern fill.
        /// </summary>
        protected PathFillModeValues m_fillType;
        protected bool m_isStroked;
        protected bool m_defaultFill;
        protected Color m_fill;
        protected GradientBrush m_gradientBrush;
        protected Color m_strokeColor;
        protected float m_strokeWidth;
        /// <summary>
        /// Null means a solid line, so no dash-array element is written.
        /// </summary>
        protected PresetLineDashValues? m_strokeDashArray;
        protected PatternFill m_patternFill;
        /// <summary>
        /// Only read and written through IgnoreShapeStyle in this class.
        /// </summary>
        bool m_ignoreShapeStyle;
        /// <summary>
        /// After ProcessProperties the rotation is in degrees and the offsets are in pixels.
        /// </summary>
        protected float m_rot, m_offsetX, m_offsetY;
        protected float m_width, m_height;
        /// <summary>
        /// Half of the current width and height, kept in step by AdjustExtents; for example, width
        /// 200 gives m_centerX 100.
        /// </summary>
        protected float m_centerY, m_centerX;
        protected OpenXmlElement m_rootDrawingElement;
        /// <summary>
        /// Passed to ColorParser.Create so that colour references can be resolved against the host
        /// document.
        /// </summary>
        protected IHostDocumentContentHandler m_foreignDocumentHandler;
        protected DrawingMLShapeProperties m_shapeProperties;
        protected DrawingMLNonVisualShapeProperties m_nonVisualShapeProperties;

        /// <summary>
        /// Subclasses implement conversion, XML output and the validity test.
        /// </summary>
        public abstract void Convert();
        public abstract void Draw(XmlWriter writer);
        public abstract bool IsValid { get; }
        /// <summary>
        /// Only stores its arguments; nothing is read from the element until ExtractProperties and
        /// ProcessProperties run.
        /// </summary>
        protected DrawingMLElement(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            m_rootDrawingElement = _rootDrawingElement;
            m_foreignDocumentHandler = _foreignDocumentHandler;
        }
        /// <summary>
        /// Create DrawingMLElement
        /// </summary>
        /// <param name="_foreignDocumentHandler">Foreign Document Services : Access to Document Content</param>
        public static DrawingMLElement Create(OpenXmlElement _rootDrawingElement,
                                              IHostDocumentContentHandler _foreignDocumentHandler)
        {
            // Delegates with no parent slide; the ColorParser then receives a null slide.
            return Create(null, _rootDrawingElement, _foreignDocumentHandler);
        }
        /// <summary>
        /// Create DrawingMLElement
        /// </summary>
        /// <param name="parentSlide">slide</param>
        /// <param name="_foreignDocumentHandler">Foreign Document Services : Access to Document Content</param>
        public static DrawingMLElement Create(DocumentFormat.OpenXml.Presentation.Slide parentSlide, OpenXmlElement _rootDrawingElement,
                                              IHostDocumentContentHandler _foreignDocumentHandler)
        {
            // Shape and connection-shape types from every namespace listed here map to
            // DrawingMLShape.
            if (_rootDrawingElement is DocumentFormat.OpenXml.Drawing.Shape ||
                _rootDrawingElement is DocumentFormat.OpenXml.Presentation.Shape ||
                _rootDrawingElement is DocumentFormat.OpenXml.Presentation.ConnectionShape ||
                _rootDrawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.Shape ||
                _rootDrawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.ConnectionShape ||
                _rootDrawingElement is DocumentFormat.OpenXml.Office.Drawing.Shape ||
                _rootDrawingElement is DocumentFormat.OpenXml.Drawing.ChartDrawing.Shape ||
                _rootDrawingElement is DocumentFormat.OpenXml.Drawing.ChartDrawing.ConnectionShape)
            {
                return new DrawingMLShape(parentSlide, _rootDrawingElement, _foreignDocumentHandler);
            }
            else if (_rootDrawingElement is DocumentFormat.OpenXml.Drawing.Picture ||
                _rootDrawingElement is DocumentFormat.OpenXml.Drawing.Pictures.Picture ||
                _rootDrawingElement is DocumentFormat.OpenXml.Presentation.Picture ||
                _rootDrawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture ||
                _rootDrawingElement is DocumentFormat.OpenXml.Drawing.ChartDrawing.Picture)
            {
                // The picture element types listed here map to DrawingMLPicture.
                return new DrawingMLPicture(parentSlide, _rootDrawingElement, _foreignDocumentHandler);
            }

            // Callers must check for null, because any other element type yields no object.
            Logger.Debug("Unsupported DrawingMLElement type !!!");
            return null;
        }

        /// <summary>
        /// Matches direct children by local name only, so the namespace prefix does not matter; if
        /// a name repeats, the last such child wins.
        /// </summary>
        protected virtual void ExtractProperties()
        {
            foreach (var child in m_rootDrawingElement.ChildElements)
            {
                switch (child.LocalName)
                {
                    case "nvSpPr":
                    case "nvCxnSpPr":
                        {
                            // Plain shapes and connection shapes share the same non-visual
                            // properties reader.
                            m_nonVisualShapeProperties = DrawingMLNonVisualShapeProperties.Create(child);
                        }
                        break;
                    case "spPr":
                        {
                            {
                                m_shapeProperties = DrawingMLShapeProperties.Create(child);
                                // Properties that name a known geometry or carry a transform are
                                // kept as they are, and `continue` moves on to the next child.
                                if (m_shapeProperties.ShapeType != DrawingMLShapeType.Unknown ||
                                    m_shapeProperties.Transform2DProperties != null)
                                    continue;

                                var source = FindShapeProperties(child);
                                // When no layout placeholder is found, the properties parsed from
                                // the shape's own spPr stay in place.
                                if (source == null) continue;
                                m_shapeProperties = DrawingMLShapeProperties.Create(source);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Walks from the spPr up to its Slide, then to that slide's layout, and gathers the first
        /// PlaceholderShape of each layout shape. It pairs the current shape's placeholder with the
        /// layout placeholder that has the same index. A missing slide, layout, placeholder or
        /// index yields null. SingleOrDefault throws if two layout placeholders match.
        /// </summary>
        private DocumentFormat.OpenXml.Presentation.ShapeProperties FindShapeProperties(OpenXmlElement child)
        {
            var sLayout = FindParent<DocumentFormat.OpenXml.Presentation.Slide>(child)?.SlidePart?.SlideLayoutPart;
            var lstPh = sLayout?.SlideLayout.Descendants<DocumentFormat.OpenXml.Presentation.Shape>()?.Select(x => x.Descendants<
                            DocumentFormat.OpenXml.Presentation.PlaceholderShape>())?.Select(c => c.FirstOrDefault())?.Where(x => x != null)?.ToList();
            // The placeholder is looked for among the descendants of the spPr's parent, which is
            // the shape element itself.
            var currentPlaceHolderShape = child?.Parent?.Descendants<
                DocumentFormat.OpenXml.Presentation.PlaceholderShape>()?.FirstOrDefault();

            if (currentPlaceHolderShape == null || currentPlaceHolderShape.Index == null ||
                currentPlaceHolderShape.Index.HasValue == false)
                return null;

            var ph = lstPh?.SingleOrDefault(z => z.Index != null && z.Index == currentPlaceHolderShape.Index.InnerText);

            // Goes from the matched placeholder up to the layout Shape that owns it and returns
            // that shape's spPr.
            return FindParent<DocumentFormat.OpenXml.Presentation.Shape>(ph)?.ShapeProperties;
        }

        /// <summary>
        /// Returns the nearest ancestor of type T, starting at the parent so that the element
        /// itself is never returned; a null element or the document root yields null.
        /// </summary>
        private T FindParent<T>(OpenXmlElement child) where T : class
        {
            for (var n = child?.Parent; n != null; n = n.Parent)
            {
                if (n is T)
                {
                    return n as T;
                }
            }
            return null;
        }

        protected void ProcessProperties(DocumentFormat.OpenXml.Presentation.Slide parentSlide)
        {
            // Does nothing until ExtractProperties has set the shape properties.
            if (m_shapeProperties == null) return;

            var colorParser = ColorParser.Create(m_foreignDocumentHandler, parentSlide);
            // The parser reads the whole root element, not only the spPr, so style references on
            // the shape can also feed the result.
            var result = colorParser.Parse(m_rootDrawingElement);

            if (result != null)
            {
                m_fillType = result.FillType;
                m_patternFill = result.PatternFill;
                m_fill = result.FillColor;

                // A gradient brush is built only when both colours and offsets are present;
                // otherwise any existing brush is left unchanged.
                if (result.GradientFillColors != null && result.GradientOffsets != null)
                {
                    this.m_gradientBrush = new GradientBrush();
                    this.m_gradientBrush.fillColor = result.GradientFillColors;
                    this.m_gradientBrush.offsets = result.GradientOffsets;
                }

                m_isStroked = result.IsStroked;
                m_strokeColor = result.StrokeColor;
                m_strokeWidth = result.StrokeWidth;
                m_strokeDashArray = result.StrokeDashArray;
            }

            if (m_shapeProperties.Transform2DProperties != null)
            {
                // Offsets and extents are converted from EMU to pixels, and the centres are then
                // taken as half the converted size.
                m_offsetX = DrawingUtil.EMUToPixel(this.ShapeProperties.Transform2DProperties.OffsetX);
                m_offsetY = DrawingUtil.EMUToPixel(this.ShapeProperties.Transform2DProperties.OffsetY);
                m_width = DrawingUtil.EMUToPixel(this.ShapeProperties.Transform2DProperties.ExtentsWdith);
                m_height = DrawingUtil.EMUToPixel(this.ShapeProperties.Transform2DProperties.ExtentsHeight);
                m_centerX = m_width / 2;
                m_centerY = m_height / 2;
                m_rot = DrawingUtil.OOST_AngleToDegrees(this.ShapeProperties.Transform2DProperties.Rotation);
                // The flip flags are only ever set to true here and are never cleared.
                if (m_shapeProperties.Transform2DProperties.HasFlipH) FlipH = true;
                if (m_shapeProperties.Transform2DProperties.HasFlipV) FlipV = true;
            }
        }

        /// <summary>
        /// Adjust position/size of a shape with respect to the rotated group 
        /// rot = rotation of group level
        /// grpPrLst = group nesting information
        /// </summary>
        public void AdjustToGroup(float rot, List<GroupProperties> grpPrLst)
        {
            // Applies each nesting level in list order, scaling first and then translating. The
            // switch truncates the rotation, so 90.7 takes the quarter-turn branch while 180 and
            // 45 take the default one. In the default branch, offset 10 with scale 2 and
            // translation 5 becomes 25.
            for (int i = 0; i < grpPrLst.Count; i++)
            {
                //calculate shape position for given
                switch ((int)m_rot)
                {
                    default:
                        OffsetX *= grpPrLst[i].Scale.X;
                        OffsetY *= grpPrLst[i].Scale.Y;
                        Width *= grpPrLst[i].Scale.X;
                        Height *= grpPrLst[i].Scale.Y;
                        OffsetX += grpPrLst[i].Translation.X;
                        OffsetY += grpPrLst[i].Translation.Y;
                        break;
                    case 90:
                    case 270:
                        // Under a quarter turn the shape is scaled about its centre. For example,
                        // offset (0, 0), size 100 by 50, scale (2, 1) and no translation give a
                        // centre of (50, 25), which scales to (100, 25). The new size is 100 by
                        // 100, so the new top-left corner is (50, -25).
                        OffsetX += Width / 2;
                        OffsetY += Height / 2;
                        OffsetX *= grpPrLst[i].Scale.X;
                        OffsetY *= grpPrLst[i].Scale.Y;
                        // Under a quarter turn the shape's width lies along the group's Y axis, so
                        // it takes Scale.Y. For example, width 100 and height 50 with Scale = (2, 1)
                        // become width 100 and height 100.
                        Width *= grpPrLst[i].Scale.Y;
                        Height *= grpPrLst[i].Scale.X;
                        OffsetX += grpPrLst[i].Translation.X;
                        OffsetY += grpPrLst[i].Translation.Y;
                        OffsetX -= Width / 2;
                        OffsetY -= Height / 2;
                        break;
                }
                // Updates the size and the centres after every level, so the next level starts
                // from the already scaled values.
                AdjustExtents(Width, Height);
            }
            // Called once, after all levels have been applied.
            AdjustToGroupCallback();
        }
        


        /// <summary>
        /// Sets the size and puts the centre at half of it; for example, 80 by 40 gives a centre of
        /// (40, 20).
        /// </summary>
        public void AdjustExtents(float cx, float cy)
        {
            this.CenterX = cx / 2;
            this.CenterY = cy / 2;
            this.Width = cx;
            this.Height = cy;
        }
        /// <summary>
        /// Empty by default; subclasses override it to react after group adjustment.
        /// </summary>
        public virtual void AdjustToGroupCallback() { }
        
        /// <summary>
        /// Adjust the geometry coords and position of DrawingMLShape object 
        /// to match with its group shape
        /// </summary>
        public void AdjustGeometryToGroup(List<GroupProperties> grpPrLst)
        {
            // Works on local copies, so Width and Height are not changed. The scales of all levels
            // are multiplied, with the axes swapped for 90 and 270 degrees. For example, width 100
            // under Scale.X values 2 and 0.5 stays 100.
            float width = Width;
            float height = Height;
            for (int i = 0; i < grpPrLst.Count; i++)
            {
                switch ((int)m_rot)
                {
                    default:

                        width *= grpPrLst[i].Scale.X;
                        height *= grpPrLst[i].Scale.Y;

                        break;
                    case 90:
                    case 270:
                        width *= grpPrLst[i].Scale.Y;
                        height *= grpPrLst[i].Scale.X;

                        break;
                }

            }
            // Passes the accumulated size to the subclass hook, which is empty by default.
            AdjustGeometryToGroupCallback(width, height);
        }
        public virtual void AdjustGeometryToGroupCallback(float width, float height) { }


        /// <summary>
        /// Writes a fill element holding an optional pattern and an ARGB colour, but only when the
        /// fill mode is not None and there is no gradient brush.
        /// </summary>
        protected virtual void WriteBackground(XmlWriter pen)
        {

            if (m_fillType != PathFillModeValues.None)
            {
                if (m_fill != null)
                {
                    if (this.GradientBrush == null)
                    {
                        pen.WriteStartElement("fill");
                        if (m_patternFill != null)
                        {
                            pen.WriteStartElement("pattern");
                            pen.WriteAttributeString("name", m_patternFill.Preset.InnerText);
                            pen.WriteEndElement();
                            // A pattern fill also turns the outline on, which WriteDrawings then
                            // writes after the fill.
                            m_isStroked = true;
                        }
                        pen.WriteStartElement("color");
                        if (m_fill.GetType() == typeof(Color))
                        {
                            pen.WriteAttributeString("a", m_fill.A.ToString());
                            pen.WriteAttributeString("r", m_fill.R.ToString());
                            pen.WriteAttributeString("g", m_fill.G.ToString());
                            pen.WriteAttributeString("b", m_fill.B.ToString());
                        }
                        else
                        {
                            Logger.Debug("Fill value " + m_fill.GetType() + " not supported. Painting with a white color brush");
                            pen.WriteAttributeString("r", "255");
                            pen.WriteAttributeString("g", "255");
                            pen.WriteAttributeString("b", "255");
                        }
                        pen.WriteEndElement();
                        pen.WriteEndElement();
                    }
                }
            }
            // Any gradient brush is written whatever the fill mode.
            if (this.GradientBrush != null)
            {
                this.GradientBrush.Write(pen);
            }
        }

        public void WriteDrawings(XmlWriter pen)
        {
            // The background is written first because a pattern fill can turn on m_isStroked,
            // which the stroke test below reads.
            WriteBackground(pen);
            if (m_isStroked)
            {
                pen.WriteStartElement("stroke");
                if (m_strokeDashArray != null)
                {
                    pen.WriteStartElement("dash-array");
                    // The preset dash is expanded using the stroke width, so the same preset
                    // yields different lengths at different widths.
                    pen.WriteAttributeString("val", OOXmlUtil.ExpandPresetDash(m_strokeDashArray.Value, m_strokeWidth));
                    pen.WriteEndElement();
                }
                pen.WriteStartElement("color");
                pen.WriteAttributeString("a", m_strokeColor.A.ToString());
                pen.WriteAttributeString("r", m_strokeColor.R.ToString());
                pen.WriteAttributeString("g", m_strokeColor.G.ToString());
                pen.WriteAttributeString("b", m_strokeColor.B.ToString());
                pen.WriteEndElement();
                pen.WriteStartElement("weight");
                // The invariant culture keeps the decimal separator a period whatever the current
                // culture.
                pen.WriteAttributeString("val", m_strokeWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
                pen.WriteEndElement();
                pen.WriteEndElement();
            }
        }

        public DrawingMLShapeProperties ShapeProperties
        {
            get { return m_shapeProperties; }
        }
        public DrawingMLNonVisualShapeProperties NonVisualShapeProperties
        {
            get { return m_nonVisualShapeProperties; }
        }
        public float Rotation
        {
            get { return m_rot; }
            set { m_rot = value; }
        }
        public float OffsetX
        {
            get { return m_offsetX; }
            set { m_offsetX = value; }
        }
        public float OffsetY
        {
            get { return m_offsetY; }
            set { m_offsetY = value; }
        }
        /// <summary>
        /// Fill, StrokeColor, StrokeWidth, StrokeDashArray and IsStroked are write-only and let
        /// callers override the parsed values before output.
        /// </summary>
        public Color Fill
        {
            set { m_fill = value; }
        }
        public Color StrokeColor
        {
            set { m_strokeColor = value; }
        }
        public float StrokeWidth
        {
            set { m_strokeWidth = value; }
        }
        public PresetLineDashValues? StrokeDashArray
        {
            set { m_strokeDashArray = value; }
        }
        public PathFillModeValues FillType
        {
            get { return m_fillType; }
            set { m_fillType = value; }
        }
        public bool IsStroked
        {
            set { m_isStroked = value; }
        }
        public float Width
        {
            get { return m_width; }
            set { m_width = value; }
        }
        public float Height
        {
            get { return m_height; }
            set { m_height = value; }
        }
        public float CenterX
        {
            get { return m_centerX; }
            set { m_centerX = value; }
        }
        public float CenterY
        {
            get { return m_centerY; }
            set { m_centerY = value; }
        }
        public bool IgnoreShapeStyle
        {
            get { return m_ignoreShapeStyle; }
            set { m_ignoreShapeStyle = value; }
        }
        public GradientBrush GradientBrush
        {
            get
            {
                return m_gradientBrush;
            }
            set
            {
                m_gradientBrush = value;
            }
        }
        public bool DefaultFill
        {
            get
            {
                return m_defaultFill;
            }
            set
            {
                m_defaultFill = value;
            }
        }
        /// <summary>
        /// Returns "none" unless a subclass overrides it.
        /// </summary>
        public virtual string ShapeName
        {
            get { return "none"; }
        }

        /// <summary>
        /// Set only by ProcessProperties from the transform's horizontal flip attribute.
        /// </summary>
        public bool FlipH { get; private set; }

        /// <summary>
        /// Set only by ProcessProperties from the transform's vertical flip attribute.
        /// </summary>
        public bool FlipV { get; private set; }
    }
}
