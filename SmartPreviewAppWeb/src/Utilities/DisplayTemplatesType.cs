namespace SmartPreviewAppWeb.Utilities
{
    /// <summary>
    /// Which master page gallery folder the display templates go to: "Display Templates/Search" or "/Filters".
    /// </summary>
    public enum DisplayTemplatesType
    {
        Search,
        Filters
    }
}
