namespace RallaRen
{
	using DocumentFormat.OpenXml;

	/// <summary>
	/// Drawing element base objects factory
	/// </summary>
	internal class DrawingElementFactory
	{
		/// <summary>
		/// Factory method that creates DrawingElements based on the input element (even a single pic element).
		/// </summary>
		/// <param name="crtDrawingElement">The drawing element that will be converted into a DrawingElementBase object</param>
		/// <param name="_foreignDocumentHandler">The host class (object model to the original document)</param>
		/// <returns>A DrawingElementBase based on the input element.</returns>
		public static DrawingElementBase CreateDrawingElement(OpenXmlElement crtDrawingElement,
                                                     IHostDocumentContentHandler _foreignDocumentHandler)
		{
			// A null result makes DrawingDocument.IsValid false, so Convert is skipped.
			switch (_foreignDocumentHandler.DocumentType)
			{
                case HostDocumentContentType.DocX:
					return CreateDocXElementBase(crtDrawingElement,
                                                     _foreignDocumentHandler);
                case HostDocumentContentType.PptX:
					return CreatePptXElementBase(crtDrawingElement,
                                                     _foreignDocumentHandler);
                case HostDocumentContentType.XlsX:
					return CreateXlsXElementBase(crtDrawingElement,
                                                     _foreignDocumentHandler);
				default:
					return null;
			}
		}

		/// <summary>
		/// Creates a DocX DrawingElement base on the drawingElement information.
		/// </summary>
		/// <param name="drawingElement">The drawing element that will be converted.</param>
		/// <param name="foreignDocumentHandler">The host of this document for content extraction.</param>
		/// <returns>A DrawingElementBase object that aggregates the drawing element and provides methods for conversion and drawing.</returns>
        private static DrawingElementBase CreateDocXElementBase(OpenXmlElement drawingElement,
                                                         IHostDocumentContentHandler foreignDocumentHandler) 
		{
			// Type tests run in order. An element matching none of them yields null.
			if (drawingElement is DocumentFormat.OpenXml.Wordprocessing.Drawing)
            {
                return new WordprocessingMLGraphicFrame(drawingElement, foreignDocumentHandler);
            }
			else if (drawingElement is DocumentFormat.OpenXml.Wordprocessing.EmbeddedObject) 
			{
                return new WordprocessingMLEmbedded(drawingElement, foreignDocumentHandler);
			}
            else if(drawingElement is DocumentFormat.OpenXml.Wordprocessing.Picture)
            {
                return new WordprocessingMLVml(drawingElement, foreignDocumentHandler);
            }
            return null;
		}

		/// <summary>
		/// Creates a PptX DrawingElement base on the drawingElement information.
		/// </summary>
		/// <param name="drawingElement">The drawing element that will be converted.</param>
		/// <param name="foreignDocumentHandler">The host of this document for content extraction.</param>
		/// <returns>A DrawingElementBase object that aggregates the drawing element and provides methods for conversion and drawing.</returns>
        private static DrawingElementBase CreatePptXElementBase(OpenXmlElement drawingElement,
														 IHostDocumentContentHandler foreignDocumentHandler)
        {
            if (drawingElement is DocumentFormat.OpenXml.Presentation.GraphicFrame)
            {
            	var graphic = drawingElement as DocumentFormat.OpenXml.Presentation.GraphicFrame;

                // An invalid frame yields null rather than an exception.
                if(!PresentationMLGraphicFrame.IsValidGraphicFrame(graphic))
                    return null;

                return new PresentationMLGraphicFrame(drawingElement, foreignDocumentHandler);
            }

			if (drawingElement is DocumentFormat.OpenXml.Presentation.Shape ||
                drawingElement is DocumentFormat.OpenXml.Presentation.ConnectionShape ||
                drawingElement is DocumentFormat.OpenXml.Drawing.ChartDrawing.Shape ||
				drawingElement is DocumentFormat.OpenXml.Drawing.ChartDrawing.ConnectionShape)
			{
                // Both presentation and chart-drawing shapes and connectors go through the same
                // PresentationMLShape path.
                return PresentationMLShape.Create(null, drawingElement, foreignDocumentHandler,false);
            }
            
			if (drawingElement is DocumentFormat.OpenXml.Presentation.Picture ||
				drawingElement is DocumentFormat.OpenXml.Drawing.ChartDrawing.Picture)
            {
                // Presentation pictures and chart-drawing pictures share one image class.
                return new PresentationMLImage(drawingElement, null, foreignDocumentHandler, false);
            }
            return null;
        }


		/// <summary>
		/// Creates a XlsX DrawingElement base on the drawingElement information.
		/// </summary>
		/// <param name="drawingElement">The drawing element that will be converted.</param>
		/// <param name="foreignDocumentHandler">The host of this document for content extraction.</param>
		/// <returns>A DrawingElementBase object that aggregates the drawing element and provides methods for conversion and drawing.</returns>
        private static DrawingElementBase CreateXlsXElementBase(OpenXmlElement drawingElement,
                                                         IHostDocumentContentHandler foreignDocumentHandler)
        {
            // Shapes and connection shapes share SpreadSheetMLShape.
            if (drawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.Shape ||
                drawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.ConnectionShape)
            {
                return new SpreadSheetMLShape(drawingElement, foreignDocumentHandler);
            }

            if (drawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture)
            {
                return new SpreadSheetMLImage(drawingElement, foreignDocumentHandler);
            }

            if (drawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame)
            {
                return new SpreadsheetMLGraphicFrame(drawingElement, foreignDocumentHandler);
            }

			// Any other element yields null, and the caller treats that as invalid.
			return null;
		}
	}
}
