/*
 * Holds the names and fixed values shared across the OCR code: Tesseract variable names, the
 * default font and its metrics, the set of characters whose sizes are measured up front, and the
 * element names used in the XML output.
 */
using System.Collections.Generic;
using RallaRen.LayoutEngine;

namespace RallaRen.OcrEngine
{
    internal static class OCRConstants
    {
        public static class Variable
        {
            public static readonly string Tessedit_Char_Whitelist = "tessedit_char_whitelist";
            public static readonly string Tessedit_Char_Blacklist = "tessedit_char_blacklist";
        }

        public static class Values
        {
                public static readonly string Tessedit_Char_Whitelist = string.Empty;
                public static readonly string Tessedit_Char_Blacklist = string.Empty;

                public static readonly string DefaultFontFamily = LayoutInfo.DefaultFontName;
                public static readonly float DefaultFontAscent = LayoutInfo.GetFontAscent(LayoutInfo.DefaultFont, (TextMetrics)null);

                /// <summary>
                /// The product is truncated when cast to byte, so any fractional part of the
                /// adjusted size is dropped, and the value has to fit in 0–255.
                /// </summary>
                public static readonly byte DefaultFontSize = (byte)(LayoutInfo.DefaultFontSize * LayoutInfo.DefaultFontSizeAdjust);
                /// <summary>
                /// Used as the initial capacity of the three character-size dictionaries. It does
                /// not limit how many characters are measured.
                /// </summary>
                public static readonly byte CharactersCount = 108;

                /// <summary>
                /// Multiplies the point-based default size when OCRWordHandler turns a box width
                /// into a font-size attribute.
                /// </summary>
                public static readonly float POINTS_TO_PX = 1.34f;

                /// <summary>
                /// Every character here is measured in regular, italic and bold. Entries must stay
                /// unique, because each one is added to a dictionary with Add. Characters left out
                /// are sized as '-'.
                /// </summary>
                public static readonly List<char> Characters = new List<char> { 't', 'h', 'a', 'n', 'P', 'o', 'e', ':', 'r', 'l', 'i', '1', '|', 'N', 'f', 'g', 'd', 'W', 's', 'c', 'u', '3', '~', '#', 'O', '`', '@', 'F', 'S', 'p', '\u201C', '%', '£', '.', '2', '5', 'm', 'V', '6', 'w', 'T', 'M', 'G', 'b', '9', ';', 'D', 'L', 'y', '\u2018', '\\', 'R', '<', '4', '8', '0', 'A', 'E', 'B', 'v', 'k', 'J', 'U', 'j', '(', '7', '§', '$', '\u20AC', '/', 'C', '*', '\u201D', '?', '{', '}', ',', 'I', '°', 'K', 'H', 'q', '&', '\u2019', '[', '-', 'Y', 'Q', '\"', '!', 'x', ')', '=', '+', 'X', '»', '\'', '¢', 'Z', '>', '®', '©', ']', 'é', 'z', '_', '¥', '—', '™', 'ﬁ' };
        }

        // Constant values for Xml output file
        public static class WriterTags
        {
            public static readonly string Page = "page";
            public static readonly string PageWidth = "page-width";
            public static readonly string PageHeight = "page-height";

            public static readonly string Image = "img";

            public static readonly string Text = "text";
            /// <summary>
            /// Para and canvas wrap the text elements of the words. Page is opened by
            /// OCRWriter.WriteStartPage.
            /// </summary>
            public static readonly string Paragraph = "para";
            public static readonly string Canvas = "canvas";
            public static readonly string Drawing = "drawing";
        }
    }
}
