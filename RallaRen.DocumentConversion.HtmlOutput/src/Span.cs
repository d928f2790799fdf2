/*
 * Writes one run of text as two nested span elements, or as tspan elements in SVG rendering mode.
 * The outer element carries a bounding-box class, an id built from TextElementIndex, and a style
 * with the optional transform and a script hyperlink handler. The inner element carries the font,
 * color, decoration and spacing styles, plus the text itself. The text is encoded for special
 * characters in the constructor, but the font resource is looked up only in Write, so both style
 * methods depend on Write having set it first. When the text color is not given, it is chosen from
 * the nearest opaque background up the element tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using RallaRen.DocumentConversion.HtmlOutput;
using RallaRen.LayoutEngine;
using RallaRen.Silverlight;

using Mode = RallaRen.DocumentConversion.HtmlOutput.RenderingMode;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class Span:HtmlElement
    {
        /// <summary>
        /// Appended after the family names, so the browser still has a font to try when the named
        /// ones are not available.
        /// </summary>
        private const string FallBackFonts = ", Arial Unicode MS";
        private readonly MatrixTransform m_transform;
        private readonly string m_text;
        private readonly string m_fontId;
        /// <summary>
        /// Set at the start of each Write call; it is null until then, and whenever the font id
        /// does not resolve to a FontResource.
        /// </summary>
        private FontResource m_fontResource;

        public Span(Dictionary<string, string> attributes, string text, HtmlElement parent)
            :base(attributes, parent)
        {
            m_transform = null;
            m_text = HtmlUtils.HtmlEncodeSpecialChars(text);
            if(attributes == null)
            {
                // With no attributes there is no transform or font id to read, and Write then
                // uses the default font.
                return;
            }
            if(CheckAttributeKey("transform"))
            {
                m_transform = HtmlUtils.ParseTransformAttribute(GetAttributeValue("transform"));
            }
            if(CheckAttributeKey("font"))
            {
                m_fontId = GetAttributeValue("font");
            }
        }

        /// <summary>
        /// Numbers the outer element's id as BBox_ followed by this value, so an index of 3 gives
        /// the id BBox_3.
        /// </summary>
        public int TextElementIndex { get; set; }

        private string GetStyle(HtmlTag span, HtmlRenderingContext hctx)
        {
            var sb = new StringBuilder();
            // When the font has a horizontal scale other than 1, the transform's M11 is multiplied
            // by it, stretching or narrowing the text along x. For example, M11 of 1 with ScaleX
            // of 0.8 becomes 0.8. The matrix is replaced on the stored transform itself.
            if (m_transform != null && (m_fontResource?.ScaleX ?? 1) != 1)
            {
                m_transform.Matrix = new Matrix(
                    m_transform.Matrix.M11 * m_fontResource.ScaleX, 
                    m_transform.Matrix.M12, 
                    m_transform.Matrix.M21, 
                    m_transform.Matrix.M22, 
                    m_transform.Matrix.OffsetX, 
                    m_transform.Matrix.OffsetY);
            }

            if (m_transform != null)
            {
                sb.Append(XmlWriterHelper.MatrixToString(m_transform.Matrix));
            }
            // An href attribute names a resource. When the map holds that id, the resource's Value
            // is passed to the handler, with a flag telling whether its Target is external. Ids
            // missing from the map add nothing.
            if (CheckAttributeKey("href"))
            {
                string resourceId = GetAttributeValue("href");
                if (hctx.ResourceMap.ContainsKey(resourceId))
                {
                    var link = hctx.ResourceMap[resourceId] as HyperlinkResource;
                    bool external = link.Target == "external";
                    HtmlUtils.AddJsHyperlinkHandler(span, sb, external, link.Value);
                }
            }
            return sb.ToString();
        }

        private string GetTSpanStyle()
        {
            var sb = new StringBuilder();
            if (CheckAttributeKey("font-size"))
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "font-size : {0}px; ",
                    HtmlUtils.ParseDouble(GetAttributeValue("font-size")));
            }
            if (CheckAttributeKey("color"))
            {
                // A color of auto, or no color at all, is replaced by black or white from
                // GetForegroundColor, so the text contrasts with what lies behind it.
                if (GetAttributeValue("color") == "auto")
                {
                    sb.AppendFormat("color : {0};", GetForegroundColor());
                }
                else
                {
                    sb.AppendFormat("color : {0};", ColorHelper.GetHtmlHexColorString(GetAttributeValue("color")));         
                }
            }
            else
            {
                sb.AppendFormat("color : {0};", GetForegroundColor());
            }
            if (CheckAttributeKey("background"))
            {
                sb.AppendFormat("background-color : {0};",
                                ColorHelper.GetHtmlHexColorString(GetAttributeValue("background")));
            }
            // These two declarations end with a semicolon, so later declarations stay separate.
            if (CheckAttributeKey("capital") && GetAttributeValue("capital").Equals("allcaps", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendFormat("text-transform : uppercase;");
            }
            if (CheckAttributeKey("capital") && GetAttributeValue("capital").Equals("SmallCaps", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendFormat("font-variant: smallcaps;");
            }
            // When both attributes exist, None, NoStrike and empty values mean off, and both lines
            // combine into one text-decoration declaration. Otherwise each attribute on its own is
            // compared with lower-case none.
            if (CheckAttributeKey("strike") && CheckAttributeKey("underline"))
            {
                var underlineStyle = GetAttributeValue("underline");
                var strikeStyle = GetAttributeValue("strike");
                bool underlineOn = underlineStyle != "None" && !string.IsNullOrEmpty(underlineStyle);
                bool strikeOn = strikeStyle != "NoStrike" && !string.IsNullOrEmpty(strikeStyle);
                if (underlineOn && strikeOn)
                {
                    sb.Append("text-decoration:underline line-through;");
                }
                else if (underlineOn)
                {
                    sb.Append("text-decoration:underline;");
                }
                else if (strikeOn)
                {
                    sb.Append("text-decoration:line-through;");
                }
            }
            else
            {
                if (CheckAttributeKey("underline") && GetAttributeValue("underline") != "none")
                {
                    sb.Append("text-decoration:underline;");
                }
                if (CheckAttributeKey("strike") && GetAttributeValue("strike") != "none")
                {
                    sb.Append("text-decoration:line-through;");
                }
            }
            FontFamily fontFamily;
            // The family name falls back to the default font when it is empty or there is no font
            // resource, and the default font is not listed twice.
            if(m_fontResource?.FamilyName == LayoutInfo.DefaultFontName || string.IsNullOrEmpty(m_fontResource?.FamilyName))
            {
                fontFamily = new FontFamily(LayoutInfo.DefaultFontName + FallBackFonts);
            }
            else
            {
                // For example, a family of Georgia gives "Georgia, " followed by the default font
                // name and then ", Arial Unicode MS".
                fontFamily = new FontFamily(m_fontResource.FamilyName + ", " + LayoutInfo.DefaultFontName + FallBackFonts);
            }
            if (m_fontResource?.IsBold == true)
            {
                sb.Append("font-weight : bold;");
            }
            if (m_fontResource?.IsItalic == true)
            {
                sb.Append("font-style : italic;");
            }
            if (m_transform != null && (m_fontResource?.ScaleX ?? 1) != 1)
            {
                m_transform.Matrix = new Matrix(
                    m_transform.Matrix.M11 * m_fontResource.ScaleX,
                    m_transform.Matrix.M12,
                    m_transform.Matrix.M21,
                    m_transform.Matrix.M22,
                    m_transform.Matrix.OffsetX,
                    m_transform.Matrix.OffsetY);
            }
            sb.AppendFormat("font-family : {0};", fontFamily.Source);
            if (CheckAttributeKey("letter-spacing"))
            {
                // The value is copied as text and given pt units, whereas font-size is written in
                // px.
                sb.AppendFormat("letter-spacing:{0}pt;", GetAttributeValue("letter-spacing"));
            }
            return sb.ToString();
        }

        private string GetForegroundColor()
        {
            // Walks from this element up through its parents. The first element with a background
            // or a fill decides, and background wins when both exist; a fully transparent color
            // lets the walk continue. A page with a background image decides by its mean color. If
            // the walk reaches the top with no decision, the result is black.
            var parent = this as HtmlElement;
            while(parent != null)
            {
                if(parent.CheckAttributeKey("background") || parent.CheckAttributeKey("fill"))
                { 
                    var color = parent.CheckAttributeKey("background") ? ColorHelper.ParseColorString(parent.GetAttributeValue("background")) : 
                                    ColorHelper.ParseColorString(parent.GetAttributeValue("fill"));
                    if(color.A == 0)
                    {
                        parent = parent.Parent;
                    }
                    else
                    {
                        // A weighted brightness below 128 means a dark backdrop and white text.
                        // Red 0, green 100, blue 200 gives 0 + 59 + 22 = 81, so the text is white;
                        // pure white gives about 255, so the text is black.
                        if ((int)(0.3 * color.R + 0.59 * color.G + 0.11 * color.B) < 128)
                        {
                            return "white";
                        }
                        return "black";
                    }                    
                }
                else
                {
                    if((parent as HtmlPage) != null)
                    {
                        if(parent.CheckAttributeKey("background-image"))
                        {
                            var meanColor = (parent as HtmlPage).MeanColor;
                            var color = meanColor.Value;
                            if ((int)(0.3 * color.R + 0.59 * color.G + 0.11 * color.B) < 128)
                            {
                                return "white";
                            }
                            return "black";
                        }
                    }
                    parent = parent.Parent;
                }
            }
            return "black";//Fallback to black by default
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            // SVG mode uses tspan, since span is not an SVG element, and every other mode uses
            // span.
            var span = new HtmlTag((int) hctx.RenderingMode == (int) Mode.Svg ? "tspan" : "span");
            // The font resource is resolved at write time; with no font id, an id missing from the
            // map or a non-font resource it is null and the text takes the default font.
            m_fontResource = m_fontId != null && hctx.ResourceMap.ContainsKey(m_fontId) ? hctx.ResourceMap[m_fontId] as FontResource : null;
            span.AddAttribute("class", "BBox");
            span.AddAttribute("id", "BBox_" + TextElementIndex.ToString(CultureInfo.InvariantCulture));
            // GetStyle receives the tag itself for the hyperlink handler, so it runs before
            // StartTag writes that tag out.
            string spanStyle = GetStyle(span, hctx);
            span.AddAttribute("style", spanStyle);
            span.StartTag(xmlWriter);
            

            var tspan = new HtmlTag((int) hctx.RenderingMode == (int) Mode.Svg ? "tspan" : "span");
            tspan.AddAttribute("class", "TSpan");
            tspan.AddAttribute("style", GetTSpanStyle());
            tspan.StartTag(xmlWriter);

            tspan.WriteRawData(xmlWriter, m_text);
            tspan.EndTag(xmlWriter);
            span.EndTag(xmlWriter);
        }
    }
}
