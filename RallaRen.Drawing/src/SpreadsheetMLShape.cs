/*
 * Converts one spreadsheet drawing shape or connector into a DrawingMLElement and writes it out.
 * Convert builds the element and takes its stroke from outlines and its fill from the shape
 * properties (none, gradient or solid). Where those leave gaps, it takes stroke and fill from the
 * shape style, then converts the element, fits it to its groups and collects the text bodies. Draw
 * writes a drawing-attributes element into m_drawingAttributes, draws the element and hands each
 * collected text body to the host document handler. A shape with an explicit no fill, no outline
 * colour and no text is dropped and draws nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml;
using RallaRen.OpenXmlDrawingShapes;
using RallaRen.DocumentConversion.Output;
using System.Linq;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Drawing;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using System.Drawing;
using System.Text;

namespace RallaRen
{
  internal class SpreadSheetMLShape : DrawingElementBase
	{
		/// <summary>
		/// Set once a fill comes from the shape properties or the shape style; it stops the style
		/// fill from replacing that fill.
		/// </summary>
		bool m_hasFill;
		/// <summary>
		/// Text bodies found in Convert, which Draw passes to the host handler.
		/// </summary>
		private List<OpenXmlElement> m_foreignContentMap;

		/// <summary>
		/// Null before Convert and after an empty shape is dropped; Draw then writes nothing.
		/// </summary>
		private DrawingMLElement m_shape;
        /// <summary>
        /// Resolves scheme colours; null when the handler's resources are not IXlsXResources.
        /// </summary>
        IXlsXResources m_resources;

		public SpreadSheetMLShape(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
			: base(_rootDrawingElement, _foreignDocumentHandler)
		{
			m_foreignContentMap = new List<OpenXmlElement>();
			m_isInline = false;
            if (m_foreignDocumentHandler != null && m_foreignDocumentHandler.ResourcesHandler != null)
                m_resources = m_foreignDocumentHandler.ResourcesHandler as IXlsXResources;
			if (m_foreignDocumentHandler != null)
				HyperlinkHandler = _foreignDocumentHandler.HyperlinkHandler;
		}


		public override void Draw(XmlWriter pen)
		{
			// No attributes are produced for a dropped or unconverted shape.
			if (m_shape == null)
				return;
			MemoryStream memoryStream = new System.IO.MemoryStream();
			XmlWriter xmlWriter = DrawingWriter.CreateXmlWriter(memoryStream);

			// The attributes are rendered to memory and kept as a reader before the shape draws; a
			// two-cell anchor later takes them from its first child.
			xmlWriter.WriteStartElement("drawing-attributes");
			xmlWriter.WriteAttributeString("pos", "absolute");
          
			xmlWriter.WriteAttributeString("x", m_shape.OffsetX.ToString(System.Globalization.CultureInfo.InvariantCulture));
			xmlWriter.WriteAttributeString("y", m_shape.OffsetY.ToString(System.Globalization.CultureInfo.InvariantCulture));

			xmlWriter.WriteAttributeString("center-x", (m_shape.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
			xmlWriter.WriteAttributeString("center-y", (m_shape.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
			
			// rot and dml-id come from the converted element's rotation and name; the href key is
			// added only for shapes that have a hyperlink.
			xmlWriter.WriteAttributeString("rot", m_shape.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture));
			
			xmlWriter.WriteAttributeString("dml-id", m_shape.ShapeName);
			
			if (m_shape.NonVisualShapeProperties != null && m_shape.NonVisualShapeProperties.HasHyperlink)
			{
				HyperlinkHandler.WriteHrefAttributeAsKey(xmlWriter);
			}
			
			xmlWriter.WriteEndElement();
			xmlWriter.Flush();
			
			memoryStream.Seek(0, SeekOrigin.Begin);
			m_drawingAttributes = XmlReader.Create(memoryStream);

			m_shape.Draw(pen);

			foreach (OpenXmlElement element in m_foreignContentMap)
			{
				// Each text body is placed in the rectangle formed by this component's Anchor and
				// BoundingBox.
				m_foreignDocumentHandler.WriteHostDocumentContent(element, pen, new RectangleF(Anchor.X, Anchor.Y, BoundingBox.Width, BoundingBox.Height));
			}
		}

		public override void Convert()
		{
			// anythingInFill records an explicit noFill in the shape properties, and
			// outlineWasDefined records an outline colour; both steer the style fallbacks and the
			// empty-shape check.
			bool anythingInFill = false, outlineWasDefined = false;

			InitializeGroupProperties(RootDrawingElement);
			m_shape = DrawingMLElement.Create(RootDrawingElement, m_foreignDocumentHandler);
            
			if (m_shape.NonVisualShapeProperties != null && m_shape.NonVisualShapeProperties.HasHyperlink && HyperlinkHandler != null)
			{
				HyperlinkHandler.Process(m_shape.NonVisualShapeProperties.HyperlinkOnClick, ForeignDocumentHandler.ResourcesHandler);
			}
			// The default stroke before any outline is read is 9525 EMUs, converted to pixels.
			m_shape.StrokeWidth = DrawingUtil.EMUToPixel(9525);
			
			m_shape.IsStroked = true;
			
			m_hasFill = false;

			// Every outline under the shape is visited in document order, so a later one overrides
			// the width and colour set by an earlier one; an outline that holds noFill turns
			// stroking off.
			foreach (Outline outline in RootDrawingElement.Descendants<Outline>())
			{
				if (outline.Descendants<NoFill>().Count() == 0)
				{
                     
					if (outline.Width != null)
						m_shape.StrokeWidth = DrawingUtil.EMUToPixel(Int64.Parse(outline.Width));

					foreach (SolidFill solidFill in outline.Descendants<SolidFill>())
					{
						m_shape.StrokeColor = GetColor(solidFill);
						outlineWasDefined = true;
					}
				}
				else
				{
					m_shape.IsStroked = false;
				}
			}

			Xdr.ShapeProperties shapeProperties = RootDrawingElement.GetFirstChild<Xdr.ShapeProperties>();
			if (shapeProperties != null)
			{
				// An explicit noFill sets no fill and makes the style fill below be skipped.
				if (shapeProperties.GetFirstChild<NoFill>() != null)
				{
					anythingInFill = true;
				}
				else if (shapeProperties.GetFirstChild<GradientFill>() != null)
				{
					GradientFill gradientFill = shapeProperties.GetFirstChild<GradientFill>();
					m_shape.GradientBrush = new GradientBrush();
					
					LinearGradientFill linearGradientFill = gradientFill.GetFirstChild<LinearGradientFill>();
					if (linearGradientFill != null)
					{
						//Defines angle in case the gradient is Linear
						if (linearGradientFill.Angle != null)
							m_shape.GradientBrush.SetAngle((int)linearGradientFill.Angle / 60000);
					}
					else
					{
						PathGradientFill path = gradientFill.GetFirstChild<PathGradientFill>();
						if(path != null)
						{
							FillToRectangle fillToRectangle = path.GetFirstChild<FillToRectangle>();
							// A path gradient without a FillToRectangle child takes its default,
							// all edges zero.
							if (fillToRectangle == null)
								fillToRectangle = new FillToRectangle();
							// The path kind text and the edges of the fill-to rectangle go to the
							// brush.
							m_shape.GradientBrush.AddRadialGradient(path.Path.InnerText,fillToRectangle.Left,fillToRectangle.Right,fillToRectangle.Top,fillToRectangle.Bottom);
						}
					}
					
					// The parent is the shape properties, so this is the shape's own transform.
					Transform2D transform2D = gradientFill.Parent.GetFirstChild<Transform2D>();
					if (transform2D != null)
					{
						//Check rotation in respect to the shape bounding box
						if (linearGradientFill != null && gradientFill.RotateWithShape != null && gradientFill.RotateWithShape.Value && transform2D.Rotation != null)
						{
							// With rotWithShape set, the shape rotation is subtracted and this
							// replaces the angle set above: ang 5400000 and rot 1800000 give
							// (5400000-1800000)/60000 = 60.
							m_shape.GradientBrush.SetAngle(((linearGradientFill.Angle ?? 0) - transform2D.Rotation.Value) / 60000);
						}

						//Check if flip operation was used is used
						if (transform2D.HorizontalFlip != null && transform2D.HorizontalFlip.Value)
						{
							m_shape.GradientBrush.SetRotationWithShape("flipH");
						}

						if (transform2D.VerticalFlip != null && transform2D.VerticalFlip.Value)
						{
							m_shape.GradientBrush.SetRotationWithShape("flipV");
						}
					}

					// Each gradient stop is added with its resolved colour, in list order.
					foreach (OpenXmlElement lineElement in gradientFill.GradientStopList)
					{
						GradientStop element = (GradientStop)lineElement;
						Color aux = GetColor(element);
						m_shape.GradientBrush.AddGradientStop(element, aux);
					}

					m_hasFill = true;
				}
				else
				{
					// Only the first solidFill found anywhere under the shape properties is used.
					foreach (SolidFill solidFill in shapeProperties.Descendants<SolidFill>())
					{
						m_shape.Fill = GetColor(solidFill);
						m_shape.FillType = PathFillModeValues.Norm;
						m_hasFill = true;
						break;
					}
				}
			}

			// Style fallbacks: the line colour applies only when no outline colour was given, and
			// the fill only when neither a fill nor a noFill came from the shape properties.
			foreach (Xdr.ShapeStyle shapeStyle in RootDrawingElement.Descendants<Xdr.ShapeStyle>())
			{
				if (!outlineWasDefined)
				{
					foreach (LineReference lineReference in shapeStyle.Descendants<LineReference>())
					{
						Color lineColor = GetColor(lineReference);
						m_shape.StrokeColor = lineColor;
					}
				}
				
				if (!m_hasFill && !anythingInFill)
				{
					// The first fill reference gives the fill, marked DefaultFill so that it can
					// be dropped later.
					foreach (FillReference fillReference in shapeStyle.Descendants<FillReference>())
					{
						Color aux = GetColor(fillReference);
						
						m_shape.Fill = aux;
						m_shape.FillType = PathFillModeValues.Norm;
						m_hasFill = true;
						m_shape.DefaultFill = true;
						break;
					}
					// Leaves the style loop after the first style that reached the fill fallback.
					break;
				}
			}
			
			m_shape.Convert();
			
			if (m_shape == null)
			{
				ErrorHandler.ReportError(new Exception("Could not find the shape for this drawing"));
				return;
			}

			// Adjusts the element by the group rotation and group property list held in the base
			// class.
			m_shape.AdjustToGroup(m_rotAdjust, m_grpPrLst);

			// A fill that came only from the shape style is turned off when the element ignores
			// shape style.
			if (m_shape.IgnoreShapeStyle && m_shape.DefaultFill)
				m_shape.FillType = PathFillModeValues.None;

			// The box holds only the element's size, placed at the origin.
			BoundingBox = new RectangleF(0, 0, m_shape.Width, m_shape.Height);

			foreach (Xdr.TextBody textBody in RootDrawingElement.Descendants<Xdr.TextBody>())
			{
				m_foreignContentMap.Add(textBody);
			}

			// For example, a shape with noFill, no outline colour and no text body is dropped
			// here, and Draw then skips it.
			if (anythingInFill && !outlineWasDefined && !m_foreignContentMap.Any())
			{
				m_shape = null;
				Logger.Debug(String.Format("An empty shape with ID={0} was removed.", Id));
			}
		}

		protected override TransformGroup GetTransformGroup(OpenXmlElement groupShape)
		{
			// Only an element of exactly the xdr:grpSp type yields a transform.
			if (groupShape.GetType() != typeof(Xdr.GroupShape))
			{
				return null;
			}

			IEnumerable<Xdr.GroupShapeProperties> allGroups = groupShape.Descendants<Xdr.GroupShapeProperties>();
			if (allGroups.Count() != 0)
			{
				// Takes the first group properties in document order and their first group
				// transform; returns null when either is missing.
				IEnumerable<TransformGroup> transforms = allGroups.First().Descendants<TransformGroup>();
				if (transforms.Count() != 0)
				{
					return transforms.First();
				}
			}
			return null;
		}

		protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
		{
			return new List<TransformGroup>();
		}

    private PointF Flip(PointF point, bool flipX, bool flipY)
		{
			return point;
		}

		/// <summary>
		/// Colour models are checked in a fixed order and each one found overwrites the code, so
		/// precedence runs system, scheme, percentage RGB, hex RGB, preset, then HSL; the code is
		/// prefixed with '#' for ParseColor.
		/// </summary>
		private Color GetColor(SolidFill solidFill)
		{
			string colorCode = String.Empty;

			if (solidFill.HslColor != null)
			{
				DrawingHslColor hslColor = new DrawingHslColor(solidFill.HslColor);
				colorCode = hslColor.RGBColor;
			}

			if (solidFill.PresetColor != null)
			{
				DrawingPresetColor presetColor = new DrawingPresetColor(solidFill.PresetColor);
				colorCode = presetColor.RGBColor;
			}

			if (solidFill.RgbColorModelHex != null)
			{
				DrawingRgbColorHex rgbColorHex = new DrawingRgbColorHex(solidFill.RgbColorModelHex);
				colorCode = rgbColorHex.RGBColor;
			}

			if (solidFill.RgbColorModelPercentage != null)
			{
				DrawingRgbColorPercentage rgbColorPercentage = new DrawingRgbColorPercentage(solidFill.RgbColorModelPercentage);
				colorCode = rgbColorPercentage.RGBColor;
			}

			if (solidFill.SchemeColor != null)
			{
				// Scheme colours go through the workbook's scheme colour handler, reached through
				// m_resources.
				DrawingSchemeColor schemeColor = new DrawingSchemeColor(solidFill.SchemeColor, m_resources.WorkbookResources.SchemeColorHandler);
				colorCode = schemeColor.RGBColor;
			}

			if (solidFill.SystemColor != null)
			{
				DrawingSystemColor systemColor = new DrawingSystemColor(solidFill.SystemColor);
				colorCode = systemColor.RGBColor;
			}

			return DrawingUtil.ParseColor("#" + colorCode);
		}

		/// <summary>
		/// Same precedence as the solidFill overload, applied to a gradient stop.
		/// </summary>
		private Color GetColor(GradientStop GradientStop)
		{
			string colorCode = String.Empty;

			if (GradientStop.HslColor != null)
			{
				DrawingHslColor hslColor = new DrawingHslColor(GradientStop.HslColor);
				colorCode = hslColor.RGBColor;
			}

			if (GradientStop.PresetColor != null)
			{
				DrawingPresetColor presetColor = new DrawingPresetColor(GradientStop.PresetColor);
				colorCode = presetColor.RGBColor;
			}

			if (GradientStop.RgbColorModelHex != null)
			{
				DrawingRgbColorHex rgbColorHex = new DrawingRgbColorHex(GradientStop.RgbColorModelHex);
				colorCode = rgbColorHex.RGBColor;
			}

			if (GradientStop.RgbColorModelPercentage != null)
			{
				DrawingRgbColorPercentage rgbColorPercentage = new DrawingRgbColorPercentage(GradientStop.RgbColorModelPercentage);
				colorCode = rgbColorPercentage.RGBColor;
			}

			if (GradientStop.SchemeColor != null)
			{
				DrawingSchemeColor schemeColor = new DrawingSchemeColor(GradientStop.SchemeColor, m_resources.WorkbookResources.SchemeColorHandler);
				colorCode = schemeColor.RGBColor;
			}

			if (GradientStop.SystemColor != null)
			{
				DrawingSystemColor systemColor = new DrawingSystemColor(GradientStop.SystemColor);
				colorCode = systemColor.RGBColor;
			}

			return DrawingUtil.ParseColor("#" + colorCode);
		}

		/// <summary>
		/// Same precedence again, for style references such as line and fill references.
		/// </summary>
		private Color GetColor(StyleMatrixReferenceType solidFill)
		{
			string colorCode = String.Empty;

			if (solidFill.HslColor != null)
			{
				DrawingHslColor hslColor = new DrawingHslColor(solidFill.HslColor);
				colorCode = hslColor.RGBColor;
			}

			if (solidFill.PresetColor != null)
			{
				DrawingPresetColor presetColor = new DrawingPresetColor(solidFill.PresetColor);
				colorCode = presetColor.RGBColor;
			}

			if (solidFill.RgbColorModelHex != null)
			{
				DrawingRgbColorHex rgbColorHex = new DrawingRgbColorHex(solidFill.RgbColorModelHex);
				colorCode = rgbColorHex.RGBColor;
			}

			if (solidFill.RgbColorModelPercentage != null)
			{
				DrawingRgbColorPercentage rgbColorPercentage = new DrawingRgbColorPercentage(solidFill.RgbColorModelPercentage);
				colorCode = rgbColorPercentage.RGBColor;
			}

			if (solidFill.SchemeColor != null)
			{
				DrawingSchemeColor schemeColor = new DrawingSchemeColor(solidFill.SchemeColor, m_resources.WorkbookResources.SchemeColorHandler);
				colorCode = schemeColor.RGBColor;
			}

			if (solidFill.SystemColor != null)
			{
				DrawingSystemColor systemColor = new DrawingSystemColor(solidFill.SystemColor);
				colorCode = systemColor.RGBColor;
			}

			return DrawingUtil.ParseColor("#" + colorCode);
		}
	}
}
