/*
 * Inline part for a line break, as tall as its metrics with a near-zero width. It writes a
 * lineBreak annotation only when created with writeAnnotation set. A break created without the
 * annotation reports itself as the paragraph's last element.
 */
using System.Drawing;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class LineBreakLayoutPart : InlineLayoutPart
    {
        private readonly bool _writeAnnotation;

        public LineBreakLayoutPart(XmlObject generatingObject, LayoutPartContainer container, InlineMetrics inlineMetrics, bool writeAnnotation)
            : base(inlineMetrics, new SizeF(0.001F, inlineMetrics.Ascent + inlineMetrics.Descent), container)
        {
            GeneratingObject = generatingObject;
            _writeAnnotation = writeAnnotation;
        }

        public override void WriteXml(XmlWriter pen, Resources res)
        {
            if (_writeAnnotation)
            {
                pen.WriteStartElement("annotation");
                pen.WriteAttributeString("type", "lineBreak");
                pen.WriteEndElement();
            }
        }

        public bool IsLastParagraphElement => !_writeAnnotation;
    }
}
