/*
 * Enums for tab-stop alignment and for the fill pattern drawn at a tab.
 */
namespace RallaRen.LayoutEngine
{
    public enum TabStopType
    {
        Left,
        Center,
        Right,
    }

    public enum TabPattern
    {
        None,
        Dot,
        Hyphen,
        Underscore,
        Heavy,
        MiddleDot,
    }
}
