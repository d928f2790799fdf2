/*
 * Contract for a logger that accepts a single free-form text message.
 */
namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
    public interface IExtendedLoggingProvider
    {
        void LogString(string message);
    }
}
