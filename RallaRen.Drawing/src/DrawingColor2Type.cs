/*
 * Converts the colour held in a Color2Type element into a DrawingColor. It picks the concrete
 * colour child, copies its resolved ARGB and HSL components into this instance, and then calls
 * ApplyModifications.
 */
using DocumentFormat.OpenXml.Drawing;
using RallaRen.OpenXmlDrawing;

namespace RallaRen
{
    /// <summary>
    /// Holds data about the Color2Type a:srgbClr
    /// </summary>
    public class DrawingColor2Type : DrawingColor
    {
        /// <summary>
        /// Initializes a new instance of the DrawingColor2Type class
        /// </summary>
        /// <param name="color2Type"></param>
        public DrawingColor2Type(Color2Type color2Type)
            : base(color2Type)
        {
            DrawingColor color = null;
            color = GetDrawingColor(color2Type);
            // With no recognised colour child, the constructor returns early: nothing is copied
            // and ApplyModifications is not called, so the instance keeps whatever the base
            // constructor set.
            if (color == null)
            {
                return;
            }
            m_alpha = color.ARGB.Alpha;
            m_red = color.ARGB.Red;
            m_green = color.ARGB.Green;
            m_blue = color.ARGB.Blue;

            m_hue = color.HSL.Hue;
            m_sat = color.HSL.Sat;
            m_lum = color.HSL.Lum;

            ApplyModifications();
        }


        public static DrawingColor GetDrawingColor(Color2Type color2Type)
        {
            // The children are checked in a fixed order (system, HSL, preset, hex RGB, percentage
            // RGB), and the first one present is wrapped; null is returned when none is present.
            if (color2Type.SystemColor != null)
            {
                return new DrawingSystemColor(color2Type.SystemColor);
            }
            else if (color2Type.HslColor != null)
            {
                return new DrawingHslColor(color2Type.HslColor);
            }
            else if (color2Type.PresetColor != null)
            {
                return new DrawingPresetColor(color2Type.PresetColor);
            }
            else if (color2Type.RgbColorModelHex != null)
            {
                return new DrawingRgbColorHex(color2Type.RgbColorModelHex);
            }
            else if (color2Type.RgbColorModelPercentage != null)
            {
                return new DrawingRgbColorPercentage(color2Type.RgbColorModelPercentage);
            }
            else
            {
                return null;
            }
        }

    }
}
