namespace RallaRen.Silverlight
{
    /// <summary>
    /// Immutable font description; properties are set only through constructors.
    /// </summary>
    public class FontResource : Resource
    {
        /// <summary>
        /// Creates a new instance of the FontResource class.
        /// </summary>
        /// <param name="familyName">The name of the font.</param>
        /// <param name="isBold">A true/false value indicating whether or not the font is bold.</param>
        /// <param name="isItalic">A true/false value indicating whether or not the font is italic.</param>
        /// <param name="ascent">The font's ascent.</param>
        /// <param name="emSquare">The em-square size of the font</param>
        public FontResource(string familyName, bool isBold, bool isItalic, double ascent, int emSquare)
        {
            // 1.0 means no horizontal stretch unless a constructor with a scale sets one.
            this.ScaleX = 1.0;
            this.FamilyName = familyName;
            this.IsBold = isBold;
            this.IsItalic = isItalic;
            this.Ascent = ascent;
            this.EmSquare = emSquare;
        }

        public FontResource(string familyName, bool isBold, bool isItalic, double ascent, int emSquare, double scaleX) :
            this(familyName, isBold, isItalic, ascent, emSquare)
        {
            this.ScaleX = scaleX;
        }

        /// <summary>
        /// OriginalName stays null when one of the shorter constructors is used.
        /// </summary>
        public FontResource(string familyName, bool isBold, bool isItalic, double ascent, int emSquare, double scaleX,
            string originalName) :
            this(familyName, isBold, isItalic, ascent, emSquare, scaleX)
        {
            this.OriginalName = originalName;
        }

        /// <summary>
        /// Gets or sets the orginal name in the content.
        /// </summary>
        public string OriginalName { get; private set; }

        /// <summary>
        /// Gets or sets the name of the font.
        /// </summary>
        public string FamilyName { get; private set; }

        /// <summary>
        /// Gets or sets a true/false value indicating whether or not the font is italic.
        /// </summary>
        public bool IsItalic { get; private set; }

        /// <summary>
        /// Gets or sets a true/false value indicating whether or not this font is bold.
        /// </summary>
        public bool IsBold { get; private set; }

        /// <summary>
        /// Gets or sets the font's ascent.
        /// </summary>
        public double Ascent { get; private set; }

        /// <summary>
        /// Gets or sets the font's em-square size.
        /// </summary>
        public int EmSquare { get; private set; }

        /// <summary>
        /// Gets or sets the horizontal scaleing of the font.
        /// </summary>
        public double ScaleX { get; private set; }
    }
}
