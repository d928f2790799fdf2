using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    /// <summary>
    /// StorageProvider. It is used for separating content sources with a different page conversion rules for 
    /// a specified document.
    /// </summary>
    public interface IPreviewStorage
    {
		DocumentContainer GetDocumentContainer(int documentContainerId);
        /// <summary>
        /// The cachedResources argument lists resources the caller already holds, alongside the
        /// container, Lucene document and page number that identify the page.
        /// </summary>
        DocumentPage GetDocumentPage(int documentContainerId, int luceneDocumentId, int pageNumber, string[] cachedResources);
        /// <summary>
        /// Returns an int, taken here as the id other members of this interface accept.
        /// </summary>
        int InsertDocument(DocumentContainer documentContainer);
        void DeleteDocument(int documentContainerID);
        /// <summary>
        /// Previews to remove are passed together as one XML string.
        /// </summary>
        void DeletePreviewsFromCache(string xml);
        string GetDatabaseSize();
        int GetPreviewsNumber();
        /// <summary>
        /// Thumbnails are addressed by the same three keys as pages and read and written as raw
        /// bytes.
        /// </summary>
        byte[] GetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber);
        void SetPageThumbnail(int documentContainerId, int luceneDocumentId, int pageNumber, byte[] thumbnail);
    }
}
