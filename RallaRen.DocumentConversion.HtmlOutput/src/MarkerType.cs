/*
 * Two-value internal enum telling a marker's start from its end.
 */
namespace RallaRen.DocumentConversion.HtmlOutput
{
    internal enum MarkerType
    {
        MarkerStart,
        MarkerEnd
    }
}
