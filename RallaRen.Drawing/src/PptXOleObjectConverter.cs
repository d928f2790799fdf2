using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Vml;
using Shape = DocumentFormat.OpenXml.Vml.Shape;

namespace RallaRen
{
    /// <summary>
    /// Writes a presentation OLE object as an "img" element that carries its preview picture.
    /// Convert must run before Write. It walks up from the OLE object to its Slide, then scans that
    /// slide's VML drawing parts for a "v:shape" whose id or optional string equals the object's
    /// shape id, and keeps that shape and its part. Write takes the width and height from the
    /// shape's style and embeds the related image part as base64. If no Slide ancestor exists, both
    /// steps do nothing.
    /// </summary>
    internal class PptXOleObjectConverter : GraphicFrameChildren
    {
        private DocumentFormat.OpenXml.Presentation.OleObject m_oleObj;
        private Shape m_shape;
        private VmlDrawingPart m_part;
        /// <summary>
        /// Starts true and is cleared only when Convert finds no Slide ancestor.
        /// </summary>
        private bool m_valid;

        public PptXOleObjectConverter(OleObject oleObj)
        {
            m_oleObj = oleObj;
            m_valid = true;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }
            var parent = m_oleObj.Parent;
            while (parent != null)
            {
                // The type must match exactly; a subclass of Slide would not stop the walk.
                if (parent.GetType() == typeof(Slide))
                {
                    break;
                }
                parent = parent.Parent;
            }
            if (parent == null || parent.GetType() != typeof(Slide))
            {
                m_valid = false;
                return;
            }
            var slideParent = parent as Slide;

            SlidePart part = slideParent.SlidePart;

            string id = m_oleObj.ShapeId;
            foreach (var vmlpart in part.VmlDrawingParts.ToList())
            {
                var StreamPart = vmlpart.GetStream();
                // The stream is rewound so that reading starts at the beginning of the part.
                StreamPart.Seek(0, SeekOrigin.Begin);
                XmlReader reader = XmlReader.Create(StreamPart);
                while (!reader.EOF)
                {
                    reader.Read();
                    // ReadOuterXml moves the reader past the shape, so the inner loop handles
                    // adjacent shapes. The break leaves only this inner loop, so scanning
                    // continues and a later match replaces an earlier one.
                    while (reader.NodeType == XmlNodeType.Element && reader.Name == "v:shape")
                    {
                        Shape shape = new Shape(reader.ReadOuterXml());
                        if (id == shape.Id || id == shape.OptionalString)
                        {
                            m_shape = shape;
                            m_part = vmlpart;
                            break;
                        }
                    }
                }
            }
        }

        public override void SetCoordinates(RectangleF bb)
        {
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            WriteImage(xmlWriter);
        }

        private void WriteImage(XmlWriter xmlWriter)
        {
            // If Convert found no matching shape, or the shape has no style, nothing is written.
            var vmlsstyle = m_shape?.Style;
            if (string.IsNullOrEmpty(vmlsstyle))
            {
                return;
            }

            VMLShapeStyle style = new VMLShapeStyle(vmlsstyle);
            style.Parse();
            xmlWriter.WriteStartElement("img");
            xmlWriter.WriteAttributeString("width", style.Width.ToString());
            xmlWriter.WriteAttributeString("height", style.Height.ToString());
            // The relationship id comes from the shape's first ImageData child.
            string id = m_shape.GetFirstChild<ImageData>().RelId;

            // If no relationship id in the part matches, this empty stream stays in place and src
            // gets an empty payload.
            Stream imagestream = new MemoryStream();
            foreach (var item in m_part.Parts)
            {
                if (id == item.RelationshipId)
                {
                    imagestream = item.OpenXmlPart.GetStream();
                }
            }

            if (imagestream != null)
            {
                byte[] data = new byte[imagestream.Length];
                OOXmlUtil.ReadFully(imagestream, data);
                // The attribute value is "data:," followed by the base64 bytes, with no media
                // type.
                xmlWriter.WriteAttributeString("src", "data:," + System.Convert.ToBase64String(data));
            }

            xmlWriter.WriteEndElement();
        }
    }
}
