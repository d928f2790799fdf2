/*
 * Holds a paragraph's child elements and writes them inside a div of class paragraphPG, whose
 * inline style is built from the paragraph's attributes and size. Children are written in turn; if
 * one throws, the error is reported through ErrorHandler and the rest are still written, so one
 * failing child does not drop the whole paragraph.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;

using RallaRen;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// Provides a definition for Paragraph element.
    /// <para>
    /// Internal Component: HTMLEngine <br/>
    /// </para>
    /// </summary>
    public class Paragraph : HtmlElement
    {
        private readonly List<HtmlElement> m_elements = new List<HtmlElement>();
        public Paragraph(Dictionary<string, string> attributes, HtmlElement parent) : base(attributes, parent)
        {
            // Flip state is inherited from the parent when there is one.
            if (parent != null)
            {
                m_flipX = parent.FlipX;
                m_flipY = parent.FlipY;
            }
        }

        public List<HtmlElement> Elements
        {
            get { return this.m_elements; }
        }

        private string GetStyle()
        {
            StringBuilder style = new StringBuilder();
           
            if (this.CheckAttributeKey("background"))// use css background instead of the span style
            {
                style.AppendFormat("background-color : {0} ; ", ColorHelper.GetHtmlHexColorString(this.GetAttributeValue("background")));
            }
            style.Append(MarginInfoToString(0));
            style.Append(BorderInfoToString());
            if (this.CheckAttributeKey("text-align"))
            {
                style.AppendFormat("text-align : {0} ; ", this.GetAttributeValue("text-align"));
            }

            // Height is always written, rounded up, so 12.3 becomes 13px; width is written only
            // when it is nonzero.
            style.AppendFormat("height : {0}px ; ", Math.Ceiling(this.Height));
            if (this.Width != 0)
            {
                style.AppendFormat("width : {0}px ; ", this.Width);
            }
            return style.ToString();
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            HtmlTag divTag = new HtmlTag("div");
			divTag.AddAttribute("class", "paragraphPG");
			
            string styleAttr = this.GetStyle();
            if (!string.IsNullOrEmpty(styleAttr))
            {
                divTag.AddAttribute("style", styleAttr.ToString());
            }
            divTag.StartTag(xmlWriter);
            foreach (var element in Elements)
            {
                try
                {
                    element.Write(xmlWriter, hctx);
                }
                catch(Exception ex)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (Paragraph)",ex));
                }
            
            }
            
            divTag.EndTag(xmlWriter);
        }
    }
}
