/*
 * Picks the IAccessChecker implementation for a request from the SetupMode app setting. It passes
 * the checker the security context and the source name and level read through ConfigManager.
 * Sharepoint gives a search-based checker, SmartHub gives a FederatorService built from the raw
 * context token, and any other value gives a checker that grants every path.
 */
using System.Configuration;
using SmartPreview.Common;
using SmartPreview.Federator;
using SmartPreviewAppWeb.Logging;
using SmartPreviewAppWeb.Managers;

namespace SmartPreviewAppWeb.Authorization
{
    /// <summary>
    ///     Factory for IAccessChecker instances. Determines the type of access checker to return based on the configuration in the web.config
    /// </summary>
    public static class AccessCheckerFactory
    {
        public static IAccessChecker GetInstance(SecurityContext securityContext)
        {
            var configurationManager = new ConfigManager(securityContext);

            var cloudConfiguration = configurationManager.LoadConfiguration();
            var modeString = ConfigurationManager.AppSettings["SetupMode"];
            SetupMode setupMode = SetupMode.Sharepoint;
            // The TryParse result is ignored. A missing or unrecognized setting makes TryParse
            // write the enum's zero value into setupMode, which replaces the Sharepoint initial
            // value.
            System.Enum.TryParse(modeString, out setupMode);

            SmartPreviewLogger.Info($"[AccessCheckerFactory] Using '{setupMode.ToString()}' to check the user access based on web.config SetupMode setting.");

            switch (setupMode)
            {
                case SetupMode.Sharepoint:
                    return new SharePointAccessChecker(securityContext, cloudConfiguration.sourceName, cloudConfiguration.sourceLevel);
                case SetupMode.SmartHub:
                    return new FederatorService(securityContext.ContextToken, cloudConfiguration.sourceName, cloudConfiguration.sourceLevel);
                default:
                    return new PublicAccessChecker();
            }
        }
    }
}
