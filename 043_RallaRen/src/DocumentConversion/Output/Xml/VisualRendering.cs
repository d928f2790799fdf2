namespace RallaRen.DocumentConversion.Output.Xml
{
    public enum VerticalRelativeTo
    {
        Margin,
        Page,
        Paragraph,
        Line,
        Text,
        Character,
        TopMargin,
        BottomMargin,
        InsideMargin,
        OutsideMargin,
        None,
        Cell
    }
    public enum HorizontalRelativeTo
    {
        Margin,
        Page,
        Column,
        Text,
        Character,
        LeftMargin,
        RightMargin,
        InsideMargin,
        OutsideMargin,
        None,
        Cell
    }
}
