/*
 * Lets an editor turn two boolean settings on the document viewer web part that is selected in the
 * tool pane on or off, using one checkbox for each setting. OnInit stores the selected web part.
 * CreateChildControls builds the checkboxes. OnPreRender loads each checkbox from the matching
 * property, and ApplyChanges writes the checkbox states back to the properties. Properties are
 * found by name through reflection. Each lifecycle step logs its exception instead of throwing. So
 * if the cast in OnInit fails, ParentWebPart stays null, and the later reflection calls fail
 * inside their own catch blocks.
 */
using System;
using System.Web;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Reflection;
using RallaRen.Longitude.WebParts.SearchWebParts;
using RallaRen.Longitude.Logging.SharePoint;
using RallaRen.Longitude.Logging;
namespace RallaRen.Longitude.WebParts.DocumentViewerWebParts
{
    /// <summary>
    /// This extends provides an interface to 
    /// edit additional properties for the document viewer
    /// </summary>
    [System.Obsolete]
    public class DocumentViewerWebPartEditor : ToolPart
    {
        /// <summary>
        /// Created in CreateChildControls and then read or written in OnPreRender and ApplyChanges,
        /// so those two steps depend on child controls already existing.
        /// </summary>
        CheckBox cbResearchNotebook;
        CheckBox cbReviewsAndRatings;
        /// <summary>
        /// Must match the name of a public bool property on the parent web part exactly. If no
        /// property has that name, GetProperty returns null and the reflection call throws, which
        /// the caller's catch block logs.
        /// </summary>
        const string ResearchNotebookPropertyName = "IsMyWorkspaceEnabled";
        /// <summary>
        /// Shown as the label text next to the checkbox.
        /// </summary>
        const string ResearchNotebookPropertyTitle = "Enable My Workspace";
        const string ReviewsAndRatingsPropertyName = "AreReviewsAndRatingsEnabled";
        const string ReviewsAndRatingsPropertyTitle = "Enable Reviews and Ratings";

        private RallaRen.Longitude.WebParts.SearchWebParts.DocumentViewerWebPart ParentWebPart { get; set; }
        private ILongitudeLog m_Log = new WFELogManager(LongitudeServiceType.WFE).GetLogger(typeof(DocumentViewerWebPartEditor));
        protected override void OnInit(EventArgs e)
        {
            try
            {
                // The cast throws InvalidCastException when the selected web part is of another
                // type; the exception is logged and ParentWebPart stays null.
                this.ParentWebPart = (DocumentViewerWebPart) this.ParentToolPane.SelectedWebPart;
            }
            catch (Exception ex)
            {
                m_Log.Error("OnInit", ex);
            }
        }

        protected override void CreateChildControls()
        {
            try
            {
                Table table = new Table();
                cbResearchNotebook = new CheckBox();
                cbReviewsAndRatings = new CheckBox();
                AddCheckboxToTheToolPane(table, cbResearchNotebook, ResearchNotebookPropertyTitle);
                AddCheckboxToTheToolPane(table, cbReviewsAndRatings, ReviewsAndRatingsPropertyTitle);
                this.Controls.Add(table);
            }
            catch (Exception ex)
            {
                m_Log.Error("CreateChildControls", ex);
            }
                
            }
        protected override void OnPreRender(EventArgs e)
        {
            try
            {
                // The checkboxes are refreshed from the web part on every render, so they show the
                // stored property values rather than whatever was last posted.
                cbResearchNotebook.Checked = GetPropertyValue(ResearchNotebookPropertyName);
                cbReviewsAndRatings.Checked = GetPropertyValue(ReviewsAndRatingsPropertyName);
            }
            catch (Exception ex)
            {
                m_Log.Error("OnPreRender", ex);
            }
                
            }

        public override void ApplyChanges()
        {
            try
            {
                // Each SetPropertyValue call is independent: if the first throws, the second is
                // skipped, because both run inside the same try block.
                SetPropertyValue(ReviewsAndRatingsPropertyName, cbReviewsAndRatings.Checked);
                SetPropertyValue(ResearchNotebookPropertyName, cbResearchNotebook.Checked);
            }
            catch (Exception ex)
            {
                m_Log.Error("ApplyChanges", ex);
            }
            }
        /// <summary>
        /// Puts each checkbox in a one-cell row of its own, so the checkboxes stack vertically in
        /// the order they are added.
        /// </summary>
        void AddCheckboxToTheToolPane(Table table, CheckBox cb, string title)
        {
                TableRow tableRow = new TableRow();
                TableCell tableCell = new TableCell();
                cb.Text = title;
                tableCell.Controls.Add(cb);
                tableRow.Cells.Add(tableCell);
                table.Rows.Add(tableRow);
        }
        bool GetPropertyValue(string propertyName)
        {
            // Unboxes the value to bool, which throws if the property is of any other type.
            return (bool)ParentWebPart.GetType().GetProperty(propertyName).GetValue(ParentWebPart, null);
        }
        void SetPropertyValue(string propertyName,bool propertyValue)
        {
            // Needs the property to have a setter; SetValue throws otherwise, and ApplyChanges
            // logs the exception.
            ParentWebPart.GetType().GetProperty(propertyName).SetValue(ParentWebPart, propertyValue, null);
        }
        }
}
