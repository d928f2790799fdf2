/*
 * Renders a named anchor: the constructor reads the "id" and "name" entries from the attribute
 * map, and Write emits an empty "a" element that carries only the name, so links can point at this
 * spot.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    internal class Bookmark : HtmlElement
    {
        private string m_name;
        private string m_id;

        public Bookmark(Dictionary<string, string> attributes) : base(attributes, null)
        {
            if (CheckAttributeKey("id")) m_id = GetAttributeValue("id");
            if (CheckAttributeKey("name")) m_name = GetAttributeValue("name");
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            HtmlTag tag = new HtmlTag("a");
            tag.AddAttribute("name", m_name);
            tag.StartTag(xmlWriter);
            tag.EndTag(xmlWriter);
        }
    }
}
