/*
 * Lets an administrator search document reviews by URL and/or text, page through the results ten
 * at a time and delete selected reviews. A search binds the first page and sets the page count on
 * the review control. Pager links rerun the same search at a page offset. Deletion sends the
 * selected reviews to the repository as XML and then reruns the first-page search. All queries go
 * through one IReviewRepository, built from SQL configuration connection-string providers unless
 * another is assigned through the DocumentReviewRepository property.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Linq;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;

using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Common.UserProfiles;

using log4net;

using WebAdmin.Controls;

namespace WebAdmin
{
    public class ManageReviews : PageWithPreCondition
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(ManageReviews));
        private IReviewRepository m_ReviewRepository = new DocumentReviewRepository(new UserProfilesConnectionStringProvider(new SqlConfigurationConnectionStringProvider()));

        protected Label lblErrorMessage;
        protected Literal litUrl;
        protected TextBox tbDocumentUrl;
        protected Literal litText;
        protected TextBox tbQuery;
        protected Button btnSearch;
        protected Button btnCancel;
        protected ReviewControl ctrlReviews;

        /// <summary>
        /// Write-only, so callers can replace the repository before any handler uses it.
        /// </summary>
        public IReviewRepository DocumentReviewRepository
        {
            set { m_ReviewRepository = value; }
        }

        protected override PagePreCondition PreCondition
        {
            get { return new RequireFarmConnectionPreCondition(new LongRunningTaskPreCondition()); }
        }

        private const string PageTitle = "Manage Reviews";
        private const string PageSubTitle = "Reviews";
        private const string XmlRootAttributeName = "Reviews";
        private const string ReviewNodeName = "Review";
        private const string ReviewIdAttributeName = "ID";
        private const string UserIdAttributeName = "UserID";
        private const string ErrorMessage = "Please specify either a URL or a term to search";
        /// <summary>
        /// Used both for the page count and for the offsets of pager links.
        /// </summary>
        private const int PageSize = 10;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                Title = PageTitle;
                ((MasterPage) Master).SubTitle = PageSubTitle;
            }
        }

        protected void btnSearch_Click(object sender, EventArgs e)
        {
            LoadData();
        }

        private void LoadData()
        {
            // When both search fields are empty nothing is queried or rebound; only the error
            // label changes.
            if (IsIncomingDataValid())
            {
                try
                {
                    int totalRecords;
                    List<DocumentReview> result = m_ReviewRepository.SearchReviews(tbQuery.Text, tbDocumentUrl.Text, 0, PageSize, out totalRecords);
                    // The division is done in double so partial pages round up: 25 records give
                    // 2.5 and so 3 pages, while 0 records give 0 pages.
                    ctrlReviews.PagesCount = (int)Math.Ceiling(totalRecords / (double)PageSize);
                    BindControl(result);
                }
                catch (Exception ex)
                {
                    // Search failures are only logged; no message is shown and the control is not
                    // rebound.
                    m_Log.Error("An error has occured during the processing the search request.", ex);
                }
            }
        }

        protected void DeleteButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The selection list is cleared only after the delete succeeds, then the first
                // page is reloaded with the current search, which also refreshes the page count.
                m_ReviewRepository.DeleteReviews(SerializeListOfIDs(ctrlReviews.ReviewsToDelete).ToString());
                ctrlReviews.ReviewsToDelete.Clear();
                LoadData();
            }
            catch (Exception ex)
            {
                // The exception's own message is shown to the user.
                HandleException(ex.Message);
                m_Log.Error("An error has occurred during deleting selected reviews from database.", ex);
            }
        }

        protected void pagerLink_Click(object sender, EventArgs e)
        {
            var linkControl = (LinkButton)sender;
            if (linkControl != null)
            {
                int totalRecords;
                // The link text is the page number counted from 1. Page 3 starts at offset 20,
                // as LoadData starts the first page at 0.
                var result = m_ReviewRepository.SearchReviews(
                    tbQuery.Text, tbDocumentUrl.Text,
                    (int.Parse(linkControl.Text) - 1) * PageSize, PageSize, out totalRecords);
                // The page count set by the last LoadData is left as it is.
                BindControl(result);
            }
        }

        /// <summary>
        /// Bind Control
        /// </summary>
        /// <param name="dataSource">Data to bind</param>
        private void BindControl(List<DocumentReview> dataSource)
        {
            ctrlReviews.DataSource = dataSource;
            ctrlReviews.DataBind();
        }

        /// <summary>
        /// Initial Validation of the search criteria
        /// </summary>
        private bool IsIncomingDataValid()
        {
            // Either field alone is enough; only when both are empty does it fail, after clearing
            // any earlier message.
            var inputValid = true;
            lblErrorMessage.Text = string.Empty;
            if (string.IsNullOrEmpty(tbDocumentUrl.Text) &&
                string.IsNullOrEmpty(tbQuery.Text))
            {
                inputValid = false;
                lblErrorMessage.Text = ErrorMessage;
            }
            return inputValid;
        }

        /// <summary>
        /// Handle Exceptions
        /// </summary>
        /// <param name="errorMessage">message from the Exception</param>
        private void HandleException(string errorMessage)
        {
            lblErrorMessage.Text = errorMessage;
        }

        /// <summary>
        /// Builds a Reviews root with one Review element per review, whose ID attribute carries the
        /// document ID and UserID the user ID; an empty list gives the root element alone.
        /// </summary>
        private static XDocument SerializeListOfIDs(IEnumerable<DocumentReview> reviews)
        {
            var result = new XDocument();
            var rootNode = new XElement(XmlRootAttributeName);
            result.Add(rootNode);
            foreach (var review in reviews)
            {
                var newElement = new XElement(ReviewNodeName,
                                               new XAttribute(ReviewIdAttributeName, review.DocumentID),
                                               new XAttribute(UserIdAttributeName, review.UserID));
                rootNode.Add(newElement);
            }
            return result;
        }
    }
}
