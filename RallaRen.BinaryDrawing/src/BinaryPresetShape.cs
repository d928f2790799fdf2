/*
 * Builds a preset Office drawing shape from its binary records and from a VML fragment that
 * describes its shape type. ExtractProperties first loads the shared base properties, then reads
 * the fragment for adjustments, path, coordinate size, formulas and text box rectangle, and
 * finally lets record adjustments override the VML ones. BuildBinaryDrawingEncapsulation turns
 * rectangles, round rectangles, ellipses and lines into a drawing object and hands every other
 * type to the base class. BuildOpenXmlElement wraps the fragment's shapetype and the base VML
 * shape in one Picture. Both readers rewind the stream, so the stream must be seekable.
 */
using RallaRen.VML;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using Path = System.IO.Path;

namespace RallaRen
{
	/// <summary>
	/// Binary predefined (preset) shape - Office Drawing 97-2007. 
	/// </summary>
	internal class BinaryPresetShape : BinaryShape
	{
		/// <summary>
		/// Stream holding the shape's VML definition.
		/// </summary>
		private Stream m_shapeStream;

		/// <summary>
		/// The stream may be null; then no VML properties are read and the Picture holds only the
		/// base shape.
		/// </summary>
		public BinaryPresetShape(ShapeTypes type, Stream shapeStream)
		{
			m_type = type;
			m_shapeStream = shapeStream;
		}

		/// <summary>
		/// Extract extensive information from VML drawings string.
		/// </summary>
		private void ExtractPathProperties()
		{
			if (m_shapeStream == null)
			{
				return;
			}
			// Rewinds because the same stream is read again by BuildOpenXmlElement.
			m_shapeStream.Seek(0, SeekOrigin.Begin);
			XmlReaderSettings settings = new XmlReaderSettings();
			// Fragment conformance lets the snippet hold several top-level elements without a
			// single root.
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			XmlReader reader = XmlReader.Create(m_shapeStream, settings);

			Dictionary<string, string> attributes = new Dictionary<string, string>(10);

			while (!reader.EOF)
			{
				reader.Read();
				if (reader.NodeType == XmlNodeType.Element)
				{
					string elementName = reader.LocalName;

					// One dictionary is reused for every element, so it is emptied first to keep
					// attributes from the previous element out.
					if (attributes.Count > 0)
					{
						attributes.Clear();
					}

					if (reader.HasAttributes)
					{
						while (reader.MoveToNextAttribute())
						{
							// Keys use the full name with any prefix, so only unprefixed
							// attributes such as "adj" match the lookups below.
							attributes.Add(reader.Name, reader.Value);
						}
					}

					// LocalName drops the prefix, so "v:shapetype" and "shapetype" both reach the
					// same case.
					OnStartElement(elementName, attributes);
				}
			}
		}

		/// <summary>
		/// Handles StartElement event
		/// </summary>
		/// <param name="elementName">Element name</param>
		/// <param name="attributes">Attributes list</param>
		private void OnStartElement(string elementName, Dictionary<string, string> attributes)
		{
			switch (elementName)
			{
				case "shapetype":
					if (attributes.ContainsKey("adj"))
					{
						// Empty entries are kept, so "10800,,5400" gives three adjustments and each
						// value stays at its own index.
						m_adjustments = new List<string>(attributes["adj"].Split(new[] { ',' }, StringSplitOptions.None));
					}
					if (attributes.ContainsKey("path"))
					{
						m_path = attributes["path"];
					}
					if (attributes.ContainsKey("coordsize"))
					{
						m_coordSize = attributes["coordsize"];
					}
					break;

				case "f":
					if (attributes.ContainsKey("eqn"))
					{
						// Formulas are appended in document order, one per f element that has an
						// eqn.
						m_formulas.Add(attributes["eqn"]);
					}
					break;

				case "path":
					if (attributes.ContainsKey("textboxrect"))
					{
						m_textBoxRectangle = attributes["textboxrect"];
					}
					break;
			}
		}

		/// <summary>
		/// Extracts BinaryShape properties from OfficeArt records
		/// </summary>
		public override void ExtractProperties(ShapeContainer shapeContainer, GuestType guestType, IHostInfo hostInfo)
		{
			base.ExtractProperties(shapeContainer, guestType, hostInfo);
			// Must follow the base call, and the loop below must follow this call, because parsing
			// replaces the whole adjustment list.
			ExtractPathProperties();

			// Set some special adjustments, for example the 'adj' element for RoundRectangle.
			foreach (var item in m_properties.GeometryInfo.Adjustments.Keys)
			{
				// Keys act as list indices: with two entries, key 2 is appended, key 1 overwrites
				// the second entry, and key 5 is skipped so no gap opens.
				if (m_adjustments.Count == item)
				{
					m_adjustments.Add(m_properties.GeometryInfo.Adjustments[item].ToString());
				}
				else if (m_adjustments.Count > item)
				{
					m_adjustments[item] = m_properties.GeometryInfo.Adjustments[item].ToString();
				}
			}
		}

