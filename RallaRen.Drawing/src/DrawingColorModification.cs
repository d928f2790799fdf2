/*
 * Applies DrawingML color transform elements from the Open XML SDK to color components held by the
 * caller. Red, green, blue and alpha are bytes in 0..255, while hue, saturation and luminance are
 * doubles in 0..1, and each is updated in place through a ref parameter. Element values are in
 * thousandths of a percent (100000 means 100%), and hue angles are in sixty-thousandths of a
 * degree. The methods share no state and each reads one element, so the caller's order of calls
 * decides the result: a set followed by a modulation differs from the reverse. The hue, saturation
 * and luminance methods work on values the caller has already taken out of RGB, because nothing
 * here converts between the two models.
 */
using System.Diagnostics.CodeAnalysis;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    /// <summary>
    /// Each method returns without change when its element or value is absent, so callers can pass
    /// every child element unconditionally.
    /// </summary>
    class DrawingColorModification
    {
        /// <summary>
        /// A set replaces whatever was there: 100000 gives 255 and 0 gives 0, and the cast
        /// truncates the double instead of rounding it.
        /// </summary>
        public static void ApplyAlpha(ref byte alphaByte, Alpha alpha)
        {
            if (alpha == null || alpha.Val == null)
                return;

            // Alpha replaces the byte outright: 50000 gives (byte)127.5 = 127.
            alphaByte = (byte)(255.0d * ((double)alpha.Val.Value / 100000.0d));
        }

        /// <summary>
        /// A value of 50000 halves the byte, so 200 becomes 100; only the top is clamped.
        /// </summary>
        public static void ApplyAlphaModulation(ref byte alphaByte, AlphaModulation alphaModulation)
        {
            if (alphaModulation == null || alphaModulation.Val == null)
                return;

            // Modulation scales the current value and caps at 255; 150000 on 200 gives 300,
            // clamped to 255.
            alphaByte = (byte)((((double)alphaModulation.Val.Value / 100000.0d) * alphaByte > 255.0d) ? 255.0d : (((double)alphaModulation.Val.Value / 100000.0d) * alphaByte));
        }

        public static void ApplyAlphaOffset(ref byte alphaByte, AlphaOffset alphaOffset)
        {
            if (alphaOffset == null || alphaOffset.Val == null)
                return;

            // The offset is added as an absolute amount of the full range:
            // -50000 on 200 gives 72. Results are clamped to 0..255 before the byte cast so it
            // cannot wrap.
            if ((alphaByte + (255.0d * ((double)alphaOffset.Val.Value / 100000.0d))) < 0.0d)
            {
                // A negative sum is clamped here because casting a negative double to byte would
                // not give 0.
                alphaByte = 0;
                return;
            }

            if ((alphaByte + (255.0d * ((double)alphaOffset.Val.Value / 100000.0d))) > 255.0d)
            {
                alphaByte = 255;
                return;
            }

            // Reached only when the sum lies within 0..255, and the cast truncates: 10000 on 100
            // gives 125.5, stored as 125.
            alphaByte = (byte)(alphaByte + ((double)alphaOffset.Val.Value / 100000.0d) * 255.0d);
        }

        /// <summary>
        /// The red, green and blue groups repeat the alpha formulas exactly (set, modulation,
        /// offset), so the four channels behave the same only while their formulas are kept
        /// identical.
        /// </summary>
        public static void ApplyRed(ref byte redByte, Red red)
        {
            if (red == null || red.Val == null)
                return;

            // 25000 gives 63.75, which the cast truncates to 63.
            redByte = (byte)(255.0d * ((double)red.Val.Value / 100000.0d));
        }

        public static void ApplyRedModulation(ref byte redByte, RedModulation redModulation)
        {
            if (redModulation == null || redModulation.Val == null)
                return;

            // 120000 on 100 gives 120, but on 250 it gives 300, which is stored as 255.
            redByte = (byte)((((double)redModulation.Val.Value / 100000.0d) * redByte > 255.0d) ? 255.0d : (((double)redModulation.Val.Value / 100000.0d) * redByte));
        }

        public static void ApplyRedOffset(ref byte redByte, RedOffset redOffset)
        {
            if (redOffset == null || redOffset.Val == null)
                return;

            // The same sum is tested against both bounds before any cast: -20000 on 30 gives 30 -
            // 51 = -21, stored as 0.
            if ((redByte + (255.0d * ((double)redOffset.Val.Value / 100000.0d))) < 0.0d)
            {
                redByte = 0;
                return;
            }

            if ((redByte + (255.0d * ((double)redOffset.Val.Value / 100000.0d))) > 255.0d)
            {
                redByte = 255;
                return;
            }

            // Here the sum is known to be in range, so the truncating cast cannot wrap.
            redByte = (byte)(redByte + ((double)redOffset.Val.Value / 100000.0d) * 255.0d);
        }

        public static void ApplyBlue(ref byte blueByte, Blue blue)
        {
            if (blue == null || blue.Val == null)
                return;

            // 50000 gives 127.5, which is stored as 127.
            blueByte = (byte)(255.0d * ((double)blue.Val.Value / 100000.0d));
        }

        public static void ApplyBlueModulation(ref byte blueByte, BlueModulation blueModulation)
        {
            if (blueModulation == null || blueModulation.Val == null)
                return;

            // 80000 on 200 gives 160.
            blueByte = (byte)((((double)blueModulation.Val.Value / 100000.0d) * blueByte > 255.0d) ? 255.0d : (((double)blueModulation.Val.Value / 100000.0d) * blueByte));
        }

        public static void ApplyBlueOffset(ref byte blueByte, BlueOffset blueOffset)
        {
            if (blueOffset == null || blueOffset.Val == null)
                return;


            // 40000 on 240 gives 240 + 102 = 342, which the next check stores as 255.
            if ((blueByte + (255.0d * ((double)blueOffset.Val.Value / 100000.0d))) < 0.0d)
            {
                blueByte = 0;
                return;
            }

            if ((blueByte + (255.0d * ((double)blueOffset.Val.Value / 100000.0d))) > 255.0d)
            {
                blueByte = 255;
                return;
            }

            // -10000 on 100 gives 74.5, stored as 74.
            blueByte = (byte)(blueByte + ((double)blueOffset.Val.Value / 100000.0d) * 255.0d);
        }

        public static void ApplyGreen(ref byte greenByte, Green green)
        {
            if (green == null || green.Val == null)
                return;

            // 100000 gives the full 255.
            greenByte = (byte)(255.0d * ((double)green.Val.Value / 100000.0d));
        }

        public static void ApplyGreenModulation(ref byte greenByte, GreenModulation greenModulation)
        {
            if (greenModulation == null || greenModulation.Val == null)
                return;

            // 0 always gives 0, whatever the current byte is.
            greenByte = (byte)((((double)greenModulation.Val.Value / 100000.0d) * greenByte > 255.0d) ? 255.0d : (((double)greenModulation.Val.Value / 100000.0d) * greenByte));
        }

        public static void ApplyGreenOffset(ref byte greenByte, GreenOffset greenOffset)
        {
            if (greenOffset == null || greenOffset.Val == null)
                return;

            if ((greenByte + (255.0d * ((double)greenOffset.Val.Value / 100000.0d))) < 0.0d)
            {
                greenByte = 0;
                return;
            }

            if ((greenByte + (255.0d * ((double)greenOffset.Val.Value / 100000.0d))) > 255.0d)
            {
                greenByte = 255;
                return;
            }

            // 20000 on 10 gives 61.
            greenByte = (byte)(greenByte + ((double)greenOffset.Val.Value / 100000.0d) * 255.0d);
        }

        /// <summary>
        /// The set ignores the caller's current hue and replaces it completely.
        /// </summary>
        public static void ApplyHue(ref double hueValue, Hue hue)
        {
            if (hue == null || hue.Val == null)
                return;

            // Angles are in sixty-thousandths of a degree, so this maps to 0..1; 10800000 (180
            // degrees) gives 0.5.
            hueValue = ((double)hue.Val.Value / 60000.0d) / 360.0d;
        }

        /// <summary>
        /// 50000 on 0.6 gives 0.3.
        /// </summary>
        public static void ApplyHueModulation(ref double hueValue, HueModulation hueMode)
        {
            if (hueMode == null || hueMode.Val == null)
                return;

            // Only the upper bound is clamped, so the hue stays at or below 1.0.
            hueValue = (((double)hueMode.Val.Value / 100000.0d) * hueValue > 1.0d) ? 1.0d : ((double)hueMode.Val.Value / 100000.0d) * hueValue;
        }

        public static void ApplyHueOffset(ref double hueValue, HueOffset hueOffset)
        {
            if (hueOffset == null || hueOffset.Val == null)
                return;

            // Like the channel offsets, this adds an absolute amount (an angle) and clamps to 0..1 rather
            // than wrapping around the circle.
            if ((hueValue + (((double)hueOffset.Val.Value / 60000.0d) / 360.0d)) < 0.0d)
            {
                hueValue = 0.0d;
                return;
            }

            // 5400000 (90 degrees) on 0.5 gives 0.75, but on 0.9 it gives 1.15, which is stored as
            // 1.0.
            if ((hueValue + (((double)hueOffset.Val.Value / 60000.0d) / 360.0d)) > 1.0d)
            {
                hueValue = 1.0d;
                return;
            }

            hueValue = hueValue + ((double)hueOffset.Val.Value / 60000.0d) / 360.0d;
        }

        /// <summary>
        /// Unlike the channel sets, there is no scaling to 255: 75000 gives 0.75.
        /// </summary>
        public static void ApplySaturation(ref double saturationValue, Saturation sat)
        {
            if (sat == null || sat.Val == null)
                return;

            saturationValue = (double)sat.Val.Value / 100000.0d;
        }

        public static void ApplySaturationModulation(ref double saturationValue, SaturationModulation satMode)
        {
            if (satMode == null || satMode.Val == null)
                return;

            // 200000 on 0.6 gives 1.2, which is clamped to 1.0; only the upper bound is checked.
            saturationValue = (((double)satMode.Val.Value / 100000.0d) * saturationValue > 1.0d) ? 1.0d : ((double)satMode.Val.Value / 100000.0d) * saturationValue;
        }

        public static void ApplySaturationOffset(ref double saturationValue, SaturationOffset satOffset)
        {
            if (satOffset == null || satOffset.Val == null)
                return;

            // Offsets here add directly in 0..1 units: 20000 on 0.5 gives 0.7.
            if ((saturationValue + ((double)satOffset.Val.Value / 100000.0d)) < 0.0d)
            {
                // -70000 on 0.5 gives -0.2, which is stored as 0.
                saturationValue = 0.0d;
                return;
            }

            if ((saturationValue + ((double)satOffset.Val.Value / 100000.0d)) > 1.0d)
            {
                saturationValue = 1.0d;
                return;
            }

            saturationValue = saturationValue + ((double)satOffset.Val.Value / 100000.0d);
        }

        /// <summary>
        /// 100000 gives 1.0 and 0 gives 0.0, replacing the caller's luminance.
        /// </summary>
        public static void ApplyLuminance(ref double luminanceValue, Luminance luminance)
        {
            if (luminance == null || luminance.Val == null)
                return;

            luminanceValue = ((double)luminance.Val.Value / 100000.0d);
        }

        public static void ApplyLuminanceModulation(ref double luminanceValue, LuminanceModulation luminanceModulation)
        {
            if (luminanceModulation == null || luminanceModulation.Val == null)
                return;

            // 50000 on 0.8 gives 0.4.
            luminanceValue = (((double)luminanceModulation.Val.Value / 100000.0d) * luminanceValue > 1.0d) ? 1.0d : ((double)luminanceModulation.Val.Value / 100000.0d) * luminanceValue;
        }

        public static void ApplyLuminanceOffset(ref double luminanceValue, LuminanceOffset luminanceOffset)
        {
            if (luminanceOffset == null || luminanceOffset.Val == null)
                return;

            // -30000 on 0.2 gives -0.1, which is stored as 0.
            if ((luminanceValue + ((double)luminanceOffset.Val.Value / 100000.0d)) < 0.0d)
            {
                luminanceValue = 0.0d;
                return;
            }

            if ((luminanceValue + ((double)luminanceOffset.Val.Value / 100000.0d)) > 1.0d)
            {
                luminanceValue = 1.0d;
                return;
            }

            // 10000 on 0.5 gives 0.6.
            luminanceValue = luminanceValue + ((double)luminanceOffset.Val.Value / 100000.0d);
        }

        /// <summary>
        /// Complement and inverse both flip every channel the same way: 200 becomes 55.
        /// </summary>
        public static void ApplyComplement(ref byte redByte, ref byte greenByte, ref byte blueByte, Complement complement)
        {
            // Only the presence of the element matters here, because none of its attributes are
            // read.
            if (complement == null)
                return;

            // 255 minus a byte always lies in 0..255, so these casts never wrap.
            redByte = (byte)(255 - redByte);
            greenByte = (byte)(255 - greenByte);
            blueByte = (byte)(255 - blueByte);

        }

        public static void ApplyInverse(ref byte redByte, ref byte greenByte, ref byte blueByte, Inverse inverse)
        {
            // As with the complement, presence alone triggers the flip.
            if (inverse == null)
                return;

            redByte = (byte)(255 - redByte);
            greenByte = (byte)(255 - greenByte);
            blueByte = (byte)(255 - blueByte);
        }

        /// <summary>
        /// Tint moves luminance toward white: at 40000, 0.5 becomes 0.5 * 0.4 + 0.6 = 0.8, and
        /// 100000 leaves it unchanged.
        /// </summary>
        public static void ApplyTint(ref double m_lum, Tint tint)
        {
            if (tint == null || tint.Val == null)
                return;

            // The fraction of the original luminance that is kept; the rest, 1 - fraction, comes
            // from white.
            double Shade = (double)tint.Val.Value / 100000.0d;

            m_lum = m_lum * Shade + (1 - Shade);
        }

        public static void ApplyShade(ref double m_lum, Shade shade)
        {
            // The Val check matters because a missing value leaves the luminance exactly as it
            // was.
            if (shade == null || shade.Val == null)
                return;

            // For example, 60000 gives 0.6.
            double Shade = (double)shade.Val.Value / 100000.0d;

            // A negative value takes this branch and is used as given in the blend; a positive
            // value scales luminance toward black, so 25000 on 0.8 gives 0.2.
            if (shade.Val.Value < 0)
                m_lum = m_lum * (1.0d - Shade) + Shade;
            else
                m_lum = m_lum * Shade;

        }
        public static void ApplyInverseGamma(ref byte redByte, ref byte greenByte, ref byte blueByte, InverseGamma inverseGamma)
        {
            if (inverseGamma == null)
                return;
        }

        public static void ApplyGamma(ref byte redByte, ref byte greenByte, ref byte blueByte, Gamma gamma)
        {
            if (gamma == null)
                return;
        }

        /// <summary>
        /// Gray has no value to read, so presence alone converts the color.
        /// </summary>
        public static void ApplyGray(ref byte redByte, ref byte greenByte, ref byte blueByte, Gray gray)
        {
            if (gray == null)
                return;

            // The weights sum to 1.0, so the result stays within a byte; white (255, 255, 255)
            // stays 255.
            byte grayNumber = (byte)(((double)redByte * 0.222) + ((double)greenByte * 0.707) + ((double)blueByte * 0.071));

            // All three channels get the same value, which makes the color a neutral gray.
            redByte = greenByte = blueByte = grayNumber;
        }
    }
}
