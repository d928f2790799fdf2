/*
 * Contract for an authenticator that requests an OAuth token pair and reports failure through its
 * error properties.
 */
namespace SmartPreviewService.Fetchers.Authentication
{
    public interface IAuthentication
    {

        bool HasErrors { get; set; }
        string Error { get; set; }
        string ErrorDescription { get; set; }

        OAuthTokenPair DoTokensRequest();
    }
}
