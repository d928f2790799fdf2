/*
 * Resolves an image source through the resource map at construction and writes it as an absolutely
 * positioned img tag. The constructor decodes the base64 image data and hands it to the renderer,
 * which returns the URL used as src. Write then adds a style with size, flips and position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class HtmlImage : HtmlElement
    {
        private readonly string m_imageUrl;
        private readonly Silverlight.LayoutOptions m_layout;
        private readonly string m_source;

        public HtmlImage(Dictionary<string, string> attributes, int pageNumber, int number,
                         Dictionary<string, string> paths, Dictionary<string, byte[]> outResources,
                         Silverlight.ResourceMap map, HtmlElement parent)
            : base(attributes, parent)
        {
            // Flip flags come from the parent, which must not be null here.
            m_flipX = parent.FlipX;
            m_flipY = parent.FlipY;
            m_layout = new Silverlight.LayoutOptions(attributes);
            // Each lookup step returns early on failure (no src, an empty src, an unknown key, or
            // a resource that is not an image), leaving ImageUrl null.
            if (!CheckAttributeKey("src"))
                return;
            if (CheckAttributeKey("src"))
            {
                m_source = GetAttributeValue("src");
            }
            if (String.IsNullOrEmpty(m_source))
            {
                return;
            }
            if (!map.ContainsKey(m_source))
            {
                return;
            }
            if (!(map[m_source] is Silverlight.ImageResource imageResource))
            {
                return;
            }
            // Src must be valid base64, or Convert.FromBase64String throws.
            m_imageUrl = HtmlRenderer.MakeImageResource(Convert.FromBase64String(imageResource.Src), pageNumber, number, paths, outResources);

        }

        public string ImageUrl
        {
            get
            {
                return m_imageUrl;
            }
        }

        private string GetStyle()
        {
            StringBuilder style = new StringBuilder();
            style.Append(DimensionsToString());

            // The image's own flipX/flipY, compared case-insensitively, give a -1 scale named
            // scale when both are set, scaleX for flipX alone, or scaleY for flipY alone.
            if (CheckAttributeKey("flipX") && GetAttributeValue("flipX").ToLower(CultureInfo.InvariantCulture) == "true")
            {
                if (CheckAttributeKey("flipY") && GetAttributeValue("flipY").ToLower(CultureInfo.InvariantCulture) == "true")
                    style.Append(XmlWriterHelper.ScaleToString("scale", -1));
                else
                    style.Append(XmlWriterHelper.ScaleToString("scaleX", -1));
            }
            else if (CheckAttributeKey("flipY") && GetAttributeValue("flipY").ToLower(CultureInfo.InvariantCulture) == "true")
                style.Append(XmlWriterHelper.ScaleToString("scaleY", -1));

            // Inherited flips add one more horizontal mirror only when exactly one of them is set;
            // two inherited flips cancel out.
            if (FlipX ^ FlipY)
                style.Append(XmlWriterHelper.ScaleToString("scaleX", -1));

            // A missing x or y falls back to 0.
            if (CheckAttributeKey("x"))
                style.AppendFormat("left: {0}px;", GetAttributeValue("x"));
            else
                style.Append("left:0;");

            if (CheckAttributeKey("y"))
                style.AppendFormat("top: {0}px;", GetAttributeValue("y"));
            else
                style.Append("top:0;");

            // Sizes are rounded down to whole pixels, so 120.7 becomes 120px, and a size of 0
            // writes nothing.
            if (Width != 0)
                style.AppendFormat("width:{0}px;", Math.Floor(Width));

            if (Height != 0)
                style.AppendFormat("height:{0}px;", Math.Floor(Height));

            style.Append("position:absolute;");

            if (!string.IsNullOrEmpty(m_layout.AllowOverlap))
                style.Append("allowOverlap:" + m_layout.AllowOverlap + ";");

            return style.ToString();
        }


        #region Methods of class HtmlElement overridden

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            HtmlTag img = new HtmlTag("img");
            string style = GetStyle();
            img.AddAttribute("src", m_imageUrl);
            if (!String.IsNullOrEmpty(style))
                img.AddAttribute("style", style);
            img.StartTag(xmlWriter);
            img.EndTag(xmlWriter);
        }
        #endregion
    }
}
