namespace SmartPreviewAppWeb.Logging
{
    /// <summary>
    /// Names the logs the app web writes to.
    /// </summary>
    public enum LoggerType
    {
        SmartPreviewApplicationLogger
    }
}
