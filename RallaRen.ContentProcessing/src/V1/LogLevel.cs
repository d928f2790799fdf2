/*
 * Log severity levels, numbered from Error at 1 up to Debug at 4.
 */
namespace RallaRen.ContentProcessing.V1
{
    public enum LogLevel
    {
        Debug = 4,
        Info = 3,
        Warning = 2,
        Error = 1
    }
}
