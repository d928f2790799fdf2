namespace RallaRen.Longitude.Logging.SharePoint
{
    /// <summary>
    /// Log manager of the code running in the preview service application (application server).
    /// </summary>
    public class ASLogManager : LogManager
    {
        public ASLogManager() : base("AS")
        {
        }
    }
}
