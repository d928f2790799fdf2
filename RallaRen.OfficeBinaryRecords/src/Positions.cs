namespace RallaRen
{
    /// <summary>MSOPOSH: the horizontal alignment of a shape (the posh property).</summary>
    public enum HorizontalPos
    {
        DefaultAbsolute = 0,
        Left = 1,
        Center = 2,
        Right = 3,
        Inside = 4,
        Outside = 5,
    }

    /// <summary>MSOPOSRELH: what a shape's horizontal position is relative to (posrelh).</summary>
    public enum HorizontalRelativePos
    {
        DefaultMargin = 1,
        Page = 2,
        Text = 3,
        Char = 4,
    }

    /// <summary>MSOPOSV: the vertical alignment of a shape (the posv property).</summary>
    public enum VerticalPos
    {
        DefaultAbsolute = 0,
        Top = 1,
        Center = 2,
        Bottom = 3,
        Inside = 4,
        Outside = 5,
    }

    /// <summary>MSOPOSRELV: what a shape's vertical position is relative to (posrelv).</summary>
    public enum VerticalRelativePos
    {
        DefaultMargin = 1,
        Page = 2,
        Text = 3,
        Line = 4,
    }
}
