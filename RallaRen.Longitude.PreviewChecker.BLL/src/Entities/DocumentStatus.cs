/*
 * Possible document states with fixed values 0 to 6. The default value, 0, is PreviewAvailable.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public  enum DocumentStatus
    {
        PreviewAvailable = 0,
        ProcessedWithSuccessNoPreview = 1,
        ProcessedWithError = 2,
        StayingInTempFolder = 3,
        StayingInIncomingFolder = 4,
        StayingInTransferFolder = 5,
        NotFound = 6
    }
}
