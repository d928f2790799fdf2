/* Start of custom using */
using System.Xml.Schema;
using System.Xml.XPath;
using RallaRen.DocumentConversion.Output;
/* End of custom using */
namespace RallaRen
{
    internal enum FontSizeValues
    {
        xxSmall,
        xSmall,
        small,
        medium,
        large,
        xLarge,
        xxLarge,
        smaller,
        larger,
        /// <summary>
        /// The members before this one are keywords that need no number; length and percent are
        /// declared apart from them.
        /// </summary>
        length,
        percent,
        inherit,
    }
}
namespace RallaRen
{
    internal enum HtmlPartType
    {
        Tag,
        Text,
    }
}
namespace RallaRen
{
    internal enum HtmlTagType
    {
        Start,
        Empty,
        End,
        /// <summary>
        /// Text is listed here as a kind of tag, alongside Start, Empty and End, and is not only
        /// the Text of HtmlPartType.
        /// </summary>
        Text,
    }
}
namespace RallaRen
{
    internal enum LayoutState
    {
        Section,
        /// <summary>
        /// The section is the document's level: a table starts straight in it.
        /// </summary>
        Document = Section,
        Paragraph,
        /// <summary>
        /// Table is set to 3 by hand, so no member has the value 2, and TableBody, TableRow and
        /// TableCell follow as 4, 5 and 6.
        /// </summary>
        Table = 3,
        TableBody,
        TableRow,
        TableCell,
    }
}
namespace RallaRen
{
    internal enum LineHeightType
    {
        normal,
        number,
        length,
        percent,
        inherit,
    }
}
namespace RallaRen
{
    internal enum MarginType
    {
        Left,
        Top,
        Right,
        Bottom,
        /// <summary>
        /// Unknown comes after the four sides and has the value 4.
        /// </summary>
        Unknown,
    }
}
namespace RallaRen
{
    internal enum MarginValue
    {
        auto,
        length,
        percent,
    }
}
namespace RallaRen
{
    internal enum PaddingValue
    {
        length,
        percent,
    }
}
namespace RallaRen
{
    internal enum State
    {
        Open,
        /// <summary>
        /// Open is 0, so it is the default for an unset State.
        /// </summary>
        Close,
    }
}
namespace RallaRen
{
    internal enum TextAlignValues
    {
        left,
        right,
        center,
        justify,
    }
}
namespace RallaRen
{
    internal enum TextIndentValues
    {
        lengthUnit,
        percent,
        inherit,
    }
}
