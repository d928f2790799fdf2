namespace FontMappingEditor
{
    /// <summary>
    /// One font mapping: a Font element of FontMapping.config, or a font found in a preview document.
    /// </summary>
    public struct FontProperties
    {
        public string OriginalFontName { get; set; }
        public string Replacement { get; set; }
        public float SizeAdjust { get; set; }
        public float XScale { get; set; }
        public string Style { get; set; }
        public string Weight { get; set; }
        public int Id { get; set; }
    }
}
