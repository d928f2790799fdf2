/*
 * Container that wraps its lines in a single XML element whose name is given when it is built; the
 * lines are not used when it closes.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class SimpleContainer : LayoutPartContainer
    {
        private readonly string _xmlElement;

        public SimpleContainer(string xmlElement)
        {
            _xmlElement = xmlElement;
        }

        public override void WriteContainerBegin(XmlWriter pen)
        {
            pen.WriteStartElement(_xmlElement);
        }

        public override void WriteContainerEnd(XmlWriter pen, List<LayoutLine> lines)
        {
            pen.WriteEndElement();
        }
    }
}
