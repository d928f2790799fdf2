/*
 * Cache that maps a URL to its access URL.
 */
namespace RallaRen.Longitude.SharepointProvider
{
    public interface IUrlMappingCache
    {
        void Add(string url, string accessUrl);
        string GetAccessUrl(string url);
    }
}
