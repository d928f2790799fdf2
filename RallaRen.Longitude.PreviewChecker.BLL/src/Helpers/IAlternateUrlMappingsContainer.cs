/*
 * Contract for resolving alternate index URLs and checking URLs or text against them.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.Helpers
{
    public interface IAlternateUrlMappingsContainer
    {
        string GetIndexUrl(string uri);
        bool IsItIndexUrl(string givenUrl, string urlToCheck);
        bool IsStringContainsIndexUrl(string givenUrl, string stringToCheck);
    }
}
