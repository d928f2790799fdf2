using DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    /// <summary>
    /// Holds data about a:prstClr
    /// </summary>
    public class DrawingPresetColor : OpenXmlDrawing.DrawingColor
    {
        /// <summary>
        /// Initializes a new instance of the DrawingPresetColor class
        /// </summary>
        /// <param name="prstColor"></param>
        public DrawingPresetColor(PresetColor prstColor)
            : base(prstColor)
        {
            // The preset colour's own modifiers are applied on top of what the base constructor
            // set.
            ApplyModifications();
        }
    }
}
