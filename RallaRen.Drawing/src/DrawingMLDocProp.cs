/*
 * Reads the name, id, description, hidden flag and click hyperlink of a drawing's DocProperties
 * element into readonly values. Create uses the filled constructor only for a DocProperties; any
 * other element, or null, gives empty strings, Hidden false and no hyperlink.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen
{
    class DrawingMLDocProp
    {
        public readonly string Name = string.Empty;
        public readonly string Id = string.Empty;
        public readonly string Description = string.Empty;
        public readonly bool Hidden;
        public HyperlinkOnClick HyperlinkOnClick;

        protected DrawingMLDocProp()
        { }

        protected DrawingMLDocProp(DocProperties docPr)
        {
            if (docPr.Name != null && docPr.Name.HasValue)
            {
                Name = docPr.Name.Value;
            }

            if (docPr.Hidden != null && docPr.Hidden.HasValue)
            {
                Hidden = docPr.Hidden.Value;
            }

            if (docPr.Id != null && docPr.Id.HasValue)
            {
                // The numeric id is kept as text, so an id of 5 becomes "5"; without an id the
                // field stays empty.
                Id = docPr.Id.Value.ToString();
            }

            if (docPr.Description != null && docPr.Description.HasValue)
            {
                Description = docPr.Description.Value;
            }

            // Holds the first hyperlink child element itself, or null when there is none.
            HyperlinkOnClick = docPr.GetFirstChild<HyperlinkOnClick>();
        }

        public static DrawingMLDocProp Create(OpenXmlElement element)
        {
            DrawingMLDocProp result;

            if (element is DocProperties)
            {
                result = new DrawingMLDocProp(element as DocProperties);
            }
            else
            {
                result = new DrawingMLDocProp();
            }
            return result;
        }
    }
}
