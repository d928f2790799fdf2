/*
 * Deletes document reviews by sending the review repository an XML list of review keys. The URL
 * overload first fetches that document's reviews from the same repository.
 */
namespace RallaRen.Library.Domain.Services
{
    using RallaRen.Library.DAL.Repositories.Interfaces;
    using log4net;
    using System.Collections.Generic;
    using RallaRen.Library.Entities;
    using RallaRen.Library.Domain.Services.Interfaces;
    using System.Xml.Linq;

    public class ReviewService : IReviewService
    {
        private const string XmlRootAttributeName = "Reviews";
        private const string ReviewNodeName = "Review";
        private const string ReviewIdAttributeName = "ID";
        private const string UserIdAttributeName = "UserID";

        private IReviewRepository m_ReviewRepository;

        public ReviewService(IReviewRepository reviewRepository)
        {
            this.m_ReviewRepository = reviewRepository;
        }

        /// <summary>
        /// Builds &lt;Reviews&gt;&lt;Review ID=".." UserID=".."/&gt;...&lt;/Reviews&gt;, where ID
        /// holds the review's DocumentID. An empty sequence gives a Reviews element with no
        /// children.
        /// </summary>
        private static XDocument SerializeListOfIDs(IEnumerable<DocumentReview> reviews)
        {
            XDocument xml = new XDocument();
            XElement xmlRoot = new XElement(XmlRootAttributeName);
            xml.Add(xmlRoot);

            foreach (var review in reviews)
            {
                XElement xmlId = new XElement(ReviewNodeName,
                    new XAttribute(ReviewIdAttributeName, review.DocumentID),
                    new XAttribute(UserIdAttributeName, review.UserID));
                xmlRoot.Add(xmlId);
            }

            return xml;
        }

        public void DeleteReviews(string documentUrl)
        {
            DeleteReviews(this.m_ReviewRepository.GetReviewsByDocumentUri(documentUrl));
        }

        /// <summary>
        /// XDocument.ToString() writes indented XML here. The XML built in DeletePreviewService is
        /// written with formatting disabled instead.
        /// </summary>
        public void DeleteReviews(IEnumerable<DocumentReview> reviews)
        {
            this.m_ReviewRepository.DeleteReviews(SerializeListOfIDs(reviews).ToString());
        }
    }
}
