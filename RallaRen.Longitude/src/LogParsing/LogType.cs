/*
 * Log categories, with Undefined as the default zero value.
 */
namespace RallaRen.Longitude.LogParsing
{
    public enum LogType
    {
        Undefined,
        Import,
        WebAdmin,
        Longitude,
        Errors
    }
}
