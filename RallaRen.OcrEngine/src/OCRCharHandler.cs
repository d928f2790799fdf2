/*
 * Returns the width a recognised character would have in the default font, read from the shared
 * regular-style size table, so that word widths can be compared with the OCR box to derive a font
 * size. Characters missing from the table fall back to the width of '-' and log a warning.
 */
using System.Drawing;

namespace RallaRen.OcrEngine
{
    internal class OCRCharHandler
    {
        private FontFamily m_fontFamily;

        public OCRCharHandler()
            : this(new FontFamily(OCRConstants.Values.DefaultFontFamily))
        {
        }

        public OCRCharHandler(FontFamily _fontFamily)
        {
            m_fontFamily = _fontFamily;
        }

        public double GetDefaultWidth(Tessnet2Character character)
        {
            char ch = character.Value;

            ch = System.Convert.ToChar(ch.ToString());

            if (!OCRCharacterSizes.Instance.CharacterSizes.ContainsKey(ch))
            {
                Logger.Warn(string.Format("Character '{0}' was not found in the character sizes dictionary. Returning width of dash character instead.", ch));
                return OCRCharacterSizes.Instance.CharacterSizes['-'].Width;
            }
            else
            {
                return OCRCharacterSizes.Instance.CharacterSizes[ch].Width;
            }
        }
    }
}
