using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;

namespace SmartPreviewService.Fetchers.SmartKnowledge
{
    /// <summary>
    /// The SmartKnowledge fetcher settings: the SmartHub address, the Azure AD application that
    /// signs in to it and the tokens it got.
    /// </summary>
    public class SmartKnowledgeFetcherUISettings
    {
        public string SmartHubAddress { get; set; }
        public string MSLoginEndpoint { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Scope { get; set; }

        public SmartKnowledgeFetcherUISettings()
        {
        }

        /// <summary>
        /// Reads the stored (encrypted) settings of the fetcher; a missing key stays null.
        /// </summary>
        public SmartKnowledgeFetcherUISettings(configurationFetcher fetcherConfig)
        {
            var parameters = Util.GetParameters(SingleServerEncryptor.Decrypt(fetcherConfig?.settings));

            SmartHubAddress = Util.GetSpecificParameter(parameters, "SmartHubAddress");
            MSLoginEndpoint = Util.GetSpecificParameter(parameters, "MSLoginEndpoint");
            TenantId = Util.GetSpecificParameter(parameters, "TenantId");
            ClientId = Util.GetSpecificParameter(parameters, "ClientId");
            ClientSecret = Util.GetSpecificParameter(parameters, "ClientSecret");
            AccessToken = Util.GetSpecificParameter(parameters, "AccessToken");
            RefreshToken = Util.GetSpecificParameter(parameters, "RefreshToken");
            Scope = Util.GetSpecificParameter(parameters, "Scope");
        }
    }
}
