/*
 * Contract for a client that loads a document's complete data by id and version, exposes its
 * RestCallsManager, and refreshes the access token.
 */
using SmartPreviewService.Fetchers.NetDocsFetcher.Models;

namespace SmartPreviewService.Fetchers.NetDocsFetcher
{
    public interface IClientWrapper
    {
        DocumentData GetDocumentCompleteData(string docId, string versionNo);
        RestCallsManager GetRestCallsManager();

        void RefreshAccessToken(string clientId, string clientSecret);
    }
}
