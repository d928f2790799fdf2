/*
 * Picks the DrawingDocument subclass that matches the host's document type and passes the root
 * element and handler through unchanged. Any other document type yields null, so callers must
 * check the result before calling Convert or Draw.
 */
namespace RallaRen
{
	using DocumentFormat.OpenXml;

	/// <summary>
	/// Factory pattern for drawing documents creation
	/// </summary>
	internal class DrawingDocumentFactory
	{
        public static DrawingDocument CreateDrawingMLDocument(OpenXmlElement _rootDrawingElement,
                                                     IHostDocumentContentHandler _foreignContentHandler)
		{
            // The handler must not be null. Only its DocumentType decides the subclass; the
            // element's type is checked later, by DrawingElementFactory.
            switch (_foreignContentHandler.DocumentType)
            {
                case HostDocumentContentType.DocX:
                    return new DocXDrawingDocument(_rootDrawingElement, _foreignContentHandler);
                case HostDocumentContentType.XlsX:
                    return new XlsXDrawingDocument(_rootDrawingElement, _foreignContentHandler);
                case HostDocumentContentType.PptX:
                    return new PptXDrawingDocument(_rootDrawingElement, _foreignContentHandler);
                default:
                    return null;                
            }			
		}
	}
}
