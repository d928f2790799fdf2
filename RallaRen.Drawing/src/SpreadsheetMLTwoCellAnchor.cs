/*
 * Places a two-cell anchor by its from and to markers. ExtractProperties runs at the start of
 * Convert and stores the editAs value and both markers. WriteDrawingAttributes runs at the end of
 * Draw, turns the markers into pixel positions and then takes the first child's drawing attributes
 * as the anchor's own.
 */
using System.Drawing;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace RallaRen
{
	internal class SpreadsheetMLTwoCellAnchor : SpreadsheetMLAnchor
	{
		private EditAsValues m_resizingBehaviors;
		
		private FromMarker m_from;
		
		private ToMarker m_to;

		public SpreadsheetMLTwoCellAnchor(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
			: base(_rootDrawingElement, _foreignDocumentHandler)
		{
		}

		override protected void WriteDrawingAttributes()
		{
			// With no converted children there is nothing to position or copy.
			if(m_elements.Count == 0)
			{
				return;
			}
			GetBoundingBoxAndAnchor();

			if(m_elements.Count == 0)
			{
				return;
			}

			DrawingElementBase drawingElementComponent = m_elements.First();
			if(drawingElementComponent == null)
			{
				return;
			}

			m_drawingAttributes = drawingElementComponent.DrawingAttributes;
		}

		override protected void ExtractProperties()
		{
			TwoCellAnchor RootDrawingElement = this.RootDrawingElement as TwoCellAnchor;
			if(RootDrawingElement == null)
			{
				return;
			}

			if(RootDrawingElement.EditAs != null && RootDrawingElement.EditAs.HasValue)
			{
				m_resizingBehaviors = RootDrawingElement.EditAs.Value;
			}

			m_from = RootDrawingElement.FromMarker;
			m_to = RootDrawingElement.ToMarker;
		}

		private void GetBoundingBoxAndAnchor()
		{
			IXlsXResources resources = m_foreignDocumentHandler.ResourcesHandler as IXlsXResources;

			float fromX = SpreadSheetMLUtil.GetXPosition(resources, m_from);
			float toX = SpreadSheetMLUtil.GetXPosition(resources, m_to);
			float fromY = SpreadSheetMLUtil.GetYPosition(resources, m_from);
			float toY = SpreadSheetMLUtil.GetYPosition(resources, m_to);

			Anchor = new PointF(fromX, fromY);
			// The size is the distance between the markers, so from x 100 to x 300 gives width
			// 200; the box sits at the origin.
			BoundingBox = new RectangleF(0, 0, toX - fromX, toY - fromY);
		}
	}
}
