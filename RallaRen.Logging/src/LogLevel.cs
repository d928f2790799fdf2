namespace RallaRen.Logging
{
    /// <summary>
    /// Log levels, from the most verbose to the most severe.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
