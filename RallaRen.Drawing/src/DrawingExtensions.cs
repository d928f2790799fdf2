using DocumentFormat.OpenXml;

namespace RallaRen
{
    /// <summary>
    /// EMU and pixel conversions of DrawingUtil, and OOXmlUtil's ancestor lookup, as extension methods.
    /// </summary>
    internal static class DrawingExtensions
    {
        public static float EMUToPixel(this long emu)
        {
            return DrawingUtil.EMUToPixel(emu);
        }

        public static long PixelToEMU(this float pixel)
        {
            return DrawingUtil.PixelToEMU(pixel);
        }

        public static T GetAncestor<T>(this OpenXmlElement element) where T : OpenXmlElement
        {
            return OOXmlUtil.GetAncestor<T>(element);
        }
    }
}
