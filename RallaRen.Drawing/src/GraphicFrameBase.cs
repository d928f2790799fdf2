/*
 * Converts and draws a graphic frame whose content comes from a GraphicFrameData built from the
 * graphic each subclass extracts. Convert must run first, because it creates m_data, which Draw
 * and the attribute writer read. The content is either a list of drawing elements, each converted
 * and drawn in turn, or one GraphicFrameChildren object that is converted, given the frame's
 * bounding box and written. Drawing attributes are built into a separate XML fragment before any
 * content is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using RallaRen.OpenXmlDrawingShapes;

namespace RallaRen
{
    internal abstract class GraphicFrameBase : DrawingElementBase
    {
        protected GraphicFrameData m_data;
        protected abstract Graphic ExtractGraphic();

        public GraphicFrameBase(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
        }

        public override void Convert()
        {
            var graphic = ExtractGraphic();

            m_data = GraphicFrameData.Create(graphic, m_foreignDocumentHandler);

            // Invalid data or an unknown type leaves the content unconverted, and Draw skips it by
            // the same test.
            if (!m_data.IsValid || m_data.DataType == GraphicDataType.Unknown)
                return;

            if (m_data.DataType == GraphicDataType.DrawingElementBase)
            {
                foreach (var child in m_data.AlternativeData)
                    child.Convert();
            }
            else
                m_data.Data.Convert();
        }

        public override void Draw(XmlWriter pen)
        {
            WriteDrawingAttributes();

            if (!m_data.IsValid || m_data.DataType == GraphicDataType.Unknown)
                return;

            if (m_data.DataType == GraphicDataType.DrawingElementBase)
            {
                foreach (DrawingMLElement childDrawingMLElement in m_data.AlternativeData)
                {
                    // Only shape children are stretched to the frame's bounding box before
                    // drawing, and other elements draw with their own extents.
                    if (childDrawingMLElement is OpenXmlDrawingShapes.DrawingMLShape)
                        ((OpenXmlDrawingShapes.DrawingMLShape)childDrawingMLElement).AdjustExtents(BoundingBox.Width, BoundingBox.Height);
                    childDrawingMLElement.Draw(pen);
                }
            }
            else
            {
                m_data.Data.SetCoordinates(BoundingBox);
                m_data.Data.Write(pen);
            }
        }

        /// <summary>
        /// Graphic frames supply no transform groups: this returns null and the list version
        /// returns an empty list.
        /// </summary>
        protected override TransformGroup GetTransformGroup(OpenXmlElement groupShapeElement)
        {
            return null;
        }

        protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            return new List<TransformGroup>();
        }

        protected virtual void WriteDrawingAttributes()
        {
            MemoryStream ms = new MemoryStream();
            XmlWriter xmlWriter = DrawingWriter.CreateXmlWriter(ms);
            xmlWriter.WriteStartElement("drawing-attributes");
            xmlWriter.WriteAttributeString("z-index",ZIndex.ToString());

            // With drawing-element content, the first child's rotation replaces m_rotAdjust, and
            // rot is written only when the result is non-zero.
            if(m_data != null && m_data.DataType == GraphicDataType.DrawingElementBase && m_data.AlternativeData.Count > 0)
            {
                m_rotAdjust = m_data.AlternativeData[0].Rotation;
            }

            if(m_rotAdjust != 0)
            {
                xmlWriter.WriteAttributeString("rot",m_rotAdjust.ToString());
            }
            if(m_data.DataType == GraphicDataType.GraphicFrameChildren)
            {
                m_data.Data.WriteAdditionalInfo(xmlWriter);
            }
            WriteLayoutInformation(xmlWriter);
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            // The stream is rewound so the reader built over it starts at the drawing-attributes
            // element instead of at the end of the written data.
            ms.Seek(0, SeekOrigin.Begin);
            m_drawingAttributes = XmlReader.Create(ms);
        }

        protected virtual void WriteLayoutInformation(XmlWriter penDrAttr)
        {
        }
    }
}
