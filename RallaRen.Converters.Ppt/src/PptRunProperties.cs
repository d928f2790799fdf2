/*
 * Holds the character formatting of one text run and writes it as XML attributes; RgbColor turns
 * packed 32-bit colors into hex strings for it. UpdateProperties is called with CharacterRun
 * records and overwrites only the values each record carries, so several calls layer formatting,
 * with later records taking precedence. Write resolves the font index against the document's font
 * list, scales the size to pixels and resolves scheme colors through the slide's master color
 * scheme. It requires the object to sit under a PptSlide, and a PptParagraphObject must be its
 * grandparent when a background scheme color is written.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

namespace RallaRen
{
    /// <summary>
    /// store and write properties for run
    /// </summary>
    internal class PptRunProperties : PptObject
    {
        /// <summary>
        /// Font Size
        /// </summary>
        private int m_fontSize = 20;

        /// <summary>
        /// Bold or not
        /// </summary>
        private bool m_bold;

        /// <summary>
        /// Italic or not
        /// </summary>
        private bool m_italic;

        /// <summary>
        /// Underline or not
        /// </summary>
        private bool m_underline;

        /// <summary>
        /// Color of the text
        /// </summary>
        private GrColorAtom m_color;

        /// <summary>
        /// Index in the list of Fonts
        /// </summary>
        private short m_asciiFontIdx = -1;

        /// <summary>
        /// Index in the list of Fonts
        /// </summary>
        private short m_feoFontIdx = -1;

        /// <summary>
        /// Index in the list of Fonts
        /// </summary>
        private short m_ansiFontIdx = -1;

        /// <summary>
        /// Index in the list of Fonts
        /// </summary>
        private short m_simbolFontIdx = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        public PptRunProperties()
        {
        }

        /// <summary>
        /// modify properties
        /// </summary>
        /// <param name="characterRun">character run</param>
        /// <param name="setColor">is it necessary to set color</param>
        public void UpdateProperties(CharacterRun characterRun, bool setColor)
        {
            // A null run leaves every property as it was, so callers can pass an optional run
            // without checking first.
            if (characterRun == null)
            {
                return;
            }

            // Each font slot is replaced only when the run flags it as present; an absent slot
            // keeps its previous index, which starts at -1 meaning unset.
            if (characterRun.HasAnsiFont)             {                 m_ansiFontIdx = characterRun.AnsiFontIdx;             }             if (characterRun.HasAsciiFont)             {                 m_asciiFontIdx = characterRun.AsciiFontIdx;             }             if (characterRun.HasFeoFont)             {                 m_feoFontIdx = characterRun.FeoFontIdx;             }             if (characterRun.HasSymbolFont)             {                 m_simbolFontIdx = characterRun.SymbolFontIdx;             }

            // Bold, italic and underline are taken together: a run that has a style overwrites all
            // three, including the ones it turns off.
            if (characterRun.HasStyle)
            {
                m_bold = characterRun.IsBold;
                m_italic = characterRun.isItalic;
                m_underline = characterRun.isUnderline;
            }

            // The size stays at its starting value of 20 points until some run provides one.
            if (characterRun.HasSize)
            {
                m_fontSize = characterRun.Size;
            }

            // Passing setColor false keeps the earlier color even when the run has one; the
            // one-argument overload always passes true.
            if (setColor && characterRun.HasColor)
            {
                m_color = characterRun.Color;
            }
        }

        /// <summary>
        /// modify properties
        /// </summary>
        /// <param name="characterRun">character run</param>
        public void UpdateProperties(CharacterRun characterRun)
        {
            UpdateProperties(characterRun, true);
        }

        /// <summary>
        /// parse
        /// </summary>
        public override void Parse()
        {
        }

        /// <summary>
        /// write the properties to xml file
        /// </summary>
        /// <param name="xmlWriter">XML writer</param>
        public override void Write(XmlWriter xmlWriter)
        {
            // The first index among ascii, ansi, far-east and symbol that lies in 0..count-1 of
            // the document font list wins, and if none does, no font attribute is written. For
            // example, with three fonts and indexes ascii -1 and ansi 2, the ansi entry at 2 is
            // used.
            FontEntityAtom fontEntityAtom = null;
            PptSlide pptSlide = GetParent<PptSlide>();
            List<CharacterRun> layoutPlaceholderCharacterRunList = pptSlide.PptDocument.Environment.TextMasterStyleAtom.CharacterRunList;
            if (m_asciiFontIdx < pptSlide.PptDocument.Environment.FontCollection.FontList.Count && m_asciiFontIdx >= 0)
            {
                fontEntityAtom = pptSlide.PptDocument.Environment.FontCollection.FontList[m_asciiFontIdx];
            }
            else if (m_ansiFontIdx < pptSlide.PptDocument.Environment.FontCollection.FontList.Count && m_ansiFontIdx >= 0)
            {
                fontEntityAtom = pptSlide.PptDocument.Environment.FontCollection.FontList[m_ansiFontIdx];
            }
            else if (m_feoFontIdx < pptSlide.PptDocument.Environment.FontCollection.FontList.Count && m_feoFontIdx >= 0)
            {
                fontEntityAtom = pptSlide.PptDocument.Environment.FontCollection.FontList[m_feoFontIdx];
            }
            else if (m_simbolFontIdx < pptSlide.PptDocument.Environment.FontCollection.FontList.Count && m_simbolFontIdx >= 0)
            {
                fontEntityAtom = pptSlide.PptDocument.Environment.FontCollection.FontList[m_simbolFontIdx];
            }          

            if(fontEntityAtom != null)
            {
                xmlWriter.WriteAttributeString("font", fontEntityAtom.FontName);
            }           

            // Size is held in points and converted with PtToPx; the invariant culture keeps a
            // period as decimal separator whatever the thread culture. A size of zero or less is
            // left out.
            if (m_fontSize > 0)
            {
                xmlWriter.WriteAttributeString("font-size", (m_fontSize * PptDocument.PtToPx).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (m_color != null)
            {
                if (m_color.IsRGBColor)
                {
                    xmlWriter.WriteAttributeString("color", m_color.RGBColor);
                }                

                // Scheme colors are looked up at the stored index plus one in the master color
                // scheme; for example, a stored index 1 asks ColorFromIdx for entry 2.
                if (m_color.IsIndexedColor)
                {
                    /* color index is 1 less than official definition in Word (MsoThemeColorIndex) */
                    uint mappedColor = pptSlide.MasterSlideHandler.MasterColorScheme.ColorFromIdx((byte)(m_color.SchemeColorIdx + 1));

                    // Index 0 names the background color. When the slide has its own background
                    // and the mapped color matches it, the entry at index plus two is used, so the
                    // text does not take the background's own color. The match compares lowercase
                    // six-digit hex, with white assumed if no background string is found.
                    if (m_color.SchemeColorIdx == 0 /*background*/)
                    {
                        string backgroundColor = (Parent.Parent as PptParagraphObject).ParagraphProperties.GetSlideBackground(pptSlide.MasterSlideHandler.MasterSlide);

                        if (string.IsNullOrEmpty(backgroundColor))
                        {
                            backgroundColor = "ffffff";
                        }

                        RgbColor color = new RgbColor(mappedColor, true);
                        RGBColor color1 = new RGBColor(backgroundColor);
                        if (!pptSlide.SlideReference.SlideAtomRecord.FollowMasterBackground
                            && color.GetRgbSixDigit.ToLower() == color1.HexCode6Digits.ToLower())
                        {
                            mappedColor = pptSlide.MasterSlideHandler.MasterColorScheme.ColorFromIdx((byte)(m_color.SchemeColorIdx + 2));
                        }
                    }

                    // The mapped scheme value has red in its lowest byte; an empty hex string
                    // suppresses the attribute.
                    RgbColor rgbValue = new RgbColor(mappedColor, true);

                    if (!string.IsNullOrEmpty(rgbValue.GetRgbSixDigit))
                    {
                        xmlWriter.WriteAttributeString("color", rgbValue.GetRgbSixDigit);
                    }
                }
            }

            // Style and weight are always written, with normal when the flag is off, while
            // underline appears only when set and then as the boolean text True.
            xmlWriter.WriteAttributeString("font-style", m_italic? "italic": "normal");
            xmlWriter.WriteAttributeString("font-weight", m_bold? "bold": "normal");
            //UnderLine
            if (m_underline)
            {
                xmlWriter.WriteAttributeString("underline", m_underline.ToString());
            }
        }

        /// <summary>
        /// Font Size
        /// </summary>
        public double FontSize
        {
            get
            {
                // Uses the same pixel conversion as the font-size attribute, so callers measuring
                // text get the value that Write emits.
                return m_fontSize * PptDocument.PtToPx;
            }
        }

        /// <summary>
        /// Color
        /// </summary>
        public GrColorAtom Color
        {
            get
            {
                return m_color;
            }
        }
    }

    /// <summary>
    /// store color and write color XML
    /// </summary>
    internal class RgbColor
    {
        /// <summary>
        /// color red
        /// </summary>
        private byte redByte;

        /// <summary>
        /// color green
        /// </summary>
        private byte greenByte;

        /// <summary>
        /// color blue
        /// </summary>
        private byte blueByte;

        /// <summary>
        /// color alpha
        /// </summary>
        private byte alphaByte;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="colorValue">color value</param>
        /// <param name="redByteFirst">whether the lowest byte holds red</param>
        public RgbColor(uint colorValue, bool redByteFirst)
        {
            // BitConverter.GetBytes returns the bytes in machine order; on little-endian platforms
            // bytes[0] is the lowest byte.
            byte[] bytes = BitConverter.GetBytes(colorValue);

            // With redByteFirst the value is read as 0xAABBGGRR, otherwise as 0xAARRGGBB; alpha is
            // the top byte either way. For 0x00336699, true gives red 0x99 and blue 0x33, and
            // false gives the reverse.
            if(redByteFirst)
            {
                redByte = bytes[0];
                greenByte = bytes[1];
                blueByte = bytes[2];
                alphaByte = bytes[3];
            }
            else
            {
                redByte = bytes[2];
                greenByte = bytes[1];
                blueByte = bytes[0];
                alphaByte = bytes[3];
            }
        }

        /// <summary>
        /// get six digit color presentation
        /// </summary>
        public string GetRgbSixDigit
        {
            get
            {
                string result = string.Empty;

                // Each byte is padded to two lowercase hex digits, so red 0x0A, green 0xFF and
                // blue 0x00 give 0aff00, and the result is always six characters.
                result = result + (redByte.ToString("x").Length == 1 ? "0" + redByte.ToString("x") : redByte.ToString("x"));
                result = result + (greenByte.ToString("x").Length == 1 ? "0" + greenByte.ToString("x") : greenByte.ToString("x"));
                result = result + (blueByte.ToString("x").Length == 1 ? "0" + blueByte.ToString("x") : blueByte.ToString("x"));

                return result;
            }
        }

        /// <summary>
        /// get eight digit color presentation
        /// </summary>
        public string GetRgbEightDigit
        {
            get
            {
                // Alpha comes first, giving AARRGGBB order, for example ff0aff00.
                return (alphaByte.ToString("x").Length == 1 ? "0" + alphaByte.ToString("x") : alphaByte.ToString("x")) + GetRgbSixDigit;
            }
        }
    }
}
