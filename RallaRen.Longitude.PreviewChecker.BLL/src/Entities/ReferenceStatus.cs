/*
 * Outcome level of a single reference: success, informational or error.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public enum ReferenceStatus
    {
        Success,
        Info,
        Error
    }
}
