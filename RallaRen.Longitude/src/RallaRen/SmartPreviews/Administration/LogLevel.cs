/*
 * String names for log levels, as written in logs; Warning's value is "WARN".
 */
namespace RallaRen.SmartPreviews.Administration
{
    public static class LogLevel
    {
        public const string Debug = "DEBUG";
        public const string Info = "INFO";
        public const string Warning = "WARN";
        public const string Error = "ERROR";
    }
}
