namespace RallaRen.FastProxyService.Interfaces
{
    /// <summary>
    /// Interface which represents a service that provides a new session id
    /// </summary>
    public interface ISessionIdProvider
    {
        /// <summary>
        /// Gives the id that groups the metadata saved in one run via SaveCrawledDocumentMetadata.
        /// </summary>
        int GetNewSessionId();
    }
}
