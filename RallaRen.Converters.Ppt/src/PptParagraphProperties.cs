/*
 * Accumulates a paragraph's formatting from successive sources and writes it as attributes of the
 * paragraph element. Callers apply master style runs, ruler settings and ParagraphRun9 data
 * through the UpdateProperties overloads. Each ParagraphRun only overwrites the fields it flags,
 * so later calls refine earlier ones. Write then turns the stored margins, indent, spacing and
 * alignment into pixel or multiplier values, using the parent text box's shape style and the
 * paragraph's position within it, and finishes with WriteBullet for non-empty paragraphs. Bullet
 * colour, font and size are resolved against the master's colour scheme, the environment's font
 * list and the largest run font size in the paragraph.
 */
using System;
using System.Xml;
using RallaRen.OfficeBinaryRecords;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    class PptParagraphProperties : PptObject
    {
        /// <summary>
        /// Indent level that selects which ruler slot UpdateProperties(TextRulerAtom) reads; set it
        /// through Level before applying a ruler.
        /// </summary>
        int m_level;

        Alignment m_alignment = new Alignment();

        int m_indent;
        int m_leftMargin;
        int m_rightMargin;
        int m_topMargin;
        int m_bottomMargin;
        int m_spacingLine;

        /// <summary>
        /// True for a plain bullet character; when m_hasAutonumberedBullet is also set, numbering
        /// takes precedence in WriteBullet.
        /// </summary>
        bool m_hasBullet;
        bool m_hasBulletTypeface;
        bool m_hasBulletColor;
        bool m_hasBulletSize;

        UInt16 m_bulletTypeface;
        UInt16 m_bulletChar;
        Int16 m_bulletSize;
        GrColorAtom m_bulletColor;
        
        //     ParagraphRun9
        bool m_hasAutonumberedBullet;
        uint m_autonumberedSchemeFlag;

        bool m_rtl;

        public PptParagraphProperties()
        {

        }

        /// <summary>
        /// Only fields whose Has flag is set are copied, so applying runs in level order keeps
        /// earlier values wherever a later run is silent. A null run changes nothing.
        /// </summary>
        public void UpdateProperties(ParagraphRun paragraphRun)
        {
            if (paragraphRun == null)
            {
                return;
            }
            
            if (paragraphRun.HasTextDirection == true)
            {
                // A TextDirection of 1 means right-to-left; any other value resets the paragraph
                // to left-to-right.
                m_rtl = paragraphRun.TextDirection == 1;
            }

            if (paragraphRun.HasIndent == true)
            {
                m_indent = paragraphRun.Indent;
            }

            if (paragraphRun.HasLeftMargin == true)
            {
                m_leftMargin = paragraphRun.LeftMargin;
            }

            if (paragraphRun.HasSpaceBefore == true)
            { 
                m_topMargin = paragraphRun.SpaceBefore;
            }

            if (paragraphRun.HasSpaceAfter == true)
            {
                m_bottomMargin = paragraphRun.SpaceAfter;
            }

            if (paragraphRun.HasAlignment == true)
            {

                // The run's alignment value is reinterpreted as the Alignment enum through its
                // integer value.
                m_alignment = (Alignment)((int)paragraphRun.Alignment);
            }

            if (paragraphRun.HasLineSpacing == true)
            {
                m_spacingLine = paragraphRun.LineSpacing;
            }

            // The bullet flags decide whether a bullet is present outright, so a later run can
            // switch an inherited bullet off. Colour, size and typeface can only be switched on
            // here, never off.
            if (paragraphRun.HasBulletFlags == true)
            {
                if (paragraphRun.IsBulletCharPresent == true)
                {
                    m_hasBullet = true;
                }
                else
                {
                    m_hasBullet = false;
                }

                 if (paragraphRun.HasBulletColor == true)
                 {
                     m_hasBulletColor = true;
                     m_bulletColor = paragraphRun.BulletColor;
                 }
                 if (paragraphRun.HasBulletSize == true)
                 {
                     m_hasBulletSize = true;
                     m_bulletSize = paragraphRun.BulletSize;
                 }
                 if (paragraphRun.HasBulletTypeface == true)
                 {
                     m_hasBulletTypeface = true;
                     m_bulletTypeface = paragraphRun.BulletTypefaceIdx;
                 }
            }

             // The bullet character is taken independently of the bullet flags.
             if (paragraphRun.HasBulletChar == true)
            {
                m_bulletChar = paragraphRun.BulletChar;
            }
        }

        /// <summary>
        /// Overwrites both numbering fields unconditionally, so the last ParagraphRun9 applied
        /// decides whether the paragraph is numbered.
        /// </summary>
        public void UpdateProperties(ParagraphRun9 paragraphRun9)
        {
            this.m_hasAutonumberedBullet = paragraphRun9.HasAutonumbering;
            this.m_autonumberedSchemeFlag = paragraphRun9.AutonumberingScheme; 
        }

        /// <summary>
        /// Copies the indent and left margin for the current m_level from the ruler, each only when
        /// its flag is set. Levels outside 0 to 4 leave both unchanged, and the values are
        /// truncated to 16 bits.
        /// </summary>
        public void UpdateProperties(TextRulerAtom textRuler)
        {
            if (textRuler == null)
            {
                return;
            }

            switch (m_level)
            {
                case 0:
                    if (textRuler.fIndent1 == true)
                    {
                        m_indent = (Int16)textRuler.indent1;
                    }
                    if (textRuler.fLeftMargin1 == true)
                    {
                        m_leftMargin = (Int16)textRuler.leftMargin1;
                    }
                    break;
                case 1:
                    if (textRuler.fIndent2 == true)
                    {
                        m_indent = (Int16)textRuler.indent2;
                    }
                    if (textRuler.fLeftMargin2 == true)
                    {
                        m_leftMargin = (Int16)textRuler.leftMargin2;
                    }
                    break;
                case 2:
                    if (textRuler.fIndent3 == true)
                    {
                        m_indent = (Int16)textRuler.indent3;
                    }
                    if (textRuler.fLeftMargin3 == true)
                    {
                        m_leftMargin = (Int16)textRuler.leftMargin3;
                    }
                    break;
                case 3:
                    if (textRuler.fIndent4 == true)
                    {
                        m_indent = (Int16)textRuler.indent4;
                    }
                    if (textRuler.fLeftMargin4 == true)
                    {
                        m_leftMargin = (Int16)textRuler.leftMargin4;
                    }
                    break;
                case 4:
                    if (textRuler.fIndent5 == true)
                    {
                        m_indent = (Int16)textRuler.indent5;
                    }
                    if (textRuler.fLeftMargin5 == true)
                    {
                        m_leftMargin = (Int16)textRuler.leftMargin5;
                    }
                    break;
            }
        }

        public override void Parse()
        {
        }

        /// <summary>
        /// Writes attributes onto an element the caller has already started, so it must run before
        /// any child content. Stored lengths are divided by 8 with integer division and then scaled
        /// by PtToPx. Example: indent 0 and left margin 288 give first-line-indent (-288/8)*1.33 =
        /// -47.88, and margin-left 36*1.33 = 47.88 plus the text box's left margin, which produces
        /// a hanging first line.
        /// </summary>
        public override void Write(XmlWriter xmlWriter)
        {
            if (m_rtl == true)
            {
                xmlWriter.WriteAttributeString("bidi", "true");
            }

            // Wrapping comes from the parent text box, not from the paragraph runs.
            if (this.GetParent<PptTextBoxObject>().ShapeStyle.WrapText == false)
            {
                xmlWriter.WriteAttributeString("wrap", "false");
            }

            // alignment
            if (m_alignment != Alignment.Unknown)
            {
                // The enum member name is written lowercased; Unknown writes no attribute.
                xmlWriter.WriteAttributeString("text-align", m_alignment.ToString().ToLower());
            }

            // indent
            xmlWriter.WriteAttributeString("first-line-indent", (((m_indent - m_leftMargin) / 8) * PptDocument.PtToPx).ToString());

            // left margin
            xmlWriter.WriteAttributeString("margin-left", (((m_leftMargin / 8) * PptDocument.PtToPx) + this.GetParent<PptTextBoxObject>().ShapeStyle.LeftMargin).ToString());

            // right margin
            xmlWriter.WriteAttributeString("margin-right", (((m_rightMargin / 8) * PptDocument.PtToPx) + this.GetParent<PptTextBoxObject>().ShapeStyle.RightMargin).ToString());

            // Zero line spacing writes nothing. A negative value is an exact height, converted
            // like the margins. A positive value is a percentage: 120 gives multiply 1.2.
            if (m_spacingLine != 0)
            {
                if (m_spacingLine < 0)
                {
                    xmlWriter.WriteAttributeString("line-spacing-rule", "exact");
                    xmlWriter.WriteAttributeString("line-spacing", (((-m_spacingLine) / 8) * PptDocument.PtToPx).ToString());
                }
                else
                {
                    xmlWriter.WriteAttributeString("line-spacing-rule", "multiply");
                    xmlWriter.WriteAttributeString("line-spacing", ((Double)m_spacingLine / 100.0).ToString());
                }
            }

            //Top margin
            if (this.GetParent<PptParagraphObject>().OrderNumber == 1)
            {
                //Set the Margin for the first paragraph only of the textbox content 
                //This Lead the text to be aligned in the middle of the Textbox.
                xmlWriter.WriteAttributeString("margin-top", this.GetParent<PptTextBoxObject>().ShapeStyle.TopMargin.ToString());
            }
            else
            {
                // Only paragraphs after the first use their own space-before. A negative value is
                // absolute and converted like the margins; a positive value is a percentage of the
                // largest run font size, so 20 with a maximum of 24 gives 4.8.
                if (m_topMargin < 0)
                {
                    xmlWriter.WriteAttributeString("margin-top", (((-m_topMargin) / 8) * PptDocument.PtToPx).ToString());
                }
                else
                {
                    xmlWriter.WriteAttributeString("margin-top", (((Double)m_topMargin / 100.0) * GetMaxFontSize()).ToString());
                }
            }

            //Bottom margin
            if (this.GetParent<PptParagraphObject>().OrderNumber == this.GetParent<PptTextBoxObject>().ParagraphCount)
            {
                //Set the Margin for the last paragraph only of the textbox content 
                //This Lead the text to be aligned in the middle of the Textbox.
                xmlWriter.WriteAttributeString("margin-bottom", this.GetParent<PptTextBoxObject>().ShapeStyle.BottomMargin.ToString());
            }
            else
            {
                // Same rule for space-after on every paragraph except the last in the text box,
                // whose bottom margin comes from the shape style.
                if (m_bottomMargin < 0)
                {
                    xmlWriter.WriteAttributeString("margin-bottom", (((-m_bottomMargin) / 8) * PptDocument.PtToPx).ToString());
                }
                else
                {
                    xmlWriter.WriteAttributeString("margin-bottom", (((Double)m_bottomMargin / 100.0) * GetMaxFontSize()).ToString());
                }
            }

            // Empty paragraphs get no bullet or numbering attributes.
            if (this.GetParent<PptParagraphObject>().IsEmptyParagraph() == false)
            {
                WriteBullet(xmlWriter);
            }
        }

        /// <summary>
        /// Adds list attributes to the current element, then a bullet child holding a text element.
        /// Numbering outranks a plain bullet and always uses the Arabic-period format starting at
        /// 1. The method writes nothing when the paragraph has neither.
        /// </summary>
        public void WriteBullet(XmlWriter xmlWriter)
        {
            if (m_hasBullet == false && m_hasAutonumberedBullet == false)
            {
                return;
            }
            
            if (m_hasAutonumberedBullet == true)
            {
                //write the document list type (numbered or bulleted)
                xmlWriter.WriteAttributeString("list-type", "numbered");
                xmlWriter.WriteAttributeString("list-format", "ArabicPeriod");
                xmlWriter.WriteAttributeString("list-start-number", "1");
            }
            else
            {
                xmlWriter.WriteAttributeString("list-type", "bulleted");
            }

            //write bullet codepoint
            xmlWriter.WriteStartElement("bullet");


            // Trac147031 OfficeProcessor - Bullets and number lists within textboxes lack spacing.
            // Added xml:space="preserve" to the text so that if the <text> element contains
            // unspecified value an attribute called xml:space with a value of preserve will be written
            // This attribute ensures that any space before or after the content will be preserved if whites space is a character
            xmlWriter.WriteStartElement("text");
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");

            PptSlide slide = this.GetParent<PptSlide>();
            
            if (m_hasBulletColor == true)
            {
                // Indexed colours at scheme index 8 or above are replaced by the colour of the
                // paragraph's first run.
                if (m_bulletColor.IsIndexedColor && m_bulletColor.SchemeColorIdx >= 8)
                {
                    m_bulletColor = GetFirstCharColor();
                }
                
                if (m_bulletColor.IsRGBColor == true)
                {
                    xmlWriter.WriteAttributeString("color", m_bulletColor.RGBColor);
                }
                if (m_bulletColor.IsIndexedColor == true)
                {
                    // The scheme index is shifted by one before lookup. It is shifted by two when
                    // index 0 is requested and the text box either has no readable fill colour or
                    // has the same fill as a solid slide background. Example: index 0 on an
                    // unfilled box looks up scheme entry 2; index 3 looks up entry 4.
                    int addOne = 1;

                    string backgroundFillColor = GetSlideBackground(slide.SlideReference);
                    string shape0FillColor = string.Empty;
                    FillStyleProperties fill = this.GetParent<PptTextBoxObject>().ShapeStyle.FillStyleProperties;
                    // The fill is only inspected when the shape is filled or does not state the
                    // filled flag; a failure while reading it is logged and treated as no fill.
                    if (fill.UseFFilled == false || fill.FFilled == true)
                    {
                        try
                        {
                            if (this.GetParent<PptTextBoxObject>().ShapeStyle.Fill != null)
                            {
                                shape0FillColor = Util.GetRgb(this.GetParent<PptTextBoxObject>().ShapeStyle.Fill.FillValue, this.GetParent<PptSlide>().SlideReference);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn(ex.Message);
                        }
                    }

                    if (shape0FillColor == string.Empty &&
                        m_bulletColor.SchemeColorIdx == 0)
                    {
                        addOne = 2;
                    }
                    else if (shape0FillColor == backgroundFillColor &&
                        m_bulletColor.SchemeColorIdx == 0)
                    {
                        addOne = 2;
                    }

                    // The colour comes from the master's scheme through MasterSlideHandler; an
                    // empty result writes no attribute.
                    RgbColor color = new RgbColor(slide.MasterSlideHandler.MasterColorScheme.ColorFromIdx((byte)(m_bulletColor.SchemeColorIdx+addOne)), true);
                    if (!string.IsNullOrEmpty(color.GetRgbSixDigit))
                        xmlWriter.WriteAttributeString("color", color.GetRgbSixDigit);
                }
            }
             
            if (m_hasBulletTypeface == true)
            {
                FontEntityAtom fontEntity = null;
                // The typeface is an index into the environment's font list; an out-of-range index
                // writes no font.
                if (m_bulletTypeface < (slide.PptDocument.Environment.FontCollection).FontList.Count && m_bulletTypeface >= 0)
                {
                    fontEntity = (slide.PptDocument.Environment.FontCollection).FontList[m_bulletTypeface];
                }
                if (fontEntity != null)
                {
                    xmlWriter.WriteAttributeString("font", fontEntity.FontName);
                }
            }

            if (m_hasBulletSize == true)
            {
                // Bullet size is a percentage of the largest run font size, with the sign ignored:
                // 75 or -75 with a maximum of 24 gives 18.
                xmlWriter.WriteAttributeString("font-size", (((Math.Abs(((Double)m_bulletSize))) / 100) * GetMaxFontSize()).ToString());
            }

            if (m_hasBullet == true && m_hasAutonumberedBullet == false)
            {
                // A zero character falls back to U+2022, the bullet sign; numbered lists leave the
                // text empty.
                xmlWriter.WriteString(((char)(m_bulletChar == 0 ? 0x2022 : m_bulletChar)).ToString());
            }

            // Closes the text element, then the bullet element.
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Returns the slide background's RGB string only for a solid fill; a missing background
        /// shape, no fill or any other fill type gives an empty string. WriteBullet compares this
        /// value with the text box fill.
        /// </summary>
        public string GetSlideBackground(SlideRecord slide)
        {
            string Background = string.Empty;
            ShapeContainer backgroundShape = slide.BackgroundShape;
            if (backgroundShape == null)
            {
                return string.Empty;
            }
            ShapeFill shapeFill = null;
            shapeFill = new ShapeFill(backgroundShape.GetChild<ShapeProperties>());
            if (shapeFill != null && shapeFill.FillType == FillType.NoFill)
            {
                return string.Empty;
            }
            if (shapeFill.FillType == FillType.SolidFill)
            {
                return Util.GetRgb(shapeFill.FillValue, slide);
            }
            return Background;
        }
        
        public int Level
        {
            get { return m_level; }
            set { m_level = value; }
        }

        /// <summary>
        /// Returns the largest FontSize among the paragraph's runs, or 13 when there is no parent
        /// paragraph, no runs or only zero sizes.
        /// </summary>
        private double GetMaxFontSize()
        {
            PptParagraphObject parent = this.GetParent<PptParagraphObject>();
            double fontSize = 0;
            if (parent != null)
            {
                foreach (PptRunObject run in parent.RunChildren)
                {
                    if (run.PptRunProperties.FontSize > fontSize)
                    {
                        fontSize = run.PptRunProperties.FontSize;
                    }
                }
            }

            return fontSize == 0 ? 13 : fontSize;
        }

        /// <summary>
        /// Returns the colour of the first run in the paragraph, or null when there is no parent
        /// paragraph or it has no runs.
        /// </summary>
        private GrColorAtom GetFirstCharColor()
        {
            PptParagraphObject parent = this.GetParent<PptParagraphObject>();
            if (parent != null)
            {
                foreach (PptRunObject run in parent.RunChildren)
                {
                    return run.PptRunProperties.Color;
                }
            }

            return null;
        }
    }
}
