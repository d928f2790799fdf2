/*
 * Turns a spreadsheet drawing anchor into child drawing components and draws them. Convert runs
 * the ExtractProperties hook and sets up group properties. It then flattens the anchor's shapes,
 * connectors, pictures and graphic frames, descending into group shapes, and converts one
 * component for each element into m_elements in document order. Draw draws those components and
 * then calls the WriteDrawingAttributes hook, which subclasses override to produce the anchor's
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DocumentFormat.OpenXml;
using RallaRen.DocumentConversion.Output;
using RallaRen.OpenXmlDrawingShapes;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
	internal class SpreadsheetMLAnchor : DrawingElementBase
	{
		/// <summary>
		/// Filled by Convert, and read by Draw and by the subclass attribute hooks.
		/// </summary>
		public List<DrawingElementBase> m_elements = new List<DrawingElementBase>();
	
		public SpreadsheetMLAnchor(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreginDocumentHandler)
			: base(_rootDrawingElement, _foreginDocumentHandler)
		{
		}

		override public void Convert()
		{
			try
			{
				// Runs before any child is built; the two-cell subclass stores its from and to
				// markers here for later use in Draw.
				ExtractProperties();
				InitializeGroupProperties(RootDrawingElement);

				foreach(OpenXmlElement childElement in ExtractValidElements(RootDrawingElement))
				{
					DrawingElementBase drawingMLComponent = null;

					if(childElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame)
					{
						drawingMLComponent = new SpreadsheetMLGraphicFrame(childElement, m_foreignDocumentHandler);
					}
					else if(childElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture)
					{
						drawingMLComponent = new SpreadSheetMLImage(childElement, m_foreignDocumentHandler);
					}
					else
					{
						// Reached by Shape and ConnectionShape, the only other element types that
						// ExtractValidElements returns.
						drawingMLComponent = new SpreadSheetMLShape(childElement, m_foreignDocumentHandler);
					}

					drawingMLComponent.Convert();
					m_elements.Add(drawingMLComponent);
				}
			}
			catch(Exception _ex)
			{
				throw new UnexpectedErrorException("XLSX drawing converter ", _ex);
			}
		}

		override public void Draw(XmlWriter pen)
		{
			foreach(DrawingElementBase drawingElement in m_elements)
			{
				drawingElement.Draw(pen);
			}

			// Called after the children have drawn, so an override can pick up the attributes a
			// child set while drawing.
			WriteDrawingAttributes();
		}

		protected override TransformGroup GetTransformGroup(OpenXmlElement groupShapeElement)
		{
			return null;
		}

		protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
		{
			return null;
		}

		virtual protected void WriteDrawingAttributes()
		{
		}

		virtual protected void ExtractProperties()
		{
		}

		private List<OpenXmlElement> ExtractValidElements(OpenXmlElement element)
		{
			List<OpenXmlElement> validElements = new List<OpenXmlElement>();
			foreach(OpenXmlElement childElement in element.ChildElements)
			{
				if(IsValid(childElement))
				{
					validElements.Add(childElement);
				}

				// A group shape is not kept itself, but its contents are added right after its
				// position, recursively for nested groups.
				if(childElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.GroupShape)
				{
					validElements.AddRange(ExtractValidElements(childElement));
				}
			}

			return validElements;
		}

		private bool IsValid(OpenXmlElement element)
		{
			if(element is DocumentFormat.OpenXml.Drawing.Spreadsheet.ConnectionShape ||
			 element is DocumentFormat.OpenXml.Drawing.Spreadsheet.Shape ||
				element is DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture ||
				element is DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame
				)
			{
				return true;
			}
			return false;
		}
	}
}
