using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// The font dictionaries of a document (ISO 32000-1, 9.5), keyed by the object and generation
    /// number of their indirect object, and the font that text without a usable font falls back to.
    /// </summary>
    internal class PDFFont
    {
        private readonly Dictionary<string, PDFObject> m_fonts = new Dictionary<string, PDFObject>();

        /// <summary>
        /// Name and size (in points) of the fallback font.
        /// </summary>
        public static readonly DefaultFontInfo DefaultFont = new DefaultFontInfo { Name = "Times New Roman", Size = 12 };

        public static string GenerateKey(int objNo, int genNo)
        {
            return string.Format("F{0}_{1}", objNo, genNo);
        }

        /// <summary>
        /// Adds a font; a later definition of the same object replaces the earlier one.
        /// </summary>
        public void Add(string key, PDFObject font)
        {
            lock (m_fonts)
            {
                m_fonts[key] = font;
            }
        }

        public PDFObject Get(string key)
        {
            PDFObject font;
            return key != null && m_fonts.TryGetValue(key, out font) ? font : null;
        }

        public Dictionary<string, PDFObject> Fonts
        {
            get { return m_fonts; }
        }

        internal class DefaultFontInfo
        {
            public string Name;
            public double Size;
        }
    }
}
