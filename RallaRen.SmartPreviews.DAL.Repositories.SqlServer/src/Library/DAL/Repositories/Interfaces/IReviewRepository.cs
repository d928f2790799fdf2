using System.Collections.Generic;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Interfaces
{
    /// <summary>
    /// This interface picks certain methods from the Repository interface to avoid unnecessary calls in the ReviewServiceWrapper
    /// </summary>
    /// <remarks>
    /// Repository interface contains CreateTable method which is not used.
    /// </remarks>
    public interface IReviewRepository : IRepository<DocumentReview>
    {
        /// <summary>
        /// Retrieves reviews by document uri
        /// </summary>
        /// <param name="documentUri">Document uri</param>
        /// <returns>Review dataset</returns>
        List<DocumentReview> GetReviewsByDocumentUri(string documentUri);

        /// <summary>
        /// Gets document statistics by document uri
        /// </summary>
        /// <param name="documentUri">Document uri</param>
        /// <returns>Document statistics</returns>
        DocumentRatingStatistics GetDocumentStatistics(string documentUri);

        /// <summary>
        /// Gets statistics for a list of documents
        /// </summary>
        /// <param name="xml">Xml with document uris for a batch processing</param>
        /// <returns>Dataset with document statistics</returns>
        IDictionary<string, DocumentRatingStatistics> GetDocumentsStatistics(string xml);

        /// <summary>
        /// Publishes document reivew
        /// </summary>
        /// <param name="review">Review datarow</param>
        void PublishReview(DocumentReview review);

        /// <summary>
        /// Search for documents by search query
        /// </summary>
        /// <param name="searchQuery">Search query</param>
        /// <param name="documentUri">Document uri</param>
        /// <param name="positionNumber">Start number of row</param>
        /// <param name="positionCount">End number of row</param>
        /// <param name="resultCount">Rows count</param>
        /// <returns>Dataset with rows</returns>
        List<DocumentReview> SearchReviews(string searchQuery, string documentUri, int positionNumber, int positionCount, out int resultCount);

        /// <summary>
        /// Deletes reviews based on the given xml input
        /// </summary>
        /// <param name="xml">xml input</param>
        void DeleteReviews(string xml);
    }
}
