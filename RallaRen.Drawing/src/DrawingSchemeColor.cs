/*
 * Resolves an a:schemeClr to concrete colour components. The scheme value is looked up through the
 * handler, which returns a Color2Type; DrawingColor2Type resolves it, and its ARGB and HSL values
 * are copied in before ApplyModifications runs. If the value is missing or the handler returns
 * null, the constructor returns early without copying anything or applying modifications.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using RallaRen.OpenXmlDrawing;
using DrawingColor = RallaRen.OpenXmlDrawing.DrawingColor;

namespace RallaRen
{
    /// <summary>
    /// Hold data about a a:schemeClr
    /// </summary>
    public class DrawingSchemeColor : DrawingColor
    {
        /// <summary>
        /// Initializes a new instance of the DrawingSchemeColor class
        /// </summary>
        /// <param name="schemeColor"></param>
        /// <param name="schemeColorHandler"></param>
        public DrawingSchemeColor(SchemeColor schemeColor, ISchemeColorHandler schemeColorHandler)
            : base(schemeColor)
        {
            Color2Type schemeValue = null;
            if (schemeColor.Val.HasValue)
            {
                schemeValue = schemeColorHandler.GetColor(schemeColor.Val.Value);
            }
            if (schemeValue == null)
            {
                return;
            }
            DrawingColor2Type color = new DrawingColor2Type(schemeValue);
            m_alpha = color.ARGB.Alpha;
            m_red = color.ARGB.Red;
            m_green = color.ARGB.Green;
            m_blue = color.ARGB.Blue;

            m_hue = color.HSL.Hue;
            m_sat = color.HSL.Sat;
            m_lum = color.HSL.Lum;

            ApplyModifications();
        }
    }
}
