/*
 * Writes one drawing as a div that holds, in order, clipped images inside an SVG block, text laid
 * along a path inside a second SVG block, background shapes, and the remaining child elements. The
 * style combines size, a flip scale, a rotation or matrix transform, and position. An unanchored
 * drawing (ParentId 0) gets absolute left/top coordinates. A drawing anchored to a paragraph gets
 * data attributes that carry its layout instead. ClipPath, TextPath, Shapes and Elements are
 * filled in before Write. CompareTo sorts drawings by z-index, with OrderId breaking ties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    internal class Drawing : HtmlElement, IComparable
    {
        /// <summary>
        /// Rotation origin from center-x/center-y, used as the transform origin when the drawing is
        /// rotated; 0 when absent.
        /// </summary>
        private readonly double m_centerX;
        private readonly double m_centerY;
        private readonly double m_imageX = 0;
        private readonly double m_imageY = 0;
        private readonly Silverlight.LayoutOptions m_layout;
        /// <summary>
        /// Parsed only when use-transform is "true"; GetStyle applies it only if the layout options
        /// also report UseTransform.
        /// </summary>
        private MatrixTransform m_transform = null;
        /// <summary>
        /// Position from the x/y attributes when no matrix transform is used; for a rotated drawing
        /// with a matrix, GetStyle adds the matrix offsets to these fields.
        /// </summary>
        private double m_x;
        private double m_y;
        /// <summary>
        /// Stacking level from z-index, the first key of CompareTo; 0 when absent.
        /// </summary>
        private readonly long m_zIndex = 0;
        private readonly List<HtmlElement> m_elements = new List<HtmlElement>();

        public List<HtmlElement> Elements
        {
            get
            {
                return m_elements;
            }
        }

        private readonly List<SVGElement> m_shapes = new List<SVGElement>();

        public Drawing()
        {
            ParentId = 0;
        }

        public Drawing(Dictionary<string, string> attributes, HtmlElement parent)
            : base(attributes, parent)
        {
            ParentId = 0;
            m_layout = new Silverlight.LayoutOptions(attributes);
            if (parent != null)
            {
                // Flips are OR-ed with the parent's, so a flip inherited from the parent cannot be
                // cleared by this drawing.
                m_flipX |= parent.FlipX;
                m_flipY |= parent.FlipY;
            }
            if (CheckAttributeKey("z-index"))
            {
                m_zIndex = HtmlUtils.ParseLong(GetAttributeValue("z-index"));
            }

            // With use-transform "true", the position comes from the transform matrix instead of
            // x/y, which then stay 0.
            if (CheckAttributeKey("use-transform") && GetAttributeValue("use-transform") == "true")
            {
                if (CheckAttributeKey("transform"))
                {
                    m_transform = HtmlUtils.ParseTransformAttribute(GetAttributeValue("transform"));
                }
                
            }
            else
            {
                if (CheckAttributeKey("x"))
                {
                    m_x = HtmlUtils.ParseDouble(GetAttributeValue("x"));
                }
                if (CheckAttributeKey("y"))
                {
                    m_y = HtmlUtils.ParseDouble(GetAttributeValue("y"));
                }
            }

            if (CheckAttributeKey("width"))
            {
                m_width = HtmlUtils.ParseDouble(GetAttributeValue("width"));
            }
            if (CheckAttributeKey("height"))
            {
                m_height = HtmlUtils.ParseDouble(GetAttributeValue("height"));
            }

            // flipX/flipY are compared case-insensitively and can only switch the flags on.
            if (CheckAttributeKey("flipX") && GetAttributeValue("flipX").ToLower() == "true")
            {
                m_flipX = true;
            }
            if (CheckAttributeKey("flipY") && GetAttributeValue("flipY").ToLower() == "true")
            {
                m_flipY = true;
            }

            if (CheckAttributeKey("center-x"))
            {
                m_centerX = HtmlUtils.ParseDouble(GetAttributeValue("center-x"));
            }
            if (CheckAttributeKey("center-y"))
            {
                m_centerY = HtmlUtils.ParseDouble(GetAttributeValue("center-y"));
            }
        }

        public bool ContainsCharts { get; set; }

        /// <summary>
        /// 0 means unanchored, and the style gets left/top. Any other value anchors the drawing to
        /// paragraph "p"+ParentId through data attributes.
        /// </summary>
        public int ParentId { get; set; }

        public SVGPath ClipPath { get; set; }

        public SVGPath TextPath { get; set; }

        public List<SVGElement> Shapes
        {
            get
            {
                return m_shapes;
            }
        }

        public double CenterX
        {
            get
            {
                return m_centerX;
            }
        }

        public double CenterY
        {
            get
            {
                return m_centerY;
            }
        }

        public long ZIndex
        {
            get
            {
                return m_zIndex;
            }
        }

        /// <summary>
        /// Tie-breaker for CompareTo when z-index values are equal.
        /// </summary>
        public int OrderId { get; set; }

        #region IComparable Members

        /// <summary>
        /// Compares by z-index first, then by OrderId, and returns 0 only when both match. For
        /// z-index 2 against 2 and OrderId 3 against 5 the result is -1. obj must be a Drawing, or
        /// the cast throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            Drawing thisZ = this;
            Drawing otherZ = (Drawing)obj;
            if (thisZ.ZIndex > otherZ.ZIndex)
            {
                return 1;
            }
            if (thisZ.ZIndex == otherZ.ZIndex)
            {
                if (thisZ.OrderId > otherZ.OrderId)
                {
                    return 1;
                }
                if (thisZ.OrderId < otherZ.OrderId)
                {
                    return -1;
                }
                return 0;
            }
            return -1;
        }

        #endregion

        public string HRelativeTo
        {
            get
            {
                return m_layout.HRelativeTo.ToString();
            }
        }

        public string VRelativeTo
        {
            get
            {
                return m_layout.VRelativeTo.ToString();
            }
        }

        public string AllowOverlap
        {
            get
            {
                return m_layout.AllowOverlap.ToString();
            }
        }
        public double X
        {
            get
            {
                return m_x;
            } 
        }

        /// <summary>
        /// Anchored drawings get the absolute class plus data attributes with the paragraph id, the
        /// alignment options and the raw x/y. The coordinates are written with the invariant
        /// culture, so decimals always use a point. allowOverlap is added only when it is set.
        /// </summary>
        private void AddAlignAttribute(HtmlTag div)
        {
            if (ParentId != 0)
            {
                div.AddAttribute("data-pid", "p" + ParentId.ToString());
                div.AddAttribute("class", "drawingPG drawingabsolutePG");
                div.AddAttribute("data-VRelativeTo", m_layout.VRelativeTo.ToString());
                div.AddAttribute("data-VAlign", m_layout.VAlign.ToString());
                div.AddAttribute("data-HRelativeTo", m_layout.HRelativeTo.ToString());
                div.AddAttribute("data-HAlign", m_layout.HAlign.ToString());
                div.AddAttribute("data-X", m_x.ToString(CultureInfo.InvariantCulture));
                div.AddAttribute("data-Y", m_y.ToString(CultureInfo.InvariantCulture));
                if (!String.IsNullOrEmpty(m_layout.AllowOverlap))
                {
                    div.AddAttribute("allowOverlap", m_layout.AllowOverlap);
                }
            }
            else
            {
                div.AddAttribute("class", "drawingPG");
            }
        }

        /// <summary>
        /// Builds the div's inline style and may attach a hyperlink handler to the tag. The order
        /// is dimensions, then transform origin or matrix, then the combined transform list,
        /// left/top, and finally link handling.
        /// </summary>
        private string GetStyle(HtmlTag drawing, HtmlRenderingContext hctx)
        {
            StringBuilder style = new StringBuilder();

            style.Append(DimensionsToString());

            // Handle rotation.
            double totalRotation = 0;
            // A flipY attribute of "true" is expressed as an extra half turn rather than a scale,
            // so flipY with rot=30 gives 210 degrees.
            if (CheckAttributeKey("flipY") && GetAttributeValue("flipY").ToLower() == "true")
            {
                totalRotation += 180;
            }
            if (CheckAttributeKey("rot") && GetAttributeValue("rot") != "0")
            {
                totalRotation += HtmlUtils.ParseDouble(GetAttributeValue("rot"));
            }

            List<string> transformFunctions = new List<string>();

            // Handling flip
            bool isFlipH = CheckAttributeKey("flip-h") && GetAttributeValue("flip-h") == "true";
            bool isFlipV = CheckAttributeKey("flip-v") && GetAttributeValue("flip-v") == "true";
            int flip = 1;
            if (isFlipH || isFlipV)
            {
                int flipH = isFlipH ? -1 : 1;
                int flipV = isFlipV ? -1 : 1;
                transformFunctions.Add(XmlWriterHelper.GetScaleTransformFunction(flipH, flipV));
                // flip is -1 when exactly one axis is mirrored, which reverses the rotation
                // direction. For example, flip-h with a total of 30 degrees gives the scale first
                // and then a rotation of -30.
                flip = flipH * flipV;
            }

            // Apply new rotation
            if (totalRotation != 0)
            {
                transformFunctions.Add(XmlWriterHelper.GetRotateTransformFunction(flip * totalRotation));
                style.Append(XmlWriterHelper.TransformOriginToString(CenterX, CenterY));

                // If rotation applied correct X and Y
                if (m_transform != null && m_layout.UseTransform)
                {
                    m_x += m_transform.Matrix.OffsetX;
                    m_y += m_transform.Matrix.OffsetY;
                }
            }
            // If there is no rotation, but a matrix transform was set
            else if (m_transform != null && m_layout.UseTransform)
            {
                style.Append(XmlWriterHelper.MatrixToString(m_transform.Matrix));
            }

            if (transformFunctions.Any())
                style.Append(XmlWriterHelper.TransformToString(transformFunctions));

            // Anchored drawings carry their position in the data attributes, not in left/top.
            if (ParentId == 0)
            {
                style.AppendFormat(CultureInfo.InvariantCulture, "left:{0}px;top:{1}px;", m_x, m_y);
            }

            if (CheckAttributeKey("href"))
            {
                var href = GetAttributeValue("href");
                // A link is attached only when href names an entry of the resource map. The entry
                // is read as a hyperlink resource, and a target of "external" marks it as an
                // external link.
                if (hctx.ResourceMap.ContainsKey(href))
                {
                    
                    var hyperlink = hctx.ResourceMap[href] as Silverlight.HyperlinkResource;
                    var isExternalLink = hyperlink.Target == "external";
                    HtmlUtils.AddJsHyperlinkHandler(drawing, style, isExternalLink, hyperlink.Value);
                }
            }

            return style.ToString();
        }

        #region Methods of class HtmlElement overridden
        /// Only images and text paths are clipped and written per SVG, all other shapes can be written as usual HTML shapes
        private void WriteImagesAsSvg(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            // Nothing is written without a clip path; Write also checks this before calling.
            if (ClipPath == null)
                return;
            // Create SVG container
            var svgElement = new HtmlTag("svg");
            svgElement.AddAttribute("class", "svgPG");
            svgElement.AddAttribute("width", "100%");
            svgElement.AddAttribute("height", "100%");
            svgElement.StartTag(xmlWriter);
            // Create clip
            HtmlTag defs = new HtmlTag("defs");
            defs.StartTag(xmlWriter);
            // image clipPath container
            string clipId = "svgClip" + hctx.GetNewSvgMarkerValue();
            HtmlTag clipPath = new HtmlTag("clipPath");
            clipPath.AddAttribute("id", clipId);
            clipPath.StartTag(xmlWriter);
            // Write svg path
            ClipPath.WriteSvgContent(xmlWriter, hctx);
            // Close clipPath element
            clipPath.EndTag(xmlWriter);
            defs.EndTag(xmlWriter);
            // Write svg image elements
            foreach (var element in Elements)
                if (element is HtmlImage)
                {
                    var image = (HtmlImage)element;
                    HtmlTag imageElement = new HtmlTag("image");
                    // Width and height prefer the element's numeric size and fall back to the
                    // attribute, rounded up to whole pixels, so 99.2 becomes 100px. When neither
                    // applies, the attribute is left out.
                    if (image.Width > 0)
                    {
                        imageElement.AddAttribute("width", (Math.Ceiling(image.Width)).ToString() + "px");
                    }
                    else if (image.CheckAttributeKey("width"))
                    {
                        imageElement.AddAttribute("width", Math.Ceiling(Double.Parse(image.GetAttributeValue("width"))).ToString() + "px");
                    }
                    if (image.Height > 0)
                    {
                        imageElement.AddAttribute("height", (Math.Ceiling(image.Height)).ToString() + "px");
                    }
                    else if (image.CheckAttributeKey("height"))
                    {
                        imageElement.AddAttribute("height", Math.Ceiling(Double.Parse(image.GetAttributeValue("height"))).ToString() + "px");
                    }
                    imageElement.AddNamespaceDeclaration("xlink", "http://www.w3.org/1999/xlink");
                    imageElement.AddAttribute("xlink:href", image.ImageUrl);
                    imageElement.AddAttribute("clip-path", string.Format("url('#{0}')", clipId));
                    imageElement.AddAttribute("preserveAspectRatio", "none");
                    if (image.CheckAttributeKey("opacity"))
                    {
                        imageElement.AddAttribute("opacity", image.GetAttributeValue("opacity"));
                    }
                    // A fill colour is written as a rectangle of the attribute size before the
                    // image, so it lies beneath it; the value gets a # prefix as a hex colour.
                    if (image.CheckAttributeKey("fill") && image.CheckAttributeKey("height") && image.CheckAttributeKey("width"))
                    {
                        HtmlTag fillRectElement = new HtmlTag("rect");

                        string width = image.GetAttributeValue("width");
                        string height = image.GetAttributeValue("height");
                        fillRectElement.AddAttribute("x", "0");
                        fillRectElement.AddAttribute("y", "0");
                        fillRectElement.AddAttribute("fill", "#" + image.GetAttributeValue("fill"));
                        fillRectElement.AddAttribute("width", width + "px");
                        fillRectElement.AddAttribute("height", height + "px");
                        fillRectElement.StartTag(xmlWriter);
                        fillRectElement.EndTag(xmlWriter);
                    }
                    imageElement.StartTag(xmlWriter);
                    imageElement.EndTag(xmlWriter);
                }
            // Close svg element
            svgElement.EndTag(xmlWriter);
        }

        /// <summary>
        /// Lays the drawing's paragraphs along TextPath, which must be set. The path goes into defs
        /// under a fresh id, and each paragraph becomes a text element whose textPath refers to
        /// that id.
        /// </summary>
        private void WriteTextAsSvg(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            // Open SVG element
            var svgElement = new HtmlTag("svg");
            svgElement.AddAttribute("class", "svgPG");
            svgElement.AddAttribute("style", "overflow: visible");
            svgElement.AddAttribute("width", "100%");
            svgElement.AddAttribute("height", "100%");
            svgElement.StartTag(xmlWriter);
            // Open SVG defs element
            HtmlTag defs = new HtmlTag("defs");
            defs.StartTag(xmlWriter);
            // Store textPath
            string textPathId = "svgText" + hctx.GetNewSvgMarkerValue();
            TextPath.PathId = textPathId;
            // Write svg path
            TextPath.WriteSvgContent(xmlWriter, hctx);
            // Close defs element
            defs.EndTag(xmlWriter);
            // Change RenderingMode setting to SVG
            var renderingMode = hctx.RenderingMode;
            // Spans are written with the rendering mode switched to Svg, and the previous mode is
            // restored after the loop.
            hctx.RenderingMode = RenderingMode.Svg;
            //dy : increment
            float dy = 0.0f;
            // Get paragraph text info
            var texts = Enumerable.Reverse(ExtractParagraphAndTextElements(Elements));
            // Write text
            foreach (var pair in texts)
            {
                // Add new text paragraph
                var paragraph = pair.Key;
                // Paragraphs are visited last to first, with dy starting at 0 and dropping by 1em
                // each time. For paragraphs A, B and C, C sits on the path at 0em, B at -1em and A
                // at -2em, so the text reads top to bottom above the path.
                var text = new HtmlTag("text");
                text.AddAttribute("dy", dy.ToString() + "em");
                text.StartTag(xmlWriter);
                // Referance text path
                var path = new HtmlTag("textPath");
                path.AddAttribute("href", "#" + textPathId);
                path.AddAttribute("style", "dominant-baseline: middle");
                // Write text alignment
                if (paragraph.CheckAttributeKey("text-align"))
                {
                    // Only center and right change the anchor (50% with middle, 100% with end);
                    // any other alignment starts at the beginning of the path.
                    switch (paragraph.GetAttributeValue("text-align"))
                    {
                        case "center":
                            path.AddAttribute("startOffset", "50%");
                            path.AddAttribute("text-anchor", "middle");
                            break;
                        case "right":
                            path.AddAttribute("startOffset", "100%");
                            path.AddAttribute("text-anchor", "end");
                            break;
                    }
                }
                path.StartTag(xmlWriter);
                foreach (var span in pair.Value)
                    span.Write(xmlWriter, hctx);
                // Close text and path elements
                text.EndTag(xmlWriter);
                path.EndTag(xmlWriter);
                dy = dy - 1;
            }
            // Restore RenderingMode setting
            hctx.RenderingMode = renderingMode;
            // Close svg element
            svgElement.EndTag(xmlWriter);
        }

        /// <summary>
        /// Flattens the element tree into a list of paragraphs, each paired with the spans that
        /// follow it, in document order. Canvas and Container children are searched recursively,
        /// and other element types are ignored. The same result list is passed down through every
        /// recursion step.
        /// </summary>
        private List<KeyValuePair<Paragraph, List<Span>>> ExtractParagraphAndTextElements(List<HtmlElement> elements, List<KeyValuePair<Paragraph, List<Span>>> result = null)
        {
            if (result == null)
                // First recursion step and initialization
                result = new List<KeyValuePair<Paragraph, List<Span>>>();
            foreach (var element in elements)
            {
                // A span joins the most recently added paragraph, so a paragraph must be seen
                // before any span.
                if (element is Span)
                {
                    var lastItem = result.Last();
                    lastItem.Value.Add((Span)element);
                }
                else if (element is Canvas)
                    ExtractParagraphAndTextElements(((Canvas)element).Elements, result);
                else if (element is Container)
                    ExtractParagraphAndTextElements(((Container)element).Elements, result);
                else if (element is Paragraph)
                {
                    // The paragraph entry is added before its children are searched, so its own
                    // spans land in it.
                    result.Add(new KeyValuePair<Paragraph, List<Span>>((Paragraph)element, new List<Span>()));
                    ExtractParagraphAndTextElements(((Paragraph)element).Elements, result);
                }
                else if (element is Annotation)
                {
                    // Do the same as for paragraphs but start with the remaining elements only
                    var lastItem = result.Last();
                    // Spans after an annotation go into a new entry for the same paragraph, so
                    // they are written as a separate text line. The remaining siblings are
                    // processed by the recursive call, and the break keeps this loop from visiting
                    // them again.
                    result.Add(new KeyValuePair<Paragraph, List<Span>>(lastItem.Key, new List<Span>()));
                    int index = elements.IndexOf(element);
                    // Process all remaining items
                    ExtractParagraphAndTextElements(elements.Skip(index + 1).ToList(), result);
                    // Abort recursion
                    break;
                }
            }
            return result;
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            var drawing = new HtmlTag("div");
            // Align attributes are added before GetStyle runs, so data-X and data-Y hold the
            // position before any matrix offsets are added.
            AddAlignAttribute(drawing);
            var style = GetStyle(drawing, hctx);
            drawing.AddAttribute("style", style);
            drawing.StartTag(xmlWriter);

            if (ClipPath != null)
            {
                WriteImagesAsSvg(xmlWriter, hctx);
            }
            if (TextPath != null)
            {
                WriteTextAsSvg(xmlWriter, hctx);
            }

            // Write svg/html background shape elements
            foreach (var element in Shapes)
            {
                // A failing shape is reported, and the remaining shapes and elements are still
                // written.
                try
                {
                    element.Write(xmlWriter, hctx);
                }
                catch (Exception ex)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (Drawing)", ex));
                }
            }
            // Write image, text html elements
            foreach (var element in Elements)
            {
                // Elements already drawn inside the SVG blocks above are skipped so they do not
                // appear twice; the text path takes the paragraphs of canvases and containers too.
                if (((element is HtmlImage) && (ClipPath != null)) || ((element is Paragraph || element is Canvas || element is Container) && (TextPath != null)))
                    // Skip image shapes that have been rendered per gvml image clipping and text shapes that have been rendered per text wrapping
                    continue;
                element.Write(xmlWriter, hctx);
            }
            drawing.EndTag(xmlWriter);

        }

        #endregion

    }
}
