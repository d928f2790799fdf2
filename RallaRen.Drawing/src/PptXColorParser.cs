/*
 * Works out the fill, stroke colour, stroke width, dash style and gradient of a presentation shape
 * from Open XML. ParseColor builds a fresh ColorParserResult and loads the line and fill style
 * entries of the theme reached through the shape's slide, layout and master. It then reads the
 * shape's own properties first and falls back to its style element's lnRef and fillRef for
 * whatever is still missing. The m_*Found flags carry that progress between steps, and m_useSchClr
 * with m_schColor carry a phClr placeholder out of colour extraction so the caller can swap in the
 * style reference's scheme colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.XPath;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Color = System.Drawing.Color;
namespace RallaRen
{
	/// <summary>
	/// PptXColorExtractor for PPTX documents.
	/// </summary>
	class PptXColorParser : ColorParser
	{
		/// <summary>
		/// Theme fill style entries, with each list's solid fills added before its gradient fills;
		/// a fillRef index n picks entry n-1, so for a list of solid, gradient, solid, index 2 is
		/// the second solid fill.
		/// </summary>
		List<OpenXmlCompositeElement> fillReferenceList;
		/// <summary>
		/// Every outline in the theme's line style lists in document order; an lnRef index n picks
		/// entry n-1.
		/// </summary>
		List<Outline> lnReferenceList;
		/// <summary>
		/// The found flags mark what the current Extract call has settled; m_hasFill and
		/// m_hasStroke turn false on a noFill and then block the style fallback for that part.
		/// </summary>
		bool m_strokeFound, m_strokeWidthFound, m_fillFound,m_hasFill, m_hasStroke, m_useSchClr;
		/// <summary>
		/// Copy of the last phClr scheme colour met during colour extraction, kept so its child
		/// modifiers can be reused with a real scheme value.
		/// </summary>
		SchemeColor m_schColor;
		/// <summary>
		/// Scheme colour of the lnRef or fillRef being applied; it replaces the value of a phClr
		/// placeholder.
		/// </summary>
		SchemeColor m_styleschClr;
		ColorParserResult m_result;
		Slide m_parentSlide;
		public Slide ParentSlide
		{
			get
			{
				return m_parentSlide;
			}
			set
			{
				m_parentSlide = value;
			}
		}

		public PptXColorParser(ISchemeColorHandler _schemeColorHandler, Slide parentSlide)
			: base(_schemeColorHandler)
		{
			m_parentSlide = parentSlide;
			fillReferenceList = new List<OpenXmlCompositeElement>();
			lnReferenceList = new List<Outline>();
		}

		public override ColorParserResult Parse(OpenXmlElement element, bool ignoreShapeStyle)
		{
			return ParseColor(element, ignoreShapeStyle);
		}

		public override ColorParserResult Parse(OpenXmlElement element)
		{
			return ParseColor(element, false);
		}

		/// <summary>
		/// The flags are reset here because the previous shape may have left m_useSchClr set, or
		/// left m_hasStroke or m_hasFill false after a noFill.
		/// </summary>
		protected ColorParserResult ParseColor(OpenXmlElement element, bool ignoreShapeStyle)
		{
			m_result = new ColorParserResult();
			m_result.IgnoreShapeStyle = ignoreShapeStyle;
			// The theme's line and fill styles are reloaded into the reference lists for each
			// shape, so they follow the master of the shape being parsed.
			ExtractThemeOutline(element);
			m_useSchClr = false;
			m_hasStroke = true;
			m_hasFill = true;
			Extract(element);
			return m_result;
		}

		/// <summary>
		/// Finds the slide master behind the element, then the theme part of that master. An Office
		/// Drawing shape is resolved through ParentSlide, and chart user shapes through the slide
		/// of their slide part.
		/// </summary>
		void ExtractThemeOutline(OpenXmlElement element)
		{
			SlideMaster master = null;
			ThemePart themePart;
			if (element is DocumentFormat.OpenXml.Office.Drawing.Shape)
				master = GetMaster(OOXmlUtil.GetBaseElement(m_parentSlide));
			else
			{
				var se = OOXmlUtil.GetBaseElement(element);
				if (se is UserShapes)
					 master = GetMaster(OOXmlUtil.GetSlidePart(element).Slide);
				else
					master = GetMaster(se);
			}
			themePart = null;
			// Without a master the lists are not cleared, so they keep the entries loaded by the
			// previous call.
			if (master == null)
				return;
			lnReferenceList.Clear();
			fillReferenceList.Clear();
			// Only the first ThemePart among the master's parts is used.
			foreach (var pp in master.SlideMasterPart.Parts)
			{
				if (pp.OpenXmlPart.GetType() == typeof(ThemePart))
				{
					themePart = (ThemePart)pp.OpenXmlPart;
					break;
				}
			}
			var themeStyleList = themePart.RootElement.Descendants<LineStyleList>();
			var fillStyleList = themePart.RootElement.Descendants<FillStyleList>();

			foreach (LineStyleList ls in themeStyleList)
			{
				foreach(Outline l in ls.Descendants<Outline>())
				{
					lnReferenceList.Add(l);
				}
			}

			foreach (FillStyleList ls in fillStyleList)
			{
				foreach (Drawing.SolidFill l in ls.Descendants<Drawing.SolidFill>())
				{
					fillReferenceList.Add(l);
				}
				foreach (Drawing.GradientFill l in ls.Descendants<Drawing.GradientFill>())
				{
					fillReferenceList.Add(l);
				}
			}
		}

		/// <summary>
		/// Uses the Office Drawing shape properties for those shapes and the presentation shape
		/// properties otherwise, with chart drawing properties as the last choice. Stroke is read
		/// before fill. The style is consulted only while stroke or fill is still enabled and some
		/// value is missing.
		/// </summary>
		public void Extract(OpenXmlElement element)
		{
			m_strokeFound = false;
			m_fillFound = false;
			m_strokeWidthFound = false;
			bool isSmartArt = false;
			if(element is DocumentFormat.OpenXml.Office.Drawing.Shape)
			{
				isSmartArt = true;
			}
			OpenXmlCompositeElement shppr = null;
			if (isSmartArt)
				shppr = element.GetFirstChild<DocumentFormat.OpenXml.Office.Drawing.ShapeProperties>();
			else
				shppr = element.GetFirstChild<DocumentFormat.OpenXml.Presentation.ShapeProperties>();
			if (shppr == null)
			{
				shppr = element.GetFirstChild<DocumentFormat.OpenXml.Drawing.ChartDrawing.ShapeProperties>();
			}
			ExtractStrokeFromShapeProperties(shppr);
			ExtractFillFromShapeProperties(element, shppr, isSmartArt);
			if (m_hasStroke || m_hasFill)
			{
				if (!m_strokeFound || !m_strokeWidthFound || !m_fillFound)
				{
					//Extract color from shape style
					ExtractShapeStyle(element);
				}
			}
		}

		/// <summary>
		/// A fill counts only as a direct child of the properties element, so a solidFill inside an
		/// outline is not taken as the shape's fill. NoFill, solid, gradient and pattern fills are
		/// applied in that order, so a later kind overwrites what an earlier one set.
		/// </summary>
		private void ExtractFillFromShapeProperties(OpenXmlElement element, OpenXmlCompositeElement shppr, bool isSmartArt)
		{
			//Extract color from shape

				//Groups fill properties do not get inherited by its child
				bool hasGroupFill = false;
				var parent = element;
				// A grpFill moves the search to the nearest enclosing group's properties, and this
				// repeats while that group also has grpFill; a shape with grpFill in a group
				// holding a solidFill ends with that group's properties and hasGroupFill true.
				while (parent != null)
				{
					if (((shppr == null) || (shppr.Descendants<Drawing.GroupFill>().Count() == 0)))
						break;
					hasGroupFill = true;
					var parents = parent.Ancestors<DocumentFormat.OpenXml.Presentation.GroupShape>();

					if (parents == null || parents.Count() == 0)
						break;
					parent = parents.First();
					shppr = parent.GetFirstChild<DocumentFormat.OpenXml.Presentation.GroupShapeProperties>();
				}

				if (shppr == null)
					return;


				foreach (Drawing.NoFill fill in shppr.Descendants<Drawing.NoFill>())
				{
					if (IsValidFill(fill, isSmartArt, hasGroupFill))
					{
						m_result.FillType = PathFillModeValues.None;
						// Clearing m_hasFill also stops the style's fillRef from supplying a fill
						// later.
						m_fillFound = false;
						m_hasFill = false;
						break;
					}
				}

				foreach (Drawing.SolidFill fill in shppr.Descendants<Drawing.SolidFill>())
				{
					if (IsValidFill(fill, isSmartArt, hasGroupFill))
					{
						m_result.FillType = PathFillModeValues.None;
						m_result.FillColor = ExtractColorInformation(fill, false, out m_fillFound);
						m_result.FillType = PathFillModeValues.Norm;
						break;
					}
				}

				foreach (Drawing.GradientFill fill in shppr.Descendants<Drawing.GradientFill>())
				{
					if (IsValidFill(fill, isSmartArt, hasGroupFill))
					{
						m_result.GradientFillColors.AddRange(ExtractColorInformation(fill, false, out m_fillFound));
						break;
					}
				}

				// Only a direct pattFill child is used; its background colour becomes the fill,
				// and its foreground colour is written as the stroke colour and sets
				// m_strokeFound.
				var patternFill = shppr.Elements<PatternFill>().FirstOrDefault();
				if (patternFill != null)
				{
					m_result.PatternFill = patternFill;
					m_result.FillType = Drawing.PathFillModeValues.Norm;
					m_result.FillColor = ExtractColorInformation(patternFill.BackgroundColor, out m_fillFound);
					m_result.StrokeColor = ExtractColorInformation(patternFill.ForegroundColor, out m_strokeFound);
				}

			
		}

		/// <summary>
		/// Does nothing when shppr is null.
		/// </summary>
		private void ExtractStrokeFromShapeProperties(OpenXmlCompositeElement shppr)
		{
			if (shppr == null)
				return;
			// Once one outline has set the width or colour, later outlines skip that part, because
			// ExtractOutlineInformation checks the found flags first.
			foreach (Drawing.Outline outline in shppr.Descendants<Drawing.Outline>())
			{
				ExtractOutlineInformation(outline);
			}
			// A noFill directly inside an outline switches the stroke off, which also keeps
			// ExtractShapeStyle from applying an lnRef.
			foreach (Drawing.NoFill noFill in shppr.Descendants<Drawing.NoFill>())
			{
				if (noFill.Parent is Drawing.Outline)
				{
					m_hasStroke = false;
				}
			}
		}

		/// <summary>
		/// Passes only fills whose parent is the shape's own properties type, or the group
		/// properties type when a group fill was followed.
		/// </summary>
		private bool IsValidFill(OpenXmlElement fill, bool isSmartArt, bool hasGroupFill)
		{
			Type parenttype = fill.Parent.GetType();
			if (isSmartArt)
			{
				if (hasGroupFill)
					return parenttype == typeof(DocumentFormat.OpenXml.Office.Drawing.GroupShapeProperties) ;
				else
					return parenttype == typeof(DocumentFormat.OpenXml.Office.Drawing.ShapeProperties);
			}
			else
			{
				if (hasGroupFill)
					return parenttype == typeof(DocumentFormat.OpenXml.Presentation.GroupShapeProperties);
				else
					return parenttype == typeof(DocumentFormat.OpenXml.Presentation.ShapeProperties)
						|| parenttype == typeof(DocumentFormat.OpenXml.Drawing.ChartDrawing.ShapeProperties);
		}
		}

		 /// <summary>
		 /// Reads every descendant named style. The first lnRef is applied while stroke or width is
		 /// missing. The first fillRef is applied while fill is missing, fill is allowed and
		 /// IgnoreShapeStyle is off.
		 /// </summary>
		 void ExtractShapeStyle(OpenXmlElement drawingElement)
		{
			foreach (var x in drawingElement.Descendants().Where(x => x.LocalName =="style"))
			{
				if (!m_strokeWidthFound || !m_strokeFound)
				{
					if (m_hasStroke)
					{
						IEnumerable<Drawing.LineReference> lineReferences = x.Descendants<Drawing.LineReference>();
						if (lineReferences.Count() != 0)
						{
							var lineReference = lineReferences.First();


							// Style indices are 1-based into the theme lists: an lnRef idx of 2
							// selects lnReferenceList[1].
							int lnref = int.Parse(lineReference.Index);
							// Stored before ExtractOutlineInformation runs, so a phClr in the
							// theme outline takes this reference's scheme colour.
							m_styleschClr = lineReference.SchemeColor;
							if (lnref == 0)
							{
                                ErrorHandler.ReportError(new Exception("The drawing color may not be displayed corectly"));//Officially the default value as specified by the lnRef element's determination in the containing shape's style element shall be dk1 for a lt1 bg1 and tx1 for a txt2.;
								lnref = 1;//We should check bg1 and tx1 in this case according to our defination
							}
							ExtractOutlineInformation(lnReferenceList[lnref - 1]);
							// Marked found even when the theme outline has no width, so only a
							// missing stroke colour lets a later style element apply an lnRef
							// again.
							m_strokeWidthFound = true;
						}
					}
				}
				if (!m_fillFound && m_hasFill && !m_result.IgnoreShapeStyle)
				{
					IEnumerable<Drawing.FillReference> fillReferences = x.Descendants<Drawing.FillReference>();
					if (fillReferences.Count() != 0)
					{
						bool wasFound = false;
						var fillReference = fillReferences.First();


						int fill = int.Parse(fillReference.Index);
						// Indices 0 and 1000 leave the fill unset; continue moves on to the next
						// style element.
						if (fill == 0 || fill == 1000)
							continue;


						m_styleschClr = fillReference.SchemeColor;
						OpenXmlCompositeElement result;
						// Indices above 1000 report an error and use the first theme fill, as do
						// indices past the end; idx 1002, or idx 5 with three entries, both use
						// fillReferenceList[0].
						if (fill > 1000)
						{
                            ErrorHandler.ReportError(new Exception("We don't support blip fill"));//blip fill (picture or texture fill) >=1000 and<=1099.	In this case the number indicates the fill color used to tint the blip by taking the luminance of the blip (effectively a grayscale of the picture or texture) and mapping it to the gradient of the fillRef element. The fillRef's color still provides a tint to the image (white is not left as such).;
							result = fillReferenceList[0];
						}
						else if (fill <= fillReferenceList.Count)
						{
							result = fillReferenceList[fill - 1];
						}
						else
						{
							result = fillReferenceList[0];
						}

						if (result.GetType() == typeof(Drawing.GradientFill))
						{
							// The fillRef colour is appended to the theme's gradient element
							// itself, changing the loaded theme in place; gradient extraction
							// reads it back as LastChild for each phClr stop.
							if (fillReference.SchemeColor != null)
							{
								result.AppendChild<Drawing.SchemeColor>(new Drawing.SchemeColor(fillReference.SchemeColor.OuterXml));
							}
							if (fillReference.RgbColorModelHex != null)
							{
								result.AppendChild<Drawing.RgbColorModelHex>((Drawing.RgbColorModelHex)fillReference.RgbColorModelHex.CloneNode(true));
							}
							m_result.GradientFillColors.AddRange(ExtractColorInformation((Drawing.GradientFill)result, false, out wasFound));
							m_result.GradientOffsets = ExtractGradientOffsets((Drawing.GradientFill)result);
						}
						else if (result.GetType() == typeof(Drawing.SolidFill))
						{
							m_result.FillColor = ExtractColorInformation((Drawing.SolidFill)result, false, out wasFound);
							// For a phClr fill, the copied placeholder keeps its modifiers, takes
							// the fillRef's scheme value and is evaluated again in a new solid
							// fill.
							if (m_useSchClr && m_styleschClr != null)
							{

								//Set schColor to val of schColor of line style list
								m_schColor.Val = m_styleschClr.Val;
								var solidFill = new Drawing.SolidFill();
								solidFill.AppendChild<Drawing.SchemeColor>(m_schColor);
								m_result.FillColor = ExtractColorInformation(solidFill, false, out wasFound);
								m_useSchClr = false;
							}
						}

						// A theme fill holding only phClr, with no fillRef scheme colour, leaves
						// wasFound false and so sets FillType None.
						m_fillFound = wasFound;
						m_result.FillType = wasFound ? Drawing.PathFillModeValues.Norm : Drawing.PathFillModeValues.None;
					}
				}
			}
		}

		/// <summary>
		/// Returns the element's layout or, for a slide, the first layout among its slide part's
		/// parts; null if none is found.
		/// </summary>
		private SlideLayout GetSlideLayout(OpenXmlElement m_xmlElement)
		{
			OpenXmlElement baseElement = OOXmlUtil.GetBaseElement(m_xmlElement);
			if (baseElement.GetType() == typeof(SlideLayout))
			{
				return (SlideLayout)baseElement;
			}
			else
			{
				Slide slide = (Slide)baseElement;
				SlideLayout layout = null;
				foreach (var pp in slide.SlidePart.Parts)
				{
					if (pp.OpenXmlPart != null && pp.OpenXmlPart.RootElement != null && pp.OpenXmlPart.RootElement.GetType() == typeof(SlideLayout))
					{
						layout = (SlideLayout)pp.OpenXmlPart.RootElement;
						break;
					}
				}
				return layout;
			}
		}

		/// <summary>
		/// Returns the master itself, or the first SlideMaster among the layout part's parts; null
		/// if none is found.
		/// </summary>
		private SlideMaster GetSlideMaster(OpenXmlElement m_xmlElement)
		{
			OpenXmlElement baseElement = OOXmlUtil.GetBaseElement(m_xmlElement);
			if (baseElement.GetType() == typeof(SlideMaster))
				return (SlideMaster)baseElement;

			SlideLayout layout = (SlideLayout)baseElement;
			SlideMaster master = null;
			foreach (var pp in layout.SlideLayoutPart.Parts)
			{
				if (pp.OpenXmlPart != null && pp.OpenXmlPart.RootElement != null && pp.OpenXmlPart.RootElement.GetType() == typeof(SlideMaster))
				{
					master = (SlideMaster)pp.OpenXmlPart.RootElement;
					break;
				}
			}
			return master;
		}

		

		/// <summary>
		/// Walks slide to layout to master; any other element kind, or a slide without a layout,
		/// yields null.
		/// </summary>
		SlideMaster GetMaster(OpenXmlElement m_xmlElement)
		{
			if(m_xmlElement ==null)
			{
				return null;
			}
			if (m_xmlElement is SlideMaster)
				return (SlideMaster)m_xmlElement;
			else if (m_xmlElement is SlideLayout)
			{
				return GetSlideMaster((SlideLayout)m_xmlElement);
			}
			else if(m_xmlElement is Slide)
			{
				SlideLayout layout = GetSlideLayout(m_xmlElement);
				if (layout == null)
					return null;
				return GetSlideMaster(layout);
			}
			return null;
		}

		/// <summary>
		/// A noFill clears the stroke flags and m_hasStroke, yet a width or solid fill in the same
		/// outline can still be recorded afterwards.
		/// </summary>
		private void ExtractOutlineInformation(Outline outline)
		{
			if (outline.Descendants<NoFill>().Count() > 0)
			{
				m_strokeWidthFound = false;
				m_strokeFound = false;
				m_hasStroke = false;
			}
			if (!m_strokeWidthFound && outline.Width != null)
			{
				m_result.StrokeWidth = DrawingUtil.EMUToPixel(long.Parse(outline.Width));
				m_strokeWidthFound = true;
			}
			if (!m_strokeFound)
			{
				// Every solid fill in the outline is evaluated, so the last one sets StrokeColor,
				// IsStroked and m_strokeFound.
				foreach (Drawing.SolidFill fill in outline.Descendants<Drawing.SolidFill>())
				{
					bool wasFound;
					m_result.StrokeColor = ExtractColorInformation(fill, false, out wasFound);
					if (m_useSchClr && m_styleschClr != null)
					{

						//Set schColor to val of schColor of line style list
						m_schColor.Val = m_styleschClr.Val;


						//Set schClr(phClr) to values of schclr from line stylelist	
						foreach (OpenXmlElement element in m_styleschClr.ChildElements)
						{
							// The style colour's children are cloned onto the placeholder copy
							// after its own children, which leaves the style element's children in
							// place.
							m_schColor.AppendChild(element.CloneNode(true));
						}
						var solidFill = new Drawing.SolidFill();
						solidFill.AppendChild<Drawing.SchemeColor>(m_schColor);
						m_result.StrokeColor = ExtractColorInformation(solidFill, false, out wasFound);
						m_useSchClr = false;
					}
					m_result.IsStroked = wasFound;
					m_strokeFound = wasFound;
				}
			}
			// Once a dash is set, later outlines such as the lnRef's leave it alone; within one
			// outline, the last prstDash with a value wins.
			if (m_result.StrokeDashArray == null)
			{
				foreach (PresetDash dash in outline.Descendants<PresetDash>())
				{
					if (dash != null && dash.Val != null)
					{
						m_result.StrokeDashArray = (PresetLineDashValues)dash.Val;
					}
				}
			}
		}

		Color ExtractColorInformation(Drawing.SolidFill color, bool useThemeColors, out bool wasFound)
		{
			return ExtractColorInformation(color.SchemeColor, color.RgbColorModelHex,
					color.RgbColorModelPercentage, color.SystemColor, out wasFound);
		}

		private Color ExtractColorInformation(Drawing.ColorType color, out bool wasFound)
		{
			return ExtractColorInformation(color.SchemeColor, color.RgbColorModelHex,
					color.RgbColorModelPercentage, color.SystemColor, out wasFound);
		}
		
		/// <summary>
		/// A phClr scheme colour only records the placeholder and returns black with wasFound false;
		/// callers must check m_useSchClr.
		/// </summary>
		Color ExtractColorInformation(SchemeColor schemeColor, RgbColorModelHex rgbColorModelHex, 
			RgbColorModelPercentage rgbColorModelPercentage, SystemColor systemColor, out bool wasFound)
		{
			// Cleared on entry, so a phClr flag from an earlier call does not carry into this one.
			m_useSchClr = false;
			Color result = Color.Black;
			wasFound = false;

			// Scheme, hex, percentage and system colours are tried in that order, and the first
			// one present decides.
			if (schemeColor != null)
			{
				if (schemeColor.Val != null && schemeColor.Val == "phClr")
				{
					m_schColor = new Drawing.SchemeColor(schemeColor.OuterXml);
					m_useSchClr = true;
					return result;
				}
				result = DrawingUtil.ParseColor("#" + new DrawingSchemeColor(schemeColor, m_schemeColorHandler).RGBColor);
				wasFound = true;
			}
			else if (rgbColorModelHex != null)
			{
				result = DrawingUtil.ParseColor("#" + new DrawingRgbColorHex(rgbColorModelHex).RGBColor);
				wasFound = true;
			}
			else if (rgbColorModelPercentage != null)
			{
				DocumentFormat.OpenXml.Drawing.Alpha alpha = rgbColorModelPercentage.GetFirstChild<DocumentFormat.OpenXml.Drawing.Alpha>();
				if (alpha != null && alpha.Val != null && !string.IsNullOrEmpty(alpha.Val))
				{
					// Percentages are in thousandths of a percent: a red of 50000 gives
					// 255*50000/100000 = 127 after integer division, and alpha is scaled the same
					// way.
					result = Color.FromArgb((255 * (int)alpha.Val) / 100000, (255 * (int)rgbColorModelPercentage.RedPortion) / 100000, (255 * (int)rgbColorModelPercentage.GreenPortion) / 100000, (255 * (int)rgbColorModelPercentage.BluePortion) / 100000);
				}
				else
				{
					result = Color.FromArgb(255, (255 * (int)rgbColorModelPercentage.RedPortion) / 100000, (255 * (int)rgbColorModelPercentage.GreenPortion) / 100000, (255 * (int)rgbColorModelPercentage.BluePortion) / 100000);
				}
				wasFound = true;
			}
			else if (systemColor != null)
			{
				// System colours fill in the colour but leave wasFound false, so the style fallback
				// may still replace it.
				result = ColorTranslator.FromHtml(string.Format("#{0}", systemColor.LastColor));
			}
			return result;
		}

		List<Color> ExtractColorInformation(Drawing.GradientFill gradient, bool useThemeColors, out bool wasFound)
		{
			m_useSchClr = false;
			List<Color> result = new List<Color>();

			wasFound = false;

			Color color = new Color();

			if (gradient.GetFirstChild<GradientStopList>() != null)
			{
				foreach (var item in gradient.GradientStopList)
				{
					GradientStop gradientStop = (GradientStop)item;
					if (gradientStop.SchemeColor != null)
					{
						if (gradientStop.SchemeColor.Val != null && gradientStop.SchemeColor.Val == "phClr")
						{
							//Placed here so that this color gets overwritten with the schmclr from linestyle list in case of shape style
							m_schColor = new Drawing.SchemeColor(gradientStop.SchemeColor.OuterXml);
							// A phClr stop takes its colour from the gradient's last child; if
							// that child is neither a scheme nor a hex colour, the stop adds no
							// colour.
							Drawing.SchemeColor schColor = gradient.LastChild as Drawing.SchemeColor;
							if (schColor != null)
							{
								DrawingSchemeColor schemeColor = new DrawingSchemeColor(schColor, m_schemeColorHandler);
								color = DrawingUtil.ParseColor("#" + schemeColor.RGBColor);
								result.Add(color);
								wasFound = true;
							}
							else if (gradient.LastChild is Drawing.RgbColorModelHex)
							{
								color = DrawingUtil.ParseColor("#" + new DrawingRgbColorHex((Drawing.RgbColorModelHex)gradient.LastChild).RGBColor);
								result.Add(color);
								wasFound = true;
							}
							m_useSchClr = true;
							continue;
						}
						color = DrawingUtil.ParseColor("#" + new DrawingSchemeColor(gradientStop.SchemeColor, m_schemeColorHandler).RGBColor);
						wasFound = true;
					}
					else if (gradientStop.RgbColorModelHex != null)
					{
						color = DrawingUtil.ParseColor("#" + new DrawingRgbColorHex(gradientStop.RgbColorModelHex).RGBColor);
						wasFound = true;
					}
					// A stop with neither a scheme nor a hex colour repeats the previous stop's
					// colour, or adds the default Color for the first stop.
					result.Add(color);
				}
			}
			else//If only 1 schemeclr element then gradient stops are not specified
			{
				// Without stops, only the first scheme colour child is used; a phClr there is
				// recorded and is also resolved like any other value.
				SchemeColor schemeColor = gradient.GetFirstChild<SchemeColor>();
				if (schemeColor != null)
				{
					if (schemeColor.Val != null && schemeColor.Val == "phClr")
					{
						m_schColor = new Drawing.SchemeColor(schemeColor.OuterXml);
						m_useSchClr = true;
					}
					color = DrawingUtil.ParseColor("#" + new DrawingSchemeColor(schemeColor, m_schemeColorHandler).RGBColor);
					wasFound = true;
				}
				// A colour is added even when there is no scheme colour, giving a one-entry list
				// with the default Color and wasFound false.
				result.Add(color);

			}

			return result;
		}

		private List<double> ExtractGradientOffsets(Drawing.GradientFill gradient)
		{
			GradientStopList stopList = gradient.GetFirstChild<GradientStopList>();
			if (stopList == null)
				return null;
			List<double> offsets = new List<double>();
			foreach(OpenXmlElement ele in stopList)
			{
				Drawing.GradientStop stop = (Drawing.GradientStop)ele;
				// Positions are in thousandths of a percent, so 50000 becomes 0.5, with one offset
				// per stop in order.
				offsets.Add(((int)stop.Position) / 100000.0);
			}
			return offsets;
		}
	}
}
