/*
 * Renders a container div with class "canvasPG" and writes each child element inside it, in list
 * order. Its inline style comes from the optional margin-left, width and height attributes, which
 * are parsed as numbers and written in pixels with invariant culture, followed by the base
 * dimension string. A child that throws while writing is reported through the error handler and
 * skipped, so the remaining children and the closing tag are still written. The constructor copies
 * the parent's flip flags, so nested content inherits them.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using RallaRen.DocumentConversion.Output;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// This class represents an HTML canvas object.
    /// It holds a list of child elements (Elements) and writes
    /// them inside a div element.
    /// </summary>
    public class Canvas : HtmlElement
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="attributes"></param>
        public Canvas(Dictionary<string, string> attributes, HtmlElement parent) : base(attributes, parent)
        {
            // The flip flags are inherited only when there is a parent; a canvas without one keeps
            // whatever the base constructor set.
            if (parent != null)
            {
                m_flipX = parent.FlipX;
                m_flipY = parent.FlipY;
            }
        }

        private readonly List<HtmlElement> m_elements = new List<HtmlElement>();

        /// <summary>
        /// This is a list of HtmlElements.
        /// </summary>
        public List<HtmlElement> Elements
        {
            get { return m_elements; }
        }

        string GetStyle()
        {
            StringBuilder style = new StringBuilder();
            if (CheckAttributeKey("margin-left"))
                style.AppendFormat(CultureInfo.InvariantCulture, "margin-left : {0}px ; ", HtmlUtils.ParseDouble(GetAttributeValue("margin-left")));
            if (CheckAttributeKey("width"))
                style.AppendFormat(CultureInfo.InvariantCulture, "width : {0}px ; ", HtmlUtils.ParseDouble(GetAttributeValue("width")));
            if (CheckAttributeKey("height"))
                style.AppendFormat(CultureInfo.InvariantCulture, "height : {0}px ; ", HtmlUtils.ParseDouble(GetAttributeValue("height")));

            style.Append(DimensionsToString());

            return style.ToString();
        }

        /// <summary>
        /// Write the Canvas object's HTML.
        /// </summary>
        /// <param name="xmlWriter"></param>
        /// <param name="hctx"></param>
        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            HtmlTag div = new HtmlTag("div");
            div.AddAttribute("class", "canvasPG");
            // An ElementId of 0 means no id attribute is written. Any other value gives "p" plus
            // the number; for example, 7 gives "p7".
            if (ElementId != 0)
                div.AddAttribute("id", "p" + ElementId.ToString(CultureInfo.InvariantCulture));
            string style = GetStyle();
            div.AddAttribute("style", style);

            div.StartTag(xmlWriter);
            foreach (HtmlElement he in Elements)
            {
                try
                {
                    he.Write(xmlWriter, hctx);
                }
                catch (Exception e)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (Canvas)", e));
                }
            }
            div.EndTag(xmlWriter);
        }
    }
}
