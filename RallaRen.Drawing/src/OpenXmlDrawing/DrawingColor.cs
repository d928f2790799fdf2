/*
 * Holds a DrawingML colour in two forms at once, as ARGB bytes and as HSL fractions. The
 * constructor fills the bytes for a preset colour. ApplyModifications, which only derived types
 * can call, walks the colour element's children in document order. After each modifier of one form
 * it recomputes the other form, so a later modifier always sees the result of the earlier ones.
 * The static conversions use the usual HSL formulas, with every component scaled to 0..1.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen.OpenXmlDrawing
{
    /// <summary>
    /// A colour as alpha, red, green and blue bytes.
    /// </summary>
    public struct ARGB
    {
        public byte Alpha;
        public byte Red;
        public byte Green;
        public byte Blue;

        public ARGB(byte alpha, byte red, byte green, byte blue)
        {
            Alpha = alpha;
            Red = red;
            Green = green;
            Blue = blue;
        }
    }

    /// <summary>
    /// A colour as hue, saturation and luminance, each from 0 to 1.
    /// </summary>
    public struct HSL
    {
        public double Hue;
        public double Sat;
        public double Lum;

        public HSL(double hue, double sat, double lum)
        {
            Hue = hue;
            Sat = sat;
            Lum = lum;
        }
    }

    /// <summary>
    /// Base of the DrawingML colour elements (a:srgbClr, a:schemeClr, a:prstClr...): holds the colour
    /// in both RGB and HSL form and applies the element's modifier children (lumMod, tint, alpha...)
    /// in document order.
    /// </summary>
    public class DrawingColor
    {
        protected OpenXmlElement m_colorElement;
        /// <summary>
        /// Alpha starts fully opaque while the channels start at 0, so a colour that nothing sets
        /// stays opaque black.
        /// </summary>
        protected byte m_alpha = 255;
        protected byte m_red;
        protected byte m_green;
        protected byte m_blue;
        protected double m_hue;
        protected double m_sat;
        protected double m_lum;

        public DrawingColor(OpenXmlElement colorElement)
        {
            m_colorElement = colorElement;
            // A preset colour carries its value in its name (a:prstClr val="aliceBlue").
            PresetColor preset = colorElement as PresetColor;
            if (preset != null && preset.Val != null && preset.Val.HasValue)
            {
                // The enum member name is looked up as a System.Drawing colour name, with "Grey"
                // spelled "Gray". For a name that Color.FromName does not know, every channel is
                // 0. Alpha is not taken from it and stays at 255.
                System.Drawing.Color known = System.Drawing.Color.FromName(preset.Val.Value.ToString().Replace("Grey", "Gray"));
                m_red = known.R;
                m_green = known.G;
                m_blue = known.B;
                // Brings the HSL fields in line with the new bytes before any modifier runs.
                RGBtoHSL();
            }
        }

        public ARGB ARGB { get { return new ARGB(m_alpha, m_red, m_green, m_blue); } }

        public HSL HSL { get { return new HSL(m_hue, m_sat, m_lum); } }

        /// <summary>
        /// The colour as six hex digits (RRGGBB), without '#'.
        /// </summary>
        public string RGBColor { get { return string.Format("{0:x2}{1:x2}{2:x2}", m_red, m_green, m_blue); } }

        /// <summary>
        /// Applies the modifier children of the colour element in document order; a modifier of the
        /// HSL form updates RGB after it and one of the RGB form updates HSL.
        /// </summary>
        protected void ApplyModifications()
        {
            // With no element there are no modifiers, and the colour stays as it is.
            if (m_colorElement == null)
                return;
            foreach (OpenXmlElement child in m_colorElement.ChildElements)
            {
                // The alpha modifiers touch only m_alpha, which is part of neither the HSL form
                // nor the RGB form, so neither is recomputed.
                if (child is Alpha) DrawingColorModification.ApplyAlpha(ref m_alpha, (Alpha)child);
                else if (child is AlphaModulation) DrawingColorModification.ApplyAlphaModulation(ref m_alpha, (AlphaModulation)child);
                else if (child is AlphaOffset) DrawingColorModification.ApplyAlphaOffset(ref m_alpha, (AlphaOffset)child);
                else if (child is Hue || child is HueModulation || child is HueOffset || child is Saturation || child is SaturationModulation
                    || child is SaturationOffset || child is Luminance || child is LuminanceModulation || child is LuminanceOffset
                    || child is Tint || child is Shade)
                {
                    // The `as` cast hands null to every call here except the one matching the
                    // child's type. Tint and Shade also work on luminance.
                    DrawingColorModification.ApplyHue(ref m_hue, child as Hue);
                    DrawingColorModification.ApplyHueModulation(ref m_hue, child as HueModulation);
                    DrawingColorModification.ApplyHueOffset(ref m_hue, child as HueOffset);
                    DrawingColorModification.ApplySaturation(ref m_sat, child as Saturation);
                    DrawingColorModification.ApplySaturationModulation(ref m_sat, child as SaturationModulation);
                    DrawingColorModification.ApplySaturationOffset(ref m_sat, child as SaturationOffset);
                    DrawingColorModification.ApplyLuminance(ref m_lum, child as Luminance);
                    DrawingColorModification.ApplyLuminanceModulation(ref m_lum, child as LuminanceModulation);
                    DrawingColorModification.ApplyLuminanceOffset(ref m_lum, child as LuminanceOffset);
                    DrawingColorModification.ApplyTint(ref m_lum, child as Tint);
                    DrawingColorModification.ApplyShade(ref m_lum, child as Shade);
                    // The channels are recomputed from HSL and rounded to bytes. Because of that
                    // rounding, chained modifiers work on rounded values rather than exact ones.
                    HSLtoRGB();
                }
                else
                {
                    // Any other child, including one that none of these calls recognizes, ends up
                    // here and still triggers an HSL recomputation from the current bytes.
                    DrawingColorModification.ApplyRed(ref m_red, child as Red);
                    DrawingColorModification.ApplyRedModulation(ref m_red, child as RedModulation);
                    DrawingColorModification.ApplyRedOffset(ref m_red, child as RedOffset);
                    DrawingColorModification.ApplyGreen(ref m_green, child as Green);
                    DrawingColorModification.ApplyGreenModulation(ref m_green, child as GreenModulation);
                    DrawingColorModification.ApplyGreenOffset(ref m_green, child as GreenOffset);
                    DrawingColorModification.ApplyBlue(ref m_blue, child as Blue);
                    DrawingColorModification.ApplyBlueModulation(ref m_blue, child as BlueModulation);
                    DrawingColorModification.ApplyBlueOffset(ref m_blue, child as BlueOffset);
                    DrawingColorModification.ApplyComplement(ref m_red, ref m_green, ref m_blue, child as Complement);
                    DrawingColorModification.ApplyInverse(ref m_red, ref m_green, ref m_blue, child as Inverse);
                    DrawingColorModification.ApplyGamma(ref m_red, ref m_green, ref m_blue, child as Gamma);
                    DrawingColorModification.ApplyInverseGamma(ref m_red, ref m_green, ref m_blue, child as InverseGamma);
                    DrawingColorModification.ApplyGray(ref m_red, ref m_green, ref m_blue, child as Gray);
                    RGBtoHSL();
                }
            }
        }

        protected void RGBtoHSL()
        {
            // The ARGB property builds a fresh struct from the current fields.
            HSL hsl = ConvertFromArgb(ARGB);
            m_hue = hsl.Hue;
            m_sat = hsl.Sat;
            m_lum = hsl.Lum;
        }

        protected void HSLtoRGB()
        {
            ARGB argb = ConvertFromHsl(HSL);
            m_red = argb.Red;
            m_green = argb.Green;
            m_blue = argb.Blue;
        }

        public static HSL ConvertFromArgb(ARGB argb)
        {
            // Worked example for (255, 128, 0): r = 1, g ≈ 0.502, b = 0, so max = 1, min = 0 and
            // lum = 0.5.
            double r = argb.Red / 255.0d, g = argb.Green / 255.0d, b = argb.Blue / 255.0d;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            double lum = (max + min) / 2.0d;
            // Equal channels mean a grey; hue and saturation are 0, and d would be 0 below, which
            // would make the divisions fail.
            if (max == min)
                return new HSL(0, 0, lum);
            double d = max - min;
            // In the example lum is not above 0.5, so sat = 1 / (1 + 0) = 1.
            double sat = lum > 0.5d ? d / (2.0d - max - min) : d / (max + min);
            double hue;
            // Hue is first counted in sixths of the circle, from the sector of the largest
            // channel. The +6 keeps a red-dominant hue non-negative when blue exceeds green. In
            // the example hue = 0.502 / 1 + 0 = 0.502.
            if (max == r)
                hue = (g - b) / d + (g < b ? 6 : 0);
            else if (max == g)
                hue = (b - r) / d + 2;
            else
                hue = (r - g) / d + 4;
            // Dividing by 6 scales the hue to 0..1; the example gives 0.0837, about 30 degrees.
            return new HSL(hue / 6.0d, sat, lum);
        }

        public static ARGB ConvertFromHsl(HSL hsl)
        {
            // With no saturation all three channels equal the luminance. Alpha is always 255 here,
            // and HSLtoRGB copies only the three colour bytes.
            if (hsl.Sat == 0)
            {
                byte v = ToByte(hsl.Lum);
                return new ARGB(255, v, v, v);
            }
            // Continuing the example back: lum 0.5 gives q = 0.5 × 2 = 1 and p = 0.
            double q = hsl.Lum < 0.5d ? hsl.Lum * (1 + hsl.Sat) : hsl.Lum + hsl.Sat - hsl.Lum * hsl.Sat;
            double p = 2 * hsl.Lum - q;
            // For the example, red uses t = 0.417, which gives q = 1 → 255. Green uses t = 0.0837,
            // which gives 6 × 0.0837 ≈ 0.502 → 128. Blue uses t = -0.25, wrapped to 0.75, which
            // gives p = 0 → 0.
            return new ARGB(255, ToByte(HueToRgb(p, q, hsl.Hue + 1.0d / 3)), ToByte(HueToRgb(p, q, hsl.Hue)), ToByte(HueToRgb(p, q, hsl.Hue - 1.0d / 3)));
        }

        private static double HueToRgb(double p, double q, double t)
        {
            // The ±1/3 offsets can push t out of 0..1, so it is wrapped back into range.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0d / 6) return p + (q - p) * 6 * t;
            if (t < 0.5d) return q;
            if (t < 2.0d / 3) return p + (q - p) * (2.0d / 3 - t) * 6;
            return p;
        }

        private static byte ToByte(double value)
        {
            // The value is clamped to 0..1 before scaling, so out-of-range HSL results cannot
            // overflow the byte. Math.Round rounds halves to even, so 0.5 → 127.5 → 128.
            return (byte)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
        }
    }
}
