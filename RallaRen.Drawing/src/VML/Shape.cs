/*
 * Chooses a drawing class for a VML element and supplies a placeholder for content that is not
 * drawn. VMLShapeFactory searches the element's descendants for the first supported VML type and
 * wraps it. UnsupportedObject reserves a fixed inline box and writes an empty image in its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DocumentFormat.OpenXml;
using TAB_OX = DocumentFormat.OpenXml.Drawing;
using TAB_VML=DocumentFormat.OpenXml.Vml;
using INTERNAL = RallaRen.DocumentConversion;
using System.Xml;
using System.IO;
using System.Drawing;
namespace RallaRen.VML
{
    internal class VMLShapeFactory
    {
        /// <summary>
        /// Types are tried in a fixed order: shape, rectangle, rounded rectangle, oval, line. The
        /// first descendant of the first type found wins, so a shape nested anywhere beats a
        /// top-level rectangle. Null is returned when none is present.
        /// </summary>
        public static VMLBaseDrawing CreateVMLShape(OpenXmlElement elem, VMLShape shapeBase)
        {
            IEnumerable<TAB_VML.Shape> tmpShapeElements =
                elem.Descendants<TAB_VML.Shape>();

            if (tmpShapeElements.Count() != 0)
            {
                // A shape gets an empty text box rectangle and the shared shapeBase.
                return new VMLShapeResource(tmpShapeElements.First(), shapeBase,new RectangleF());
            }
            else
            {
                var recSet = elem.Descendants<TAB_VML.Rectangle>();
                if (recSet.Count() != 0)
                {
                    return new VMLRect(recSet.First());
                }
            }
            IEnumerable<TAB_VML.RoundRectangle> tmpRoundRectSet =
                elem.Descendants<TAB_VML.RoundRectangle>();

            if (tmpRoundRectSet.Count() != 0)
            {
                return new VMLRoundRect(tmpRoundRectSet.First());
            }

            IEnumerable<TAB_VML.Oval> tmpOvalSet =
              elem.Descendants<TAB_VML.Oval>();

            if (tmpOvalSet.Count() != 0)
            {
                return new VMLOval(tmpOvalSet.First());
            }

            IEnumerable<TAB_VML.Line> tmpLineSet =
              elem.Descendants<TAB_VML.Line>();
            if (tmpLineSet.Count() != 0)
            {
                return new VMLLine(tmpLineSet.First());
            }
            return null;
        }
    }

    class UnsupportedObject : VMLElement
    {
        public UnsupportedObject(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
            // Fixed inline box of 200 by 100 at z-index 0, regardless of the element's content.
            this.BoundingBox = new RectangleF(0, 0, 200, 100);
            m_isInline = true;
            ZIndex = 0;
        }

        public override void Draw(XmlWriter pen)
        {
            // The attributes go to a memory stream that is rewound so m_drawingAttributes reads
            // them from the start.
            MemoryStream stream = new MemoryStream();
            XmlWriter attributesWriter =
                DrawingWriter.CreateXmlWriter(stream);

            attributesWriter.WriteStartElement("drawing-attributes");
            attributesWriter.WriteAttributeString("pos", "inline");
            attributesWriter.WriteAttributeString("use-transform", "true");
            attributesWriter.WriteAttributeString("z-index",  ZIndex.ToString());
            attributesWriter.WriteEndElement();
            attributesWriter.Flush();

            stream.Seek(0, SeekOrigin.Begin);

            m_drawingAttributes = XmlReader.Create(stream);

            pen.WriteStartElement("img");
            // Invariant culture keeps a decimal point in sizes, e.g. 200.5 rather than 200,5 under
            // a comma-decimal locale.
            pen.WriteAttributeString("width", this.BoundingBox.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            pen.WriteAttributeString("height", this.BoundingBox.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            pen.WriteAttributeString("src", "");
            pen.WriteEndElement();

        }

        /// <summary>
        /// Nothing to convert; the placeholder size is set in the constructor.
        /// </summary>
        public override void Convert()
        {
        }
    }
}
