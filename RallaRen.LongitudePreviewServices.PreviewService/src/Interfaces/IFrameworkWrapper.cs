/*
 * Contract with one method that returns the application pool account name as a string.
 */
namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
    public interface IFrameworkWrapper
    {
        string GetApplicationPoolAccountName();
    }
}
