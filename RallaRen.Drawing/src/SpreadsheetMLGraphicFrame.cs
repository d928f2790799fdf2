/*
 * Converts a spreadsheet graphic frame. After the base class's Convert, a frame whose graphic data
 * type is known takes its anchor and size, in pixels, from its transform. ExtractGraphic hands the
 * base class the frame's a:graphic child. WriteDrawingAttributes renders a drawing-attributes
 * element into memory, holding the position, the centre and any extra information from the graphic
 * data, and keeps it as an XmlReader in m_drawingAttributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using DocumentFormat.OpenXml;

using RallaRen.DocumentConversion.Output;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace RallaRen
{
	internal class SpreadsheetMLGraphicFrame : GraphicFrameBase
	{
		public SpreadsheetMLGraphicFrame(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
			: base(_rootDrawingElement, _foreignDocumentHandler)
		{
		}

		override public void Convert()
		{
			try
			{
				base.Convert();
		
				// Unknown graphic data leaves Anchor and BoundingBox as they are.
				if(m_data.DataType == GraphicDataType.Unknown)
				{
					return;
				}

				ExtractProperties();
			}
			catch(Exception _ex)
			{
				throw new UnexpectedErrorException("XLSX drawing converter ", _ex);
			}
		}

		override public void Draw(XmlWriter pen)
		{
            base.Draw(pen);
		}

		protected override TransformGroup GetTransformGroup(OpenXmlElement groupShapeElement)
		{
			return null;
		}

		protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
		{
			return null;
		}

		protected override DocumentFormat.OpenXml.Drawing.Graphic ExtractGraphic()
		{
			if(RootDrawingElement == null)
			{
				return null;
			}

			return RootDrawingElement.GetFirstChild<DocumentFormat.OpenXml.Drawing.Graphic>();
		}

		protected override void WriteDrawingAttributes()
		{
			// The writer fills an in-memory stream, which is rewound and read back so the
			// attributes can be replayed later; the stream stays open for the reader.
			MemoryStream memoryStream = new System.IO.MemoryStream();
			XmlWriter xmlWriter = DrawingWriter.CreateXmlWriter(memoryStream);

			xmlWriter.WriteStartElement("drawing-attributes");

			// For invalid data the element is written with no attributes.
			if(m_data.IsValid)
			{
				xmlWriter.WriteAttributeString("pos", "absolute");
				xmlWriter.WriteAttributeString("x", Anchor.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
				xmlWriter.WriteAttributeString("y", Anchor.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
				// The centre is half the box size, measured from the anchor, so a frame 200 px
				// wide gives center-x 100; InvariantCulture keeps '.' as the decimal separator.
				xmlWriter.WriteAttributeString("center-x", (BoundingBox.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
				xmlWriter.WriteAttributeString("center-y", (BoundingBox.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));

				if(m_data.DataType == GraphicDataType.GraphicFrameChildren)
				{
					m_data.Data.WriteAdditionalInfo(xmlWriter);
				}
			}

			xmlWriter.WriteEndElement();
			xmlWriter.Flush();
			memoryStream.Seek(0, SeekOrigin.Begin);
			m_drawingAttributes = XmlReader.Create(memoryStream);
		}

		private void ExtractProperties()
		{
			// Only an xdr:graphicFrame root has the transform read below.
			if(!(RootDrawingElement is DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame))
			{
				return;
			}

			Transform2DProperties transform2DProperties = new Transform2DProperties(((DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame)RootDrawingElement).Transform);

			Anchor.X = DrawingUtil.EMUToPixel(transform2DProperties.OffsetX);
			Anchor.Y = DrawingUtil.EMUToPixel(transform2DProperties.OffsetY);
			BoundingBox.Width = DrawingUtil.EMUToPixel(transform2DProperties.ExtentsWdith);
			BoundingBox.Height = DrawingUtil.EMUToPixel(transform2DProperties.ExtentsHeight);
		}
	}
}