		/// <summary>
		/// Gets BinaryDrawingEncapsulation by its properties.
		/// </summary>
		/// <returns>BinaryDrawingEncapsulation</returns>
		public override BinaryDrawingEncapsulation BuildBinaryDrawingEncapsulation()
		{
			switch (m_type)
			{
				case ShapeTypes.Rectangle:
				case ShapeTypes.RoundRectangle:
				case ShapeTypes.Ellipse:
				case ShapeTypes.Line:
					{
						GradientBrush gdBrush = null;
						// The gradient is passed only when it has at least one fill color;
						// otherwise null goes in.
						if (m_gradBrush != null && m_gradBrush.fillColor.Count != 0)
						{
							gdBrush = m_gradBrush;
						}

						var drawingEncapsulation = new BinaryDrawingEncapsulation(
							BinaryShapeTypeToPredefinedShapeType.GetPredefinedShapeType(m_type),
							ColorHelper.ParseColor(m_stroke),
							(float)Convert.ToDouble(m_strokeWidth),
							gdBrush,
							ColorHelper.ParseColor(m_fill), m_flipX, m_flipY);
						// Size comes from the anchor edges, for example Left 10 and Right 110 give
						// a width of 100.
						drawingEncapsulation.Width = m_anchor.Right - m_anchor.Left;
						drawingEncapsulation.Height = m_anchor.Bottom - m_anchor.Top;
						drawingEncapsulation.X = m_anchor.Left;
						drawingEncapsulation.Y = m_anchor.Top;
						drawingEncapsulation.Rotation = m_rotation;
						//Line cap style information
						LineCapStyleInfo lineCapStyleInfo = new LineCapStyleInfo { HasEndArrow = false, HasStartArrow = false };
						if (m_properties != null && m_properties.StrokeInfo != null)
						{
							if (m_properties.StrokeInfo.HasStartArrow)
							{
								lineCapStyleInfo.HasStartArrow = true;
							}
							if (m_properties.StrokeInfo.HasEndArrow)
							{
								lineCapStyleInfo.HasEndArrow = true;
							}
						}
						drawingEncapsulation.LineCapStyle = lineCapStyleInfo;
						if (m_type == ShapeTypes.RoundRectangle && m_adjustments.Count > 0)
						{
							// Uses the first adjustment, which may be the VML default or a value
							// overridden from the records.
							drawingEncapsulation.RoundedEdgeAngle = (float)Convert.ToDouble(m_adjustments[0]);
						}
						return drawingEncapsulation;
					}
			}
			return base.BuildBinaryDrawingEncapsulation();
		}

		/// <summary>
		/// Gets vml shape.
		/// Return Picture only when it's text box to make the text wrap.
		/// </summary>
		/// <returns>Picture</returns>
		public override OpenXmlElement BuildOpenXmlElement()
		{
			Picture picture = new Picture();
			Shapetype shapeType = null;

			if (m_shapeStream != null)
			{
				m_shapeStream.Seek(0, SeekOrigin.Begin);
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				XmlReader reader = XmlReader.Create(m_shapeStream, settings);

				while (!reader.EOF)
				{
					reader.Read();
					// The element name is compared without regard to case.
					if (reader.NodeType == XmlNodeType.Element && reader.LocalName.ToLower() == "shapetype".ToLower())
					{
						try
						{
							// ReadOuterXml moves the reader past the element, so reading continues
							// after it; if several shapetypes appear, the last one parsed is kept.
							shapeType = new Shapetype(reader.ReadOuterXml());
						}
						catch (Exception)
						{
							Logger.Debug("");
							break;
						}
					}
				}
				if (shapeType != null)
				{
					picture.Append(shapeType);
				}
				OpenXmlElement element = base.BuildOpenXmlElement();
				// Only an exact VML Shape is added; any other result leaves the Picture without
				// the base element.
				if (element.GetType() == typeof(DocumentFormat.OpenXml.Vml.Shape))
				{
					picture.Append(element);
				}
				if (m_gradBrush != null)
				{
					// The gradient brush is attached to the Picture as an annotation, only when a
					// VML stream exists.
					picture.AddAnnotation(m_gradBrush);
				}
				return picture;

			}
			else
			{
				OpenXmlElement element = base.BuildOpenXmlElement();
				if (element.GetType() == typeof(DocumentFormat.OpenXml.Vml.Shape))
				{
					picture.Append(element);
				}
				return picture;
			}
		}
	}

	
}
