/*
 * Maps only access_token from the token reply; other JSON fields are ignored during
 * deserialization.
 */
using Newtonsoft.Json;

namespace SmartPreviewService.Fetchers.Egynte.Models
{
    public class EgnyteAuthenticationTokenResult
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }        
    }
}
