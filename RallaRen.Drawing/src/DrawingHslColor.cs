/*
 * Builds a drawing color from an OpenXML HSL element: the components are scaled to fractions,
 * converted to RGB, and then the element's modifications are applied.
 */
using System.Diagnostics.CodeAnalysis;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office2010.Drawing;
using RallaRen.OpenXmlDrawing;

namespace RallaRen {
    public class DrawingHslColor : DrawingColor {
        public DrawingHslColor(HslColor hslColor) : base(hslColor) {
            if (hslColor.HueValue.HasValue) {
                // Hue arrives in 60000ths of a degree, so 10800000 becomes 180 degrees and then
                // 0.5.
                m_hue = hslColor.HueValue.Value / 60000.0d / 360.0d;
            }
            if (hslColor.SatValue.HasValue) {
                m_sat = hslColor.SatValue.Value / 100000.0d;
            }
            if (hslColor.LumValue.HasValue) {
                m_lum = hslColor.LumValue.Value / 100000.0d;
            }
            HSLtoRGB();
            ApplyModifications();
        }
    }
}
