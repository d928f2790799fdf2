/*
 * Contract for deleting document reviews, either found by document URL or given directly.
 */
namespace RallaRen.Library.Domain.Services.Interfaces
{
    using System.Collections.Generic;
    using RallaRen.Library.Entities;

    public interface IReviewService
    {
        void DeleteReviews(string doumentUrl);

        void DeleteReviews(IEnumerable<DocumentReview> reviews);
    }
}
