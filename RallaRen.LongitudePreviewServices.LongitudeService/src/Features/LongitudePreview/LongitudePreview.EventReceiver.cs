/*
 * A SharePoint feature receiver that sets up the preview service. On install it raises WCF message
 * size, reader quota and timeout limits for two service endpoints. On activation it creates the
 * service and its instance, then registers default fetcher type mappings for four URL scheme
 * templates. A mapping is registered only when no mapping with that key exists, compared
 * case-insensitively, so activating again leaves existing mappings untouched. Deactivation and
 * uninstall do nothing.
 */
using System.Linq;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;
using System.Security;
using ILog = RallaRen.Longitude.Logging.ILongitudeLog;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Features.LongitudePreview
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("f2e7edc3-cf4e-42be-9755-e4cee98bfd7c")]
    public class LongitudePreviewEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Created once per type, when the class is first used, and named after the class.
        /// </summary>
        private static readonly ILog m_Log =
            new Longitude.Logging.SharePoint.ASLogManager()
                .GetLogger(typeof(LongitudePreviewEventReceiver).Name);

        /// <summary>
        /// Builds WCF settings with every size and reader quota at int.MaxValue and 5-minute open,
        /// close and receive timeouts. It stores them in the farm content service under the given
        /// endpoint name and persists them with Update; assigning replaces whatever was stored
        /// under that name before.
        /// </summary>
        public static void ConfigureWebServiceQuotas(string webServiceName)
        {
            var wcfSettings = new SPWcfServiceSettings
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                OpenTimeout = TimeSpan.FromMinutes(5),
                CloseTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(5),
                ReaderQuotasMaxDepth = int.MaxValue,
                ReaderQuotasMaxStringContentLength = int.MaxValue,
                ReaderQuotasMaxArrayLength = int.MaxValue,
                ReaderQuotasMaxBytesPerRead = int.MaxValue,
                ReaderQuotasMaxNameTableCharCount = int.MaxValue
            };
            var service = SPWebService.ContentService;
            service.WcfServiceSettings[webServiceName] = wcfSettings;
            service.Update();
        }

        /// <summary>
        /// These strings become the keys of the mappings, in the same scheme-plus-trailing-star
        /// form that the fetcher page's URL template validator requires.
        /// </summary>
        private const string SpworksTemplate = "spworks://*";
        private const string FileTemplate = "file://*";
        private const string HttpTemplate = "http://*";
        private const string HttpsTemplate = "https://*";

        [SecuritySafeCritical]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The service and its instance are created before any fetcher mappings are registered.
            ServiceHelper.CreateLongitudePreviewServiceWithServiceInstance();
            var locatorConfig =
                SharePointServiceLocator.GetCurrent()
                    .GetInstance<ILongitudeServiceLocatorConfig>();
            // Read once: the checks below test this snapshot, not mappings added during this call.
            var registeredFetchers = locatorConfig.GetTypeMappings();
            RegisterFetcher<LongitudeConnectorFrameworkFetcher.ConnectorFrameworkFetcher>(
                SpworksTemplate, locatorConfig, registeredFetchers);
            RegisterFetcher<LongitudeFileSystemFetcher.FileSystemFetcher>(
                FileTemplate, locatorConfig, registeredFetchers);
            // The SharePoint fetcher handles both http and https, so it is registered under two
            // separate keys.
            RegisterFetcher<LongitudeSharePointFetcher.SharePointFetcher>(
                HttpTemplate, locatorConfig, registeredFetchers);
            RegisterFetcher<LongitudeSharePointFetcher.SharePointFetcher>(
                HttpsTemplate, locatorConfig, registeredFetchers);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // The keys here are the .svc file names of the two endpoints, plain and REST.
            ConfigureWebServiceQuotas("longitudepreviewservice.svc");
            ConfigureWebServiceQuotas("longitudepreviewservicerest.svc");
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        [SecuritySafeCritical]
        private void RegisterFetcher<TFetcher>(string template, ILongitudeServiceLocatorConfig locatorConfig, System.Collections.Generic.IEnumerable<TypeMapping> registeredFetchers) where TFetcher : Fetcher, new()
        {
            // Only the key is compared, not the mapped types, so any mapping with the same key
            // blocks registration, whatever type it maps.
            if (!registeredFetchers.Any(a => a.Key.Equals(template, StringComparison.InvariantCultureIgnoreCase)))
                locatorConfig.RegisterTypeMapping<Fetcher, TFetcher>(template);
        }
    }
}
