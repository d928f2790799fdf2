namespace RallaRen.DocumentAssembly.Engine.Objects
{
    /// <summary>
    /// Holds a color as a hex RGB string with no alpha.
    /// </summary>
    class ColorObject : BaseObject
    {
        /// <summary>
        /// The RGB part of the color value of this object in the form "rrggbb" (alpha component dropped for now).
        /// </summary>
        public string hexRGBcolor;
    }
}
