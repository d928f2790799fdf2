/*
 * Wraps an element's attributes in a Properties object. The Key is set by callers, because the
 * constructor does not read a key from the attributes.
 */
using System.Collections.Generic;

namespace RallaRen.LayoutEngine
{
    class HyperlinkResource : XmlObject
    {
        public HyperlinkResource(Dictionary<string, string> elementAttributes)
        {
            this.m_properties = new Properties(elementAttributes);
        }

        private string m_key;

        public string Key
        {
            get { return m_key; }
            set { m_key = value; }
        }
    }
}
