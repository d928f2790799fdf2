/*
 * An anchor with absolute placement whose constructor and WriteDrawingAttributes only pass through
 * to SpreadsheetMLAnchor, so it converts and draws like the base.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace RallaRen
{
	internal class SpreadsheetMLAbsoluteAnchor : SpreadsheetMLAnchor
	{
		public SpreadsheetMLAbsoluteAnchor(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentContent)
			: base(_rootDrawingElement, _foreignDocumentContent)
		{

		}

		protected override void WriteDrawingAttributes()
		{
			base.WriteDrawingAttributes();
	
		}
	}
}
