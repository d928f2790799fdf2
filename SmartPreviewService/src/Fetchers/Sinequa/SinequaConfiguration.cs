using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;

namespace SmartPreviewService.Fetchers.Sinequa
{
    /// <summary>
    /// The Sinequa fetcher settings: the server and its NTLM account, the API account and profile,
    /// the property holding the document URL, the properties shown and the stylesheet that renders them.
    /// </summary>
    public class SinequaConfiguration
    {
        public string SinequaUrl { get; set; }
        public string NTLMUsername { get; set; }
        public string NTLMPassword { get; set; }
        public string APIDomain { get; set; }
        public string APIUsername { get; set; }
        public string APIPassword { get; set; }
        public string ProfileName { get; set; }
        public string DocUrlPropertyName { get; set; }
        public List<string> PropsToInclude { get; set; } = new List<string>();
        public string XslPath { get; set; }

        public SinequaConfiguration()
        {
        }

        /// <summary>
        /// Reads the stored (encrypted) settings under the keys ExtractSettings writes.
        /// </summary>
        public SinequaConfiguration(configurationFetcher fetcherConfig)
        {
            var parameters = Util.GetParameters(SingleServerEncryptor.Decrypt(fetcherConfig?.settings));

            SinequaUrl = Util.GetSpecificParameter(parameters, "SinequaUrl");
            NTLMUsername = Util.GetSpecificParameter(parameters, "NtlmUsername");
            NTLMPassword = Util.GetSpecificParameter(parameters, "NtlmPassword");
            APIDomain = Util.GetSpecificParameter(parameters, "ApiDomain");
            APIUsername = Util.GetSpecificParameter(parameters, "ApiUsername");
            APIPassword = Util.GetSpecificParameter(parameters, "ApiPassword");
            ProfileName = Util.GetSpecificParameter(parameters, "ProfileName");
            DocUrlPropertyName = Util.GetSpecificParameter(parameters, "DocUrlPropertyName");
            PropsToInclude = (Util.GetSpecificParameter(parameters, "PropsToIncludeSettingName") ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            XslPath = Util.GetSpecificParameter(parameters, "XslPath");
        }
    }
}
