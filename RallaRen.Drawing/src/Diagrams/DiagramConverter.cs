using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DspShape = DocumentFormat.OpenXml.Office.Drawing.Shape;

namespace RallaRen.Diagrams
{
    /// <summary>
    /// Converts a SmartArt diagram of a slide from its persisted layout (the drawing part that holds
    /// the shapes as the authoring application laid them out): each shape is converted as a
    /// presentation shape in diagram mode and written as its own "drawing".
    /// </summary>
    internal class DiagramConverter : GraphicFrameChildren
    {
        private readonly string m_name;
        private readonly Slide m_slide;
        private readonly DiagramPersistLayoutPart m_layoutPersistPart;
        private readonly IHostDocumentContentHandler m_hostContentHandler;
        private readonly List<DrawingElementBase> m_shapes = new List<DrawingElementBase>();

        public DiagramConverter(string name, Slide slide, DiagramColorsPart colorPart, DiagramDataPart dataPart,
            DiagramPersistLayoutPart layoutPersistPart, DiagramLayoutDefinitionPart layoutPart, DiagramStylePart stylePart,
            IHostDocumentContentHandler hostContentHandler)
        {
            m_name = name;
            m_slide = slide;
            m_layoutPersistPart = layoutPersistPart;
            m_hostContentHandler = hostContentHandler;
        }

        public override void Convert()
        {
            if (m_layoutPersistPart == null || m_layoutPersistPart.RootElement == null)
                return;
            foreach (DspShape shape in m_layoutPersistPart.RootElement.Descendants<DspShape>())
            {
                DrawingElementBase element = PresentationMLShape.Create(m_slide, shape, m_hostContentHandler, true);
                element.Convert();
                m_shapes.Add(element);
            }
        }

        public override void SetCoordinates(RectangleF bb)
        {
        }

        public override void Write(XmlWriter xmlWriter)
        {
            foreach (DrawingElementBase shape in m_shapes)
            {
                xmlWriter.WriteStartElement("drawing");
                shape.Draw(xmlWriter);
                xmlWriter.WriteEndElement();
            }
        }
    }
}
