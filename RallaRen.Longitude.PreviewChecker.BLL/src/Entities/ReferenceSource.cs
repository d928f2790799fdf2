/*
 * Places where a document reference can be found: two databases, three service logs and three
 * folders.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public enum ReferenceSource
    {
        ConfigurationDatabase,
        PreviewCacheDatabase,
        ConversionLog,
        SpsMonitoringServiceLog,
        FastProxyServiceLog,
        TempFolder,
        IncomingFolder,
        TransferFolder
    }
}
