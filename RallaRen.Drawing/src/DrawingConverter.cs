/*
 * Turns one drawing element into a stored XML fragment and later writes it out. Create picks the
 * drawing document through the factory. Convert runs that document's conversion, draws it into
 * memory and copies the element's attributes, boxes and position into a DrawingData. Draw then
 * needs that DrawingData, so Convert must come first; Draw writes nothing for a missing or invalid
 * result.
 */
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml;

namespace RallaRen
{
    /// <summary>
    /// Converts one drawing of a host document (w:drawing, p:sp, xdr:twoCellAnchor...) through the
    /// drawing document of the host's type, and writes it as a "drawing" element: its
    /// drawing-attributes become the element's attributes, with the z-index given to Convert.
    /// </summary>
    internal class DrawingConverter
    {
        private readonly DrawingDocument m_drawingDocument;

        private DrawingConverter(DrawingDocument drawingDocument)
        {
            m_drawingDocument = drawingDocument;
        }

        public static DrawingConverter Create(OpenXmlElement drawingElement, IHostDocumentContentHandler hostContentHandler)
        {
            return new DrawingConverter(DrawingDocumentFactory.CreateDrawingMLDocument(drawingElement, hostContentHandler));
        }

        public DrawingData Convert(long zIndex = 0)
        {
            DrawingData data = new DrawingData();
            // With no drawing document or an invalid one, the result is marked invalid instead of
            // throwing, and Draw later skips it.
            if (m_drawingDocument == null || !m_drawingDocument.IsValid)
            {
                data.IsValid = false;
                return data;
            }

            // This must run before DrawingElementBase and Draw are used, because they read what
            // the conversion produced.
            m_drawingDocument.Convert();
            DrawingElementBase element = m_drawingDocument.DrawingElementBase;
            MemoryStream stream = new MemoryStream();
            // The writer is disposed before the stream is read, so its buffered output has been
            // flushed into the stream.
            using (XmlWriter writer = DrawingWriter.CreateXmlWriter(stream))
            {
                m_drawingDocument.Draw(writer);
            }
            // The writes leave the position at the end; rewinding lets ReadToEnd see the whole
            // fragment.
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream))
            {
                data.Xml = reader.ReadToEnd();
            }

            data.DrawingAttributes = element.DrawingAttributes;
            data.BoundingBox = element.BoundingBox;
            data.ExtendedBoundingBox = element.ExtendedBoundingBox;
            // An inline element flows with its surrounding content; every other element is marked
            // Absolute.
            data.Position = element.IsInline ? PositionType.Inline : PositionType.Absolute;
            // The z-index is not computed here; it defaults to 0 unless the caller passes one.
            data.ZIndex = zIndex;
            return data;
        }

        public void Draw(XmlWriter pen, DrawingData data)
        {
            if (data == null || !data.IsValid)
                return;

            pen.WriteStartElement("drawing");
            DrawingWriter.WriteAttributes(pen, data.DrawingAttributes);
            pen.WriteAttributeString("z-index", data.ZIndex.ToString());
            // WriteRaw inserts the stored fragment without escaping, so Xml must be the
            // well-formed output that Convert produced.
            pen.WriteRaw(data.Xml);
            pen.WriteEndElement();
        }
    }
}
