/*
 * Works out the fill colour, fill type, stroke colour, stroke width and dash style of a DOCX
 * drawing element, and returns them in a ColorParserResult. ParseColor first gathers the theme's
 * line styles and fills into two lists, resets the per-call flags, and then calls Extract. Extract
 * reads explicit outlines, no-fill elements and solid fills from the element's subtree. When a
 * stroke, stroke width or fill is still unresolved, it falls back to ExtractShapeStyle, which maps
 * the style's line and fill reference indexes into those theme lists. All colours go through
 * ExtractColorInformation, and the result and flags are instance fields shared by every method, so
 * calls on one instance must not overlap.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen
{
    /// <summary>
    /// Color Parser used by DOCX
    /// </summary>
    class DocXColorParser : ColorParser
    {
        /// <summary>
        /// Theme fill styles used by a fill reference: idx n maps to entry n-1, and out-of-range
        /// indexes map to entry 0.
        /// </summary>
        private List<OpenXmlCompositeElement> fillReferenceList;
        /// <summary>
        /// Theme line-style outlines in document order; a line reference with idx n reads entry
        /// n-1.
        /// </summary>
        private List<Outline> lnReferenceList;
        /// <summary>
        /// These found flags are set once a stroke colour, stroke width or fill colour has been
        /// resolved. Extract clears them, and the shape-style fallback only supplies what is still
        /// false.
        /// </summary>
        private bool m_strokeFound;
        private bool m_strokeWidthFound;
        private bool m_fillFound;
        /// <summary>
        /// Cleared when a noFill is met, which stops any later fill or stroke lookup for this call;
        /// ParseColor resets both to true.
        /// </summary>
        private bool m_hasFill;
        private bool m_hasStroke;
        /// <summary>
        /// Set by ExtractColorInformation when the colour is a phClr placeholder, telling the
        /// caller that the black it returned is not a real colour.
        /// </summary>
        private bool m_useSchClr;
        /// <summary>
        /// Copy of the phClr scheme colour element; its value, and for strokes its children, are
        /// taken from m_styleschClr before it is resolved again.
        /// </summary>
        private SchemeColor m_schColor;
        /// <summary>
        /// Scheme colour of the last line or fill reference read from a shape style; null until
        /// ExtractShapeStyle finds one.
        /// </summary>
        private SchemeColor m_styleschClr;
        /// <summary>
        /// Result of the current call, created fresh by ParseColor and filled in step by step by
        /// every extraction method.
        /// </summary>
        private ColorParserResult m_result;


        public DocXColorParser(ISchemeColorHandler _schemeColorHandler)
            : base(_schemeColorHandler)
        {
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
        /// The theme lists are loaded before Extract because the shape-style fallback indexes into
        /// them. The flags are reset here so a previous call's noFill or phClr state does not carry
        /// over. The ignore flag is only copied into the result; nothing below reads it.
        /// </summary>
        protected ColorParserResult ParseColor(OpenXmlElement element, bool ignoreShapeStyle)
        {
            m_result = new ColorParserResult();
            m_result.IgnoreShapeStyle = ignoreShapeStyle;
            ExtractThemeOutline(element);
            m_useSchClr = false;
            m_styleschClr = null;
            // Stroke and fill are assumed present until a noFill says otherwise.
            m_hasStroke = true;
            m_hasFill = true;
            Extract(element);
            return m_result;
        }


        /// <summary>
        /// extract color from drawing element using theme in socuments MainDocumentPart
        /// </summary>
        public void Extract(OpenXmlElement element)
        {
            // Only the found flags are reset here; m_hasFill and m_hasStroke keep the values
            // ParseColor gave them.
            m_strokeFound = false;
            m_fillFound = false;
            m_strokeWidthFound = false;

            // Every outline in the subtree is read in document order, and each value is filled
            // only while it is still missing. The first outline that yields a width or a resolved
            // colour decides that value, unless a later outline holding a noFill clears the flags
            // again.
            foreach (Outline outline in element.Descendants<Outline>())
            {
                ExtractOutlineInformation(outline);
            }

            // A noFill counts only when it sits directly under shape properties. It sets the fill
            // type to None and blocks both the solid-fill scan and the style's fill reference.
            foreach (NoFill noFill in element.Descendants<NoFill>())
            {
                if (noFill.Parent is DocumentFormat.OpenXml.Presentation.ShapeProperties || noFill.Parent is DocumentFormat.OpenXml.Drawing.ShapeProperties)
                {
                    m_result.FillType = PathFillModeValues.None;
                    m_fillFound = false;
                    m_hasFill = false;
                }
            }

            if (m_hasFill)
            {
                foreach (SolidFill fill in element.Descendants<SolidFill>())
                {
                    // Only a solid fill directly under presentation or drawing ShapeProperties counts; other
                    // solid fills, such as inside outlines, are skipped.
                    if (fill.Parent is DocumentFormat.OpenXml.Presentation.ShapeProperties || fill.Parent is DocumentFormat.OpenXml.Drawing.ShapeProperties)
                    {
                        // The fill type ends as Norm even when the colour could not be resolved
                        // and m_fillFound is false; in that case the style fallback below may
                        // overwrite both.
                        m_result.FillType = PathFillModeValues.None;
                        m_result.FillColor = ExtractColorInformation(fill, false, out m_fillFound);
                        m_result.FillType = PathFillModeValues.Norm;
                        // Only the first qualifying solid fill is used.
                        break;
                    }
                }
            }


            // The shape style is consulted only when a stroke or a fill is still possible and
            // something is still unresolved. For example, a shape with its own solid fill but an
            // outline without a width leaves m_strokeWidthFound false, so the style's line
            // reference supplies the width.
            if (m_hasStroke || m_hasFill)
            {
                if (!m_strokeFound || !m_strokeWidthFound || !m_fillFound)
                {
                    ExtractShapeStyle(element);
                }
            }
        }

        private void ExtractShapeStyle(OpenXmlElement drawingElement)
        {
            // Every ShapeStyle in the subtree is visited. For each one, the first line reference
            // is used for the stroke and the first fill reference for the fill, each only while
            // that value is still missing.
            foreach (ShapeStyle shapeStyle in drawingElement.Descendants<ShapeStyle>())
            {
                if (m_hasStroke)
                {
                    if (!m_strokeWidthFound || !m_strokeFound)
                    {
                        IEnumerable<LineReference> lineReferenceEnum = shapeStyle.Descendants<LineReference>();
                        if (lineReferenceEnum.Count() != 0)
                        {
                            LineReference lineReference = lineReferenceEnum.First<LineReference>();
                            // The idx value must parse as an integer. Because 0 has no position in
                            // the theme line list, it is reported and read as 1.
                            int index = int.Parse(lineReference.Index);
                            // This is stored before the theme outline is read, so that a phClr
                            // solid fill in that outline takes the reference's scheme colour.
                            m_styleschClr = lineReference.SchemeColor;
                            if (index == 0)
                            {
                                ErrorHandler.ReportError(new System.Exception("The drawing color may not be displayed corectly"));
                                index = 1;
                            }

                            // For example, idx 2 reads lnReferenceList[1], the second theme line
                            // style; the list must hold at least idx entries.
                            ExtractOutlineInformation(lnReferenceList[index - 1]);
                            // The width is marked as found even when the theme outline carried no
                            // width.
                            m_strokeWidthFound = true;
                        }
                    }
                }
                if (m_hasFill)
                {
                    if (!m_fillFound)
                    {
                        IEnumerable<FillReference> enumFillReference = shapeStyle.Descendants<FillReference>();
                        if (enumFillReference.Count() != 0)
                        {
                            bool flag = false;
                            FillReference fillReference = enumFillReference.First();
                            int index = int.Parse(fillReference.Index);
                            // Index Value of 0 or 1000 indicates the same fill format as the container application
                            if (index == 0 || index == 1000)
                            {
                                // The continue moves on to the next ShapeStyle, leaving the fill
                                // type and colour as they were.
                                continue;
                            }
                            // This replaces any scheme colour taken from the line reference, so
                            // phClr in the chosen fill uses the fill reference's colour.
                            m_styleschClr = fillReference.SchemeColor;

                            OpenXmlCompositeElement fill;
                            // An index above 1000 is reported as unsupported and falls back to the
                            // first theme fill, as does an index past the end of the list. For
                            // example, with three theme fills, idx 2 takes entry 1 and idx 5 takes
                            // entry 0.
                            if (index > 1000)
                            {
                                ErrorHandler.ReportError(new System.Exception("We don't support blip fill"));
                                fill = fillReferenceList[0];
                            }
                            else if (index <= fillReferenceList.Count)
                            {
                                fill = fillReferenceList[index - 1];
                            }
                            else
                            {
                                fill = fillReferenceList[0];
                            }

                            // A gradient is not rendered; a new solid fill built from the
                            // reference's own colour is resolved instead. If the reference carries
                            // neither a scheme colour nor a hex colour, the flag stays false and
                            // the fill type becomes None.
                            if (fill.GetType() == typeof(GradientFill))
                            {
                                Logger.Info("Gradient Fill not implemented");
                                SolidFill solidFill = new SolidFill();
                                if (fillReference.SchemeColor != null)
                                {
                                    solidFill.AppendChild<SchemeColor>(new SchemeColor(fillReference.SchemeColor.OuterXml));
                                }
                                if (fillReference.RgbColorModelHex != null)
                                {
                                    // The hex colour XML is copied into an RGB colour element, so
                                    // it is read by the RGB branch of ExtractColorInformation.
                                    solidFill.AppendChild<RgbColorModelHex>(new RgbColorModelHex(fillReference.RgbColorModelHex.OuterXml));
                                }
                                m_result.FillColor = ExtractColorInformation(solidFill, false, out flag);
                            }
                            else if (fill.GetType() == typeof(SolidFill))
                            {
                                m_result.FillColor = ExtractColorInformation((fill as SolidFill), false, out flag);
                                if (m_useSchClr) // meaning not able to extract color because sch color is phClr
                                {
                                    SolidFill solidFill = new SolidFill();
                                    // The phClr copy takes the reference's scheme value; if the
                                    // reference has only a hex colour, that is used instead, and
                                    // with neither the colour stays unresolved. Only the value is
                                    // replaced here, so any modifiers already on the theme's phClr
                                    // element remain and the reference's modifiers are not added.
                                    if (m_styleschClr != null)
                                    {
                                        m_schColor.Val = m_styleschClr.Val;
                                        solidFill.AppendChild<SchemeColor>(m_schColor);
                                    }
                                    else if (fillReference.RgbColorModelHex != null)
                                    {
                                        solidFill.AppendChild<RgbColorModelHex>(new RgbColorModelHex(fillReference.RgbColorModelHex.OuterXml));
                                    }
                                    m_result.FillColor = ExtractColorInformation(solidFill, false, out flag);
                                    m_useSchClr = false;
                                }
                            }
                            // The fill counts as found only when a colour was resolved, so a later
                            // ShapeStyle can still try when this one fails.
                            m_fillFound = flag;
                            if (flag)
                            {
                                m_result.FillType = PathFillModeValues.Norm;
                            }
                            else
                            {
                                m_result.FillType = PathFillModeValues.None;
                            }

                        }
                    }
                }
            }
        }

        private void ExtractThemeOutline(OpenXmlElement element)
        {
            // Uses the theme of the main document part that holds the element; without a theme,
            // both lists are left as they are.
            var themePart = OOXmlUtil.GetMainDocumentPart(element).ThemePart;
            if (themePart == null)
            {
                return;
            }
            foreach (var lineStyleList in themePart.RootElement.Descendants<LineStyleList>())
            {
                foreach (Outline lnInLineStyleList in lineStyleList.Descendants<Outline>())
                {
                    lnReferenceList.Add(lnInLineStyleList);
                }
            }
            foreach (FillStyleList fillStyleList in themePart.RootElement.Descendants<FillStyleList>())
            {
                // For each list, all of its solid fills are added before its gradient fills, so
                // positions follow fill type first and theme order second. For example, a list
                // holding a gradient, a solid and a solid puts the two solid fills at entries 0
                // and 1 and the gradient at entry 2.
                foreach (SolidFill solidFill in fillStyleList.Descendants<SolidFill>())
                {
                    fillReferenceList.Add(solidFill);
                }
                foreach (GradientFill gradientFill in fillStyleList.Descendants<GradientFill>())
                {
                    fillReferenceList.Add(gradientFill);
                }
            }
        }

        private void ExtractOutlineInformation(Outline outline)
        {

            // A noFill in the outline clears the found flags and turns the stroke off, so the
            // style's line reference is skipped for this element; a width on this same outline is
            // still read below.
            if (outline.Descendants<NoFill>().Count() > 0)
            {
                m_strokeWidthFound = false;
                m_strokeFound = false;
                m_hasStroke = false;
            }


            if (!m_strokeWidthFound && outline.Width != null)
            {
                // The width is in EMUs and must parse as a long; it is converted to pixels.
                m_result.StrokeWidth = DrawingUtil.EMUToPixel(long.Parse(outline.Width));
                m_strokeWidthFound = true;
            }


            if (!m_strokeFound)
            {
                // Each solid fill in the outline is resolved in turn, so the last one decides the
                // stroke colour and IsStroked.
                foreach (var solidfill in outline.Descendants<SolidFill>())
                {
                    bool flag;
                    m_result.StrokeColor = ExtractColorInformation(solidfill, false, out flag);
                    if (m_useSchClr && m_styleschClr != null) // meaning not able to extract color because sch color is phClr
                    {
                        // A phClr placeholder takes its value and modifiers from the style's
                        // scheme colour, when a line reference has set one.
                        m_schColor.Val = m_styleschClr.Val;
                        // The style colour's modifier children are cloned onto the copy, after any
                        // modifiers the phClr element already had.
                        foreach (OpenXmlElement element in m_styleschClr.ChildElements)
                        {
                            m_schColor.AppendChild<OpenXmlElement>(element.Clone() as OpenXmlElement);
                        }
                        SolidFill solidFill = new SolidFill();
                        solidFill.AppendChild<SchemeColor>(m_schColor);
                        m_result.StrokeColor = ExtractColorInformation(solidFill, false, out flag);
                        m_useSchClr = false;
                    }
                    m_result.IsStroked = flag;
                    m_strokeFound = flag;
                }
            }

            // The first outline in Extract's order that holds a preset dash sets the dash style;
            // within that outline, the last prstDash wins.
            if (!m_result.StrokeDashArray.HasValue)
            {
                foreach (var dash in outline.Descendants<PresetDash>())
                {
                    if (dash != null)
                    {
                        m_result.StrokeDashArray = dash.Val.Value;
                    }
                }
            }
        }


        /// <summary>
        /// Returns black with the flag false unless a scheme or hex colour is resolved. m_useSchClr
        /// is cleared on entry, so a caller must read it straight after the call.
        /// </summary>
        private System.Drawing.Color ExtractColorInformation(SolidFill color, bool useThemeColors, out bool flag)
        {
            m_useSchClr = false;
            var retColor = System.Drawing.Color.Black;
            flag = false;
            if (color.SchemeColor != null)
            { // not able to implement, value not defined
                // A phClr placeholder has no value of its own. The element is copied into
                // m_schColor and black is returned with the flag false, so the caller can
                // substitute a style colour.
                if (color.SchemeColor.Val != null && color.SchemeColor.Val == "phClr")
                {
                    m_schColor = new SchemeColor(color.SchemeColor.OuterXml);
                    m_useSchClr = true;
                    return retColor;
                }
                // Any other scheme value is resolved through the scheme colour handler to a hex
                // string, which is then parsed with a '#' prefix.
                string scheme = new DrawingSchemeColor(color.SchemeColor, m_schemeColorHandler).RGBColor;
                retColor = DrawingUtil.ParseColor("#" + scheme);
                flag = true;
            }
            else if (color.RgbColorModelHex != null)
            {
                // A hex colour is parsed in the same way, by adding the '#' prefix.
                retColor = DrawingUtil.ParseColor("#" + color.RgbColorModelHex.Val);
                flag = true;
            }
            return retColor;
        }
    }
}
