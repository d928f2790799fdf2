/*
 * Derives from the Open XML fonts element, adding nothing beyond a parameterless constructor.
 */
namespace RallaRen
{
    internal class Fonts : DocumentFormat.OpenXml.Wordprocessing.Fonts
    {
        public Fonts()
        {
        }
    }
}
