namespace RallaRen.Longitude.Logging.SharePoint
{
    /// <summary>
    /// Log manager of the web front end (web parts, controls); loggers are put under the service type's category.
    /// </summary>
    public class WFELogManager : LogManager
    {
        public WFELogManager(LongitudeServiceType serviceType) : base(serviceType.ToString())
        {
        }
    }
}
