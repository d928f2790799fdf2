/*
 * An anchor kind that adds no behaviour; its constructor only forwards, so it converts and draws
 * as SpreadsheetMLAnchor does.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace RallaRen
{
	internal class SpreadsheetMLOneCellAnchor : SpreadsheetMLAnchor
	{
		public SpreadsheetMLOneCellAnchor(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
			: base(_rootDrawingElement, _foreignDocumentHandler)
		{
		}
	}
}
