/*
 * Converts and draws a DocX drawing: the base constructor has the factory choose the drawing
 * element, Convert tags the root with the DocX input format and then converts that element, and
 * Draw writes it to the pen.
 */
namespace RallaRen
{
	using System;
	using System.Xml;
	using System.Text;
	using DocumentFormat.OpenXml;
	using DocumentFormat.OpenXml.Wordprocessing;
	using DocumentFormat.OpenXml.Drawing;

    using RallaRen.DocumentConversion;

	internal class DocXDrawingDocument: DrawingDocument
	{
        public DocXDrawingDocument(OpenXmlElement _rootDrawingElement,
                                   IHostDocumentContentHandler _foreignContentHandler)
            : base (_rootDrawingElement, _foreignContentHandler)
        {
            
        }

        public override void Draw(XmlWriter pen)
        {
            m_drawingElementBase.Draw(pen);
        }

        public override void Convert()
        {
            // IsValid is false when the factory recognised neither the host type nor the root
            // element, so nothing is annotated or converted.
            if (!IsValid)
                return;

            // The input format annotation is added to the root element before the element's own
            // Convert runs.
            m_drawingRootElement.AddAnnotation(InputFormat.DocX);
            m_drawingElementBase.Convert();
        }

        private void SortByZIndex()
        {       
            
        }
    }
}
