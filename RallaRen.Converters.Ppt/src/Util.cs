/*
 * Converts a packed 32-bit color value into a six-digit lowercase hex string, resolving scheme
 * color references against the given slide's color scheme.
 */
using System;
using RallaRen.DocumentConversion;
using System.Drawing;

namespace RallaRen
{
    internal class Util
    {
        /// <summary>
        /// Get Rgb
        /// </summary>
        /// <param name="colorValue">Color Value</param>
        /// <param name="slider">slide record</param>
        /// <returns>Rgb value</returns>
        public static String GetRgb(uint colorValue, SlideRecord slider)
        {
            byte[] colorBytes = BitConverter.GetBytes(colorValue);
            // A zero top byte means a direct color with red in the lowest byte, so 0x00336699
            // gives 996633.
            if (colorBytes[3] == 0)
            {
                return new RgbColor(colorValue, true).GetRgbSixDigit;
            }
            else
            {
                // The top byte holds flags, and only the 0x08 bit is acted on below.
                bool reserved1 = (colorBytes[3] & 0x80) != 0;
                bool colorFlagObjectMode = (colorBytes[3] & 0x40) != 0;
                bool colorType = (colorBytes[3] & 0x20) != 0;
                bool useColorScheme = (colorBytes[3] & 0x10) != 0;
                bool useSchemeFill = (colorBytes[3] & 0x08) != 0;
                bool reserved2 = (colorBytes[3] & 0x04) != 0;
                bool reserved3 = (colorBytes[3] & 0x02) != 0;
                bool reserved4 = (colorBytes[3] & 0x01) != 0;

                //get color schema for slide
                ColorSchemeAtom colorScheme = null;
                // The last ColorSchemeAtom child with Instance 1 becomes the scheme; it is needed
                // whenever the low byte selects an entry from 0 to 7.
                foreach(ColorSchemeAtom temp in slider.GetChildren<ColorSchemeAtom>())
                {
                    if(temp.Instance == 1)
                    {
                        colorScheme = temp;
                    }
                }

                if (useSchemeFill)
                {
                    // The low byte selects a scheme entry: 0 to 7 run from background to the
                    // followed-hyperlink accent, so 0x08000003 returns the title text color. 0xFE
                    // formats the value's own bytes, and 0xFF or any other value falls through to
                    // an empty string.
                    switch (colorBytes[0])
                    {
                        case 0xFF:
                            break;
                        case 0x00:
                            return new RgbColor(colorScheme.Background, true).GetRgbSixDigit;
                        case 0x01:
                            return new RgbColor(colorScheme.TextAndLines, true).GetRgbSixDigit;
                        case 0x02:
                            return new RgbColor(colorScheme.Shadows, true).GetRgbSixDigit;
                        case 0x03:
                            return new RgbColor(colorScheme.TitleText, true).GetRgbSixDigit;
                        case 0x04:
                            return new RgbColor(colorScheme.Fills, true).GetRgbSixDigit;
                        case 0x05:
                            return new RgbColor(colorScheme.Accent, true).GetRgbSixDigit;
                        case 0x06:
                            return new RgbColor(colorScheme.AccentAndHyperlink, true).GetRgbSixDigit;
                        case 0x07:
                            return new RgbColor(colorScheme.AccentAndFollowedHyperlink, true).GetRgbSixDigit;
                        case 0xFE:
                            return new RgbColor(colorValue, true).GetRgbSixDigit;
                    }
                }
            }

            // Reached when the flag byte lacks 0x08 or the index is not handled, so callers get an
            // empty string rather than a color.
            return String.Empty;
        }
    }
}
