/*
 * Holds a header or footer element's key attribute and, once processed, its child markup as one
 * raw XML string for later layout.
 */
using System.Collections.Generic;

namespace RallaRen.LayoutEngine.Objects
{
    class HeaderFooterResource : XmlObject
    {
        public HeaderFooterResource(Dictionary<string, string> elementAttributes)
        {
            // Without a "key" attribute, Key stays null.
            if (elementAttributes.ContainsKey("key"))
                this.Key = elementAttributes["key"];
        }

        public string Key
        {
            get;
            private set;
        }

        public override void Process(XmlObjectIterator xmlObjectIterator, FixedDocumentBuilder builder)
        {
            // Content is kept as markup, not as child objects. It is an empty string when the
            // element has no child element.
            this.Content = xmlObjectIterator.ReadCurrentElementInnerXml();
        }

        public string Content
        {
            get;
            private set;
        }
    }
}
