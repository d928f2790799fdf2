/*
 * Two drawing colors built from OpenXML RGB elements, one from a hex string and one from
 * percentage portions. Each fills the red, green and blue bytes, derives HSL from them and only
 * then applies modifications.
 */
using System.Diagnostics.CodeAnalysis;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office2010.Drawing;
using RallaRen.OpenXmlDrawing;

namespace RallaRen {
    public class DrawingRgbColorHex : DrawingColor {
        public DrawingRgbColorHex(RgbColorModelHex srgbColor) : base(srgbColor) {
            if (srgbColor.Val.HasValue) {
                // The string is read two hex digits per channel, so "FF8000" gives 255, 128 and 0.
                // Without a value, no channel is assigned here.
                m_red = byte.Parse(srgbColor.Val.Value.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                m_green = byte.Parse(srgbColor.Val.Value.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                m_blue = byte.Parse(srgbColor.Val.Value.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            }
            RGBtoHSL();
            ApplyModifications();
        }
    }

    public class DrawingRgbColorPercentage : DrawingColor {
        public DrawingRgbColorPercentage(RgbColorModelPercentage scrgbColor) : base(scrgbColor) {
            if (scrgbColor.RedPortion.HasValue) {
                // Portions are in 100000ths, so 50000 gives 0.5 × 255 = 127.5, which the cast
                // truncates to 127.
                m_red = (byte)((scrgbColor.RedPortion.Value / 100000.0d) * 255);
            }
            if (scrgbColor.GreenPortion.HasValue) {
                m_green = (byte)((scrgbColor.GreenPortion.Value / 100000.0d) * 255);
            }
            if (scrgbColor.BluePortion.HasValue) {
                m_blue = (byte)((scrgbColor.BluePortion.Value / 100000.0d) * 255);
            }
            RGBtoHSL();
            ApplyModifications();
        }
    }
}
