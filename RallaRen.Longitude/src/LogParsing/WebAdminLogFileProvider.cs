/*
 * Supplies WebAdminLogs as the base name, so the inherited GetLogFilePath returns
 * WebAdminLogs-yyMMdd.log in the configured log directory for a given date.
 */
namespace RallaRen.Longitude.LogParsing
{
    using RallaRen.Longitude.Administration;

    public class WebAdminLogFileProvider : LogFilePathProvider
    {
        #region Constants and Fields

        private const string LogFileBaseName = "WebAdminLogs";
        
        #endregion

        #region Constructor

        public WebAdminLogFileProvider(ServerSettings settings): base(settings)
        {
            
        }
        #endregion
        #region Protected Methods

        protected override string GetLogFileBaseName()
        {
            return LogFileBaseName;
        }
        #endregion
    }
}
