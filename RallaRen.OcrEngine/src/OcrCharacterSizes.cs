/*
 * Measures every character in OCRConstants.Values.Characters once, in the default font's regular,
 * italic and bold styles, and keeps the sizes in three dictionaries behind a lazily created shared
 * instance. Each measurement renders the character with TextRenderer at an enlarged font, removes
 * a fixed padding and scales the result back to the default size. OCRCharHandler reads the regular
 * table to estimate word widths.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RallaRen.OcrEngine
{
    internal class OCRCharacterSizes
    {
        /// <summary>
        /// Created on first access to Instance and reused afterwards.
        /// </summary>
        private static OCRCharacterSizes m_ocrCharacterSizes = null;

        // With too small padding word stops to fit to bounding box
        private const int TEXT_RENDERER_PADDING = 120;

        protected OCRCharacterSizes()
        {
            Font font = null;

            // Measure with normal text
            font = new Font(OCRConstants.Values.DefaultFontFamily, OCRConstants.Values.DefaultFontSize);
            // Field initializers run before this constructor body, so the dictionaries already
            // exist to be filled. A duplicate character would make Add throw, and the instance
            // would not be created.
            foreach (char ch in OCRConstants.Values.Characters)
            {
                m_characterSizes.Add(ch, MeasureText(ch, font));
            }

            // Measure with italic text
            font = new Font(OCRConstants.Values.DefaultFontFamily, OCRConstants.Values.DefaultFontSize, FontStyle.Italic);
            foreach (char ch in OCRConstants.Values.Characters)
            {
                m_characterSizesItalic.Add(ch, MeasureText(ch, font));
            }

            // Measure with bold text
            font = new Font(OCRConstants.Values.DefaultFontFamily, OCRConstants.Values.DefaultFontSize, FontStyle.Bold);
            foreach (char ch in OCRConstants.Values.Characters)
            {
                m_characterSizesBold.Add(ch, MeasureText(ch, font));
            }            
        }

        public static OCRCharacterSizes Instance
        {
            get
            {
                if(m_ocrCharacterSizes == null)
                {
                    m_ocrCharacterSizes = new OCRCharacterSizes();
                }

                return m_ocrCharacterSizes; 
            }
        }

        private Dictionary<char, SizeF> m_characterSizes = new Dictionary<char, SizeF>(OCRConstants.Values.CharactersCount);

        public Dictionary<char, SizeF> CharacterSizes
        {
            get { return m_characterSizes; }
        }

        private Dictionary<char, SizeF> m_characterSizesBold = new Dictionary<char, SizeF>(OCRConstants.Values.CharactersCount);

        public Dictionary<char, SizeF> CharacterSizesBold
        {
            get { return m_characterSizesBold; }
        }

        private Dictionary<char, SizeF> m_characterSizesItalic = new Dictionary<char, SizeF>(OCRConstants.Values.CharactersCount);

        public Dictionary<char, SizeF> CharacterSizesItalic
        {
            get { return m_characterSizesItalic; }
        }

        private static SizeF MeasureText(char ch, Font font)
        {
            return MeasureText(ch.ToString(), font);
        }

        private static SizeF MeasureText(string text, Font font)
        {
            // Measuring at a 192-point font makes the fixed padding small next to the glyph. With
            // a default size of 12 the factor is 16, so a measured width of 200 becomes (200 −
            // 120) / 16 = 5.
            float enlargeFactor = 192f / font.Size;
            Font fontFit = new Font(font.FontFamily, font.Size * enlargeFactor, font.Style);
            SizeF minSizeOneChar = TextRenderer.MeasureText(text, fontFit);

            // Remove the empty pixels in right edge around the text
            minSizeOneChar.Width -= TEXT_RENDERER_PADDING; // Take account the padding
            minSizeOneChar.Width /= enlargeFactor; // Shrink back       
            // Height is only scaled back; no padding is removed from it.
            minSizeOneChar.Height /= enlargeFactor; // Shrink back

            // Characters measured with zero width get a fixed width
            if (minSizeOneChar.Width == 0)
            {
                // A zero width would give these characters no share of the summed word width when
                // the font size is derived.
                minSizeOneChar.Width = 9.6f;
            }
            
            return minSizeOneChar;
        }
    }
}
