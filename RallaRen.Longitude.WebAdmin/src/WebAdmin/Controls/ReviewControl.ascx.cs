/*
 * Lists document reviews grouped by document, lets the user tick reviews for deletion and raises
 * events for the host page to act on. The review list, the pages count and the reviews to delete
 * all live in Session. The host sets DataSource and PagesCount and reads ReviewsToDelete after
 * ButtonDeleteClick. Each load rebinds the repeater from Session, which also rebuilds the pager
 * links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using RallaRen.Library.Entities;

namespace WebAdmin.Controls
{

    public class ReviewControl : UserControl
    {

        #region Consts

        private const string documentIDFieldName = "documentID";
        private const string userIDFieldName = "userID";

        private const string reviewsTemporaryObject = "reviewsDataSource";
        private const string reviewsToDelete = "reviewsToDelete";

        private const string pagesCount = "pagesCount";

        private const string defaultPagerID = "linkBtn";

        private const string gridControlName = "gvReviews";
        private const string checkboxControlName = "chDelete";

        private const string nonBreakingSpace = "&nbsp;";

        #endregion

        #region Designer Controls

        protected ScriptManager scriptMamager;
        protected UpdatePanel updPanel;
        protected Repeater rpItems;
        protected Panel pnlPager;
        protected Button btnDelete;

        #endregion

        #region Events

        public event EventHandler ButtonDeleteClick;
        public event EventHandler PagerLinkClick;

        #endregion

        #region Public Properties

        /// <summary>
        /// Reset to an empty list on the first load and refilled from the checked rows on each
        /// delete click.
        /// </summary>
        public List<DocumentReview> ReviewsToDelete
        {
            get
            {
                return (List<DocumentReview>)Session[reviewsToDelete];
            }
            set
            {
                Session[reviewsToDelete] = value;
            }
        }

        public List<DocumentReview> DataSource
        {
            get
            {
                return (List<DocumentReview>)Session[reviewsTemporaryObject];
            }
            set
            {
                Session[reviewsTemporaryObject] = value;
            }
        }

        /// <summary>
        /// Reading throws if nothing was stored, so the host must set it before a non-null
        /// DataSource is bound.
        /// </summary>
        public int PagesCount
        {
            get
            {
                return (int)Session[pagesCount];
            }
            set
            {
                Session[pagesCount] = value;
            }
        }

        #endregion

        #region Page Events

        protected override void OnLoad(EventArgs e)
        {
            if (!IsPostBack)
            {
                ReviewsToDelete = new List<DocumentReview>();
            }

            // Binding on every load, postbacks included, recreates the dynamic pager buttons
            // before postback events are raised, so their clicks reach lnkPager_Click.
            BindRepeater();

            base.OnLoad(e);
        }

        public override void DataBind()
        {
            BindRepeater();
        }

        #endregion

        #region Repeater Iems Create

        protected void rpItems_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {

            // Each data item is one group built by BindRepeater, which is also the sequence of
            // reviews for one document.
            IEnumerable<DocumentReview> reviews = e.Item.DataItem as IEnumerable<DocumentReview>;

            GridView gridView = (GridView)e.Item.FindControl(gridControlName);

            if (gridView != null)
            {
                gridView.DataSource = reviews;
                gridView.DataBind();
            }

        }

        #endregion

        #region Events Handlers

        /// <summary>
        /// The sender is the clicked LinkButton, whose Text is the page number.
        /// </summary>
        private void lnkPager_Click(object sender, EventArgs e)
        {
            if (PagerLinkClick != null)
            {
                PagerLinkClick(sender, e);
            }
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            UpdateReviewsToDelete();

            if (ButtonDeleteClick != null)
            {
                // Raised after ReviewsToDelete is refilled, so handlers can read the selection.
                ButtonDeleteClick(this, e);
            }
        }

        #endregion

        #region Repeater Manipulation Methods

        private void BindRepeater()
        {
            if (DataSource != null)
            {
                // Groups reviews by DocumentUri and orders the groups by that key, so each
                // repeater item holds every review of one document; e.g. three reviews on two URIs
                // give two items.
                rpItems.DataSource = (from i in DataSource
                                      group i by i.DocumentUri into grItems
                                      orderby grItems.Key
                                      select grItems);
                rpItems.DataBind();

                CreatePagingControl();

                ChangeDeleteButtonVisibility();

            }

        }

        public void CreatePagingControl() 
        {

            // Built only for more than one page; e.g. PagesCount 3 gives links linkBtn1 to
            // linkBtn3 with texts 1 to 3, each followed by a non-breaking space.
            if (PagesCount > 1)
            {

                // OnLoad and DataBind can both build links in one request, so clearing first keeps
                // the IDs unique.
                pnlPager.Controls.Clear();

                for (int i = 0; i < PagesCount; i++)
                {

                    LinkButton button = new LinkButton();

                    button.ID = defaultPagerID + (i + 1).ToString();
                    button.Text = (i + 1).ToString();
                    button.Click += new EventHandler(lnkPager_Click);

                    pnlPager.Controls.Add(button);

                    Literal literal = new Literal();

                    literal.Text = nonBreakingSpace;

                    pnlPager.Controls.Add(literal);

                }

            }

        }

        private void UpdateReviewsToDelete()
        {

            // Rebuilt from scratch, so only rows checked in this postback count.
            ReviewsToDelete.Clear();

            if (rpItems.Controls.Count > 0)
            {

                foreach (RepeaterItem item in rpItems.Controls)
                {

                    GridView gridView = (GridView)item.FindControl(gridControlName);

                    foreach (GridViewRow row in gridView.Rows)
                    {

                        CheckBox checkBox = (CheckBox)row.FindControl(checkboxControlName);

                        if (checkBox != null && checkBox.Checked)
                        {

                            DocumentReview review = GetCheckedReview(row);

                            if (review != null)
                            {
                                ReviewsToDelete.Add(review);
                            }

                        }

                    }

                }

            }

        }

        private DocumentReview GetCheckedReview(GridViewRow row)
        {

            DocumentReview result = null;

            if (row != null)
            {

                // The row's hidden fields carry the key pair; int.Parse and the Guid constructor
                // throw on malformed values.
                int documentId = int.Parse(((HiddenField)row.FindControl(documentIDFieldName)).Value);

                Guid userId = new Guid(((HiddenField)row.FindControl(userIDFieldName)).Value);

                // Matches document ID and user ID together and returns the first match, or null if
                // none matches.
                result = DataSource.Find(r => r.DocumentID == documentId && r.UserID == userId);

            }

            return result;

        }

        private void ChangeDeleteButtonVisibility()
        {
            btnDelete.Visible = DataSource.Count > 0;
        }

        #endregion

    }

}
