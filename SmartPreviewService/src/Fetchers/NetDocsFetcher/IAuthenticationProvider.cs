/*
 * Contract for an authentication provider that holds an access token, refresh token, auth code and
 * server address. It is initialised from name/value parameters, reads the existing configuration
 * and saves new token settings into it.
 */
using System.Collections.Generic;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

namespace SmartPreviewService.Fetchers.NetDocsFetcher
{
    public interface IAuthenticationProvider
    {
        string AccessToken { get; set; }
        string RefreshToken { get; set; }
        string AuthCode { get; set; }
        string ServerAddress { get; set; }
        void Initiallize(List<NameValuePair<string, object>> parameters);
        void SaveNewTokensToXml(configuration configuration, configurationFetcher fetcherConfig, string newSettings);
        configuration GetExistingConfiguration();
    }
}
