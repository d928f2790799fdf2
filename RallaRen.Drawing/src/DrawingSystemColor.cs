/*
 * Builds a drawing color from an OpenXML system color using its stored last color hex value. That
 * value is parsed two digits per channel, then HSL is derived and modifications are applied.
 */
using System.Diagnostics.CodeAnalysis;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office2010.Drawing;
using RallaRen.OpenXmlDrawing;

namespace RallaRen {
    public class DrawingSystemColor : DrawingColor {
        public DrawingSystemColor(SystemColor sysColor) : base(sysColor) {
            // Without a last color, no channel is assigned here before the HSL conversion runs.
            if (sysColor.LastColor.HasValue) {
                m_red = byte.Parse(sysColor.LastColor.Value.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                m_green = byte.Parse(sysColor.LastColor.Value.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                m_blue = byte.Parse(sysColor.LastColor.Value.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            }
            RGBtoHSL();
            ApplyModifications();
        }
    }
}
