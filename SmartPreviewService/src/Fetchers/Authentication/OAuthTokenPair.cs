/*
 * Holds the two tokens that each DoTokensRequest returns; unset fields stay null.
 */
namespace SmartPreviewService.Fetchers.Authentication
{
    public class OAuthTokenPair
    {
        public string AccessToken;
        public string RefreshToken;
    }
}
