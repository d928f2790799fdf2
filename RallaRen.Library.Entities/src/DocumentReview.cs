/*
 * Plain data holders for one user's review of a document and for the rating summary over a
 * document's reviews. Neither type checks or derives any value, so the range of Rating is up to
 * whoever fills it.
 */
using System;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// A user's review of a document; DocumentID is the processed document id.
    /// </summary>
    public class DocumentReview : BaseEntity
    {
        public int DocumentID { get; set; }
        public Guid UserID { get; set; }
        public string DocumentUri { get; set; }
        public string Author { get; set; }
        public int Rating { get; set; }
        public string ReviewTitle { get; set; }
        public string ReviewText { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
    }

    public class DocumentRatingStatistics
    {
        public double AverageRating { get; set; }
        public int ReviewsCount { get; set; }
    }
}
