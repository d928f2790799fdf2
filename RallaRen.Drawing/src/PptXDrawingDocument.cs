/*
 * Draws and converts a presentation drawing by delegating to the element built in the base
 * constructor. Convert returns silently for an invalid document and tags the root element with
 * InputFormat.PptX before converting.
 */
namespace RallaRen
{
	using System;
	using System.Xml;
	using System.Text;
	using DocumentFormat.OpenXml;
	using DocumentFormat.OpenXml.Presentation;
	using DocumentFormat.OpenXml.Drawing;

    using RallaRen.DocumentConversion;

	internal class PptXDrawingDocument : DrawingDocument
	{

        public PptXDrawingDocument(OpenXmlElement _drawingElement,
                                   IHostDocumentContentHandler _foreignContentHandler)
            : base(_drawingElement, _foreignContentHandler)
        {          
        }

        public override void Draw(XmlWriter pen)
        {
            // No IsValid check here, so the wrapped element must be non-null.
            m_drawingElementBase.Draw(pen);            
        }

        public override void Convert()
        {
			try
			{
				if (!IsValid)
					return;

				m_drawingRootElement.AddAnnotation(InputFormat.PptX);
				m_drawingElementBase.Convert();
			}
			catch (System.Exception exception)
			{
				// The caught exception becomes the inner exception, so any failure from annotation
				// or conversion surfaces as this single type.
				throw new UnexpectedErrorException (" PPTX drawing converter ", exception);
			}
        }
	}
}
