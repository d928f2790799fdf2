/*
 * Describes app registrations for Newtonsoft.Json, each giving a server name with its client ID
 * and secret under the JSON keys shown.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SmartPreviewService.Fetchers.NetDocsFetcher
{ 
    public class AppRegistrationsModel
    {
        [JsonProperty("AppRegistrations")]
        public List<AppRegistration> AppRegistrations { get; set; }

        /// <summary>
        /// The empty list keeps AppRegistrations non-null when the JSON omits the key.
        /// </summary>
        public AppRegistrationsModel()
        {
            AppRegistrations = new List<AppRegistration>();
        }
    }

    public class AppRegistration
    {
        [JsonProperty("serverName")]
        public string ServerName { get; set; }
        [JsonProperty("clientId")]
        public string ClientId { get; set; }
        [JsonProperty("clientSecret")]
        public string ClientSecret { get; set; }
    }
}
