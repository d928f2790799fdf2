/*
 * Defines a bundle of switches that say which style categories a tag kind may carry. It keeps one
 * preset for paragraphs, which enables every category, and one for tables, which enables none.
 */
using System.Xml;

namespace RallaRen
{
    struct SupportedAttributes
    {
        public bool AllowHeading;
        public bool AllowTextAlign;
        public bool AllowTextIndent;
        public bool AllowLineHeight;
        public bool AllowColor;
        public bool AllowBackground;
        public bool AllowFontStyle;
        public bool AllowMargin;
        public bool AllowBorders;
        /// <summary>
        /// Arguments follow the field order: heading, text alignment, text indent, line height,
        /// color, background, font style, margin and borders.
        /// </summary>
        public SupportedAttributes(bool _AllowHeading, bool _AllowTextAlign, bool _AllowTextIndent, bool _AllowLineHeight,
                                   bool _AllowColor, bool _AllowBackground, bool _AllowFontStyle, bool _AllowMargin,
                                   bool _AllowBorders)
        {
            AllowHeading = _AllowHeading;
            AllowTextAlign = _AllowTextAlign;
            AllowTextIndent = _AllowTextIndent;
            AllowLineHeight = _AllowTextIndent;
            AllowLineHeight = _AllowLineHeight;
            AllowColor = _AllowColor;
            AllowBackground = _AllowBackground;
            AllowFontStyle = _AllowFontStyle;
            AllowMargin = _AllowMargin;
            AllowBorders = _AllowBorders;
        }
    }

    class HtmlAttributesWriter
    {
        /// <summary>
        /// All nine switches are on, so paragraphs accept every category.
        /// </summary>
        private static SupportedAttributes SupportedParagraphAttributes = new SupportedAttributes(true, true, true, true, true, true, true, true, true);
        /// <summary>
        /// All nine switches are off, so tables accept none of the categories.
        /// </summary>
        private static SupportedAttributes SupportedTableAttribtutes = new SupportedAttributes(false, false, false, false, false, false, false, false, false);

        public HtmlAttributesWriter()
        {
        }

        /// <summary>
        /// Writes the attributes of an tag given by given <see cref="HtmlProperties"/> Object.
        /// </summary>
        /// <param name="properties">The HtmlPropeties containing the attributes</param>
        /// <param name="writer">The XmlWriter to write the attributes to</param>
        public void Write(HtmlProperties properties, XmlWriter writer)
        {   
        }
    }
}
