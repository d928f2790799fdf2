/*
 * Turns font properties read from an element into a System.Drawing font for measuring and drawing.
 * LayoutFontData reads the family, size, weight, style and letter spacing once and builds a text
 * key from them. LayoutFont.CreateFrom passes the family through FontResource, which may
 * substitute a mapped or default font, and builds the Font with the converted and adjusted size.
 * The substitute's horizontal scale and the letter spacing are kept next to the Font.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace RallaRen.LayoutEngine
{
    public class LayoutFont
    {
        public Font Font { get; private set; }
        public float ScaleX { get; private set; }
        public float LetterSpacing { get; private set; }

        internal LayoutFont(Font font, float scaleX, float letterSpacing)
        {
            Font = font;
            ScaleX = scaleX;
            LetterSpacing = letterSpacing;
        }

        internal static LayoutFont CreateFrom(LayoutFontData lfData, PreviewGeneration.Common.IFontResolver fontResolver)
        {
            FontStyle style;
            style = FontStyle.Regular;

            // Bold and italic come from the resolved FontResource, which can add them from a
            // mapping, rather than from lfData directly.
            var fr = new FontResource(lfData.FontFamily, lfData.IsBold, lfData.IsItalic, fontResolver);

            if (fr.IsBold)
            {
                style |= FontStyle.Bold;
            }

            if (fr.IsItalic)
            {
                style |= FontStyle.Italic;
            }

            // The size is divided by LayoutInfo.POINTS_TO_PX and then multiplied by the
            // substitute's size adjust. For example, 12 with adjust 1.1 becomes 13.2 divided by
            // that constant.
            var pxFontSize = lfData.FontSize/LayoutInfo.POINTS_TO_PX*fr.SizeAdjust;

            return new LayoutFont(new Font(fr.FontFamily, pxFontSize, style), fr.ScaleX, lfData.LetterSpacing);
        }
    }

    /// <summary>
    /// Holds a read-only set of one element's font properties, built only through CreateFrom.
    /// </summary>
    internal class LayoutFontData
    {
        private string m_FontFamily;
        private float m_FontSize;
        private bool m_IsBold;
        private bool m_IsItalic;
        private float _letterSpacing;
        private string m_Key;

        private LayoutFontData(string fontFamily, float fontSize, bool isBold, bool isItalic, float letterSpacing, string key)
        {
            m_FontFamily = fontFamily;
            m_FontSize = fontSize;
            m_IsBold = isBold;
            m_IsItalic = isItalic;
            _letterSpacing = letterSpacing;
            m_Key = key;
        }

        /// <summary>
        /// Create font data using the font properties of the supplied element.
        /// </summary>
        /// <param name="obj">Font styled element  </param>
        /// <returns>LayoutFontData</returns>
        public static LayoutFontData CreateFrom(XmlObject obj)
        {
            var fontFamily = obj.GetProperty("font", true);
            var fontSize = (float) obj.GetFontSize(true);
            var sLetterSpacing = obj.GetProperty("letter-spacing", true);
            var letterSpacing = 0f;
            // A missing or empty letter-spacing means 0. Any other value is parsed with the
            // current culture, and a non-numeric value makes Convert.ToSingle throw
            // FormatException.
            if (!string.IsNullOrEmpty(sLetterSpacing))
                letterSpacing = Convert.ToSingle(sLetterSpacing);
            // Only the exact values "bold" and "italic" count; any other weight or style is
            // treated as regular.
            var isBold = obj.GetProperty("font-weight", true) == "bold";
            var isItalic = (obj.GetProperty("font-style", true) == "italic");
            var key = MakeFontKey(fontFamily, fontSize, isBold, isItalic, letterSpacing);

            return new LayoutFontData(fontFamily, fontSize, isBold, isItalic, letterSpacing, key);
        }

        /// <summary>
        /// Creates a unique key value for a font resource.
        /// </summary>
        /// <param name="fontFamily"> fontFamily, </param>
        /// <param name="fontSize"> fontSize, </param>
        /// <param name="isBold"> isBold, </param>
        /// <param name="isItalic"> isItalic, </param>
        /// <param name="letterSpacing"> letterSpacing </param>
        /// <returns> String </returns>
        private static string MakeFontKey(string fontFamily, float fontSize, bool isBold, bool isItalic, float letterSpacing)
        {
            // Family F, size 11, bold, not italic and spacing 0 give "F:11:True:False:0". Equal
            // property sets always give equal keys.
            return $"{fontFamily}:{fontSize}:{isBold}:{isItalic}:{letterSpacing}";
        }

        public string FontFamily
        {
            get
            {
                return m_FontFamily;
            }
        }
        public float FontSize
        {
            get
            {
                return m_FontSize;
            }
        }
        public bool IsBold
        {
            get
            {
                return m_IsBold;
            }
        }
        public bool IsItalic
        {
            get
            {
                return m_IsItalic;
            }
        }
        public string Key
        {
            get
            {
                return m_Key;
            }
        }
        public float LetterSpacing
        {
            get
            {
                return _letterSpacing;
            }
        }
    }
}
