namespace RallaRen
{
    /// <summary>
    /// Helper class to keep track of the current state of the currently attached font.
    /// </summary>
    internal struct FontInfo
    {
        /// <summary>
        /// Identifier of the attached font; the remaining fields describe that same font and change
        /// together with it.
        /// </summary>
        public string FontId;
        public double FontSize;
        public PDFObject FontEncoding;
        public IndirectRef ToUnicodeRef;
        public NameObject FontType;

        //For currently dispayed font
        public double SpaceMinSize;
        /// <summary>
        /// Space width range for the font currently displayed.
        /// </summary>
        public double SpaceMaxSize;

        public string CIDFontName;
    }
}
