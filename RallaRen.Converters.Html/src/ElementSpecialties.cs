/*
 * Declares enumerations for border widths and styles, and element-category bit flags, powers of
 * two from 2 upward, that tags combine and test by mask.
 */
namespace RallaRen
{
    enum BorderWidthValues { length, thin, medium, thick }
    enum BorderStyleValues { none, hidden, dotted, dashed, solid, Double, groobe, inset, outset, inherit }

    [System.Flags]
    enum ElementType
    {
        None = 0,
        Container = 2,
        Paragraph = 4,
        TablePart = 8,
        Table = 16,
        Body = 32,
        Row = 64,
        Cell = 128,
        Break = 256,
        ListItem = 512,
        IgnoreDoubleBreak = 1024,
        Anchor = 2048
    }
}
