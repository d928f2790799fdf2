/*
 * Converts a graphic frame in one of two ways. If a drawing converter gives valid data, that
 * converter draws the frame. Otherwise the frame's graphic-data children are converted and wrapped
 * in positioned markup. Convert must run before Write, because Write picks its path by whether
 * drawingConverter is still set.
 */
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;

namespace RallaRen
{
    internal class GraphicFrameConverter : PptXObjectConverter
    {
        /// <summary>
        /// Null when the element was not a GraphicFrame; m_valid is then false and Convert and
        /// Write return at once.
        /// </summary>
        private GraphicFrame m_graphicFrame;
        /// <summary>
        /// Set only when the drawing conversion is valid; Write hands it back to the same converter
        /// to draw.
        /// </summary>
        private DrawingData m_drawingData;
        private DrawingConverter drawingConverter;
        private long q; // the z-index of the frame


        public GraphicFrameConverter(OpenXmlElement element, long zIndex, IPptXObjectConverter parent)
            : base(element, parent)
        {
            // The runtime type must match GraphicFrame exactly; on a mismatch the converter stays
            // invalid.
            if (element.GetType() != typeof(GraphicFrame))
            {
                m_valid = false;
                return;
            }

            q = zIndex;
            m_graphicFrame = element as GraphicFrame;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            // The content handler comes from the nearest slide converter when there is one,
            // otherwise from the presentation converter.
            if (GetParent<SlideConverter>() != null)
            {
                drawingConverter = DrawingConverter.Create(m_graphicFrame,
                    GetParent<SlideConverter>().ContentHandler);
            }
            else
            {
                drawingConverter = DrawingConverter.Create(m_graphicFrame,
                    GetParent<PresentationConverter>().ContentHandler);
            }


            if (drawingConverter != null)
            {
                // The frame's z-index goes into the drawing conversion. A valid result ends
                // Convert here, so no children are added and base.Convert is not called.
                m_drawingData = drawingConverter.Convert(q);
                if (m_drawingData.IsValid)
                {
                    return;
                }

                // Clearing both fields sends Write down the fallback path and lets the children be
                // converted below.
                m_drawingData = null;
                drawingConverter = null;
            }

            // Every graphic-data child becomes a child converter; OLE objects are only logged, not
            // treated apart.
            foreach (var element in m_graphicFrame.Graphic.GraphicData.Elements())
            {
                AddChildren(element);
                if (element is OleObject)
                {
                    Logger.Debug("OLE object found");
                }
            }
            base.Convert();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            if (drawingConverter != null)
            {
                drawingConverter.Draw(xmlWriter, m_drawingData);
            }
            else
            {
                // Fallback markup: para, canvas and container nest in that order. The container is
                // placed at the frame offset divided by EMU_TO_PX, and the children are written
                // inside before all three close.
                xmlWriter.WriteStartElement("para");
                xmlWriter.WriteStartElement("canvas");
                xmlWriter.WriteStartElement("container");
                xmlWriter.WriteAttributeString("x", (m_graphicFrame.Transform.Offset.X / PptXConverterImpl.EMU_TO_PX).ToString());
                xmlWriter.WriteAttributeString("y", (m_graphicFrame.Transform.Offset.Y / PptXConverterImpl.EMU_TO_PX).ToString());

                base.Write(xmlWriter);

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
        }
    }
}
