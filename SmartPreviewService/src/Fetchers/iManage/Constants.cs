/*
 * Setting names, status strings and URL format templates used by the iManage fetcher code.
 */
namespace SmartPreviewService.Fetchers.iManage
{
    public static class Constants
    {
        internal const string CLIENT_ID_SETTING_NAME = "ClientId";
        internal const string CLIENT_SECRET_SETTING_NAME = "ClientSecret";
        internal const string ACCESS_TOKEN_SETTING_NAME = "AccessToken";
        internal const string REFRESH_TOKEN_SETTING_NAME = "RefreshToken";
        internal const string SERVERADDRESS_SETTING_NAME = "ServerAddress";
        internal const string NOT_AUTHENTICATED = "not-authenticated";
        internal const string NON_AUTHENTICATED = "non-authenticated";
        internal const string CUSTOMER_ID_KEY = "customerIdKey";
        internal const string BASE_ENDPOINT = "{0}/api/v2/customers/{1}/libraries/{2}/documents/{3}";
        /// <summary>
        /// {0} takes the server base. A base ending in '/' would produce a double slash before
        /// "auth".
        /// </summary>
        internal const string TOKEN_EXCHANGE_ENDPOINT = "{0}/auth/oauth2/token";
    }
}
