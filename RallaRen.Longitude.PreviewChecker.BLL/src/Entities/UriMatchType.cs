/*
 * How a requested URI matched the found text, from full URI down to none.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public enum UriMatchType
    {
        FullUri,
        FullUriEncoded,
        AamMatch,
        AamMatchEncoded,
        PathAndQuery,
        PathAndQueryEncoded,
        None
    }
}
