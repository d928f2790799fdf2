using System;
using System.Linq;
using System.Web;
using RallaRen.LongitudePreviewServices.Common;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;

namespace RallaRen.LongitudePreviewServices.LongitudeService.ADMIN.AdaptivPreview
{
    using Microsoft.SharePoint.WebControls;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Manages an existing service application.
    /// </summary>
    public partial class ManageServiceApplication : AdminUIPageBase
    {
        protected override string GetApplicationPoolAccountName()
        {
            string name = "Application pool running";
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate() 
            {                
                // There is no fallback here. A null application or pool raises an exception inside
                // the elevated block instead of showing the placeholder.
                name = GetServiceApplication().ApplicationPool.ProcessAccount.LookupName();                
            });
            return name;
        }

        protected override void OnPreRender(System.EventArgs e)
        {
            base.OnPreRender(e);

            // add advanced db support details
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "LongitudeAdvancedDatabaseScript", AdvancedLinkJS, true);
            this.idAdvancedLink.Attributes.Add("onclick", "javascript:ShowAdvanced('" + idAdvancedLink.ClientID + "','" + this.advancedDatabase.ClientID + "');return false;");

            // The advanced database section stays collapsed unless the connection string validator
            // holds a message.
            if (string.IsNullOrEmpty(this.DatabaseCStringAdvancedCustomValidator.ErrorMessage))
            {
                var startupScript = "var tableadvanced=document.getElementById('" + this.advancedDatabase.ClientID + "'); tableadvanced.style.display = 'none';";
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "LongitudeDbScriptStartup", startupScript, true);
            }
            else
            {
                idAdvancedLink.Text = "Hide Advanced";
            }
        }

        /// <summary>
        /// Checks access and fills the controls from the existing service application.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);

            // Controls are filled only on the first request so postbacks keep the user's edits,
            // and access is checked at the same time.
            if (!this.Page.IsPostBack)
            {
                // get existing service application.
                LongitudePreviewServiceApplication serviceApplication = GetServiceApplication();

                if (!AdminUIHelper.HasUserReadPermissionForCurrentPage(serviceApplication))
                {
                    Microsoft.SharePoint.Utilities.SPUtility.HandleAccessDenied(new System.UnauthorizedAccessException("You are not authorized to access this page."));
                }

                // Populate settings.
                PopulateSettings(serviceApplication);
            }
        }

        /// <summary>
        /// Handles the Ok button's Click event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">This event's arguments.</param>
        protected void OnOkButtonClick(object sender, System.EventArgs e)
        {

            // This page never changes the application pool. It only saves settings and then
            // redirects.
            if (this.Page.IsValid)
            {
                // Set the information about service application.
                LongitudePreviewServiceApplication serviceApplication = GetServiceApplication();

                // Update settings.
                UpdateSettings(serviceApplication);

                // Update service application.
                serviceApplication.Update(true);

                base.RedirectOnOK();
            }
        }

        /// <summary>
        /// Sets the controls' values using the settings from the current service application.
        /// </summary>
        /// <param name="serviceApplication">The service application with the settings.</param>
        protected void PopulateSettings(LongitudePreviewServiceApplication serviceApplication)
        {
            try
            {
                if (serviceApplication == null)
                {
                    throw new System.NullReferenceException("serviceApplication");
                }

                // The pool is not set because this page has no pool section.
                this.PopulateSettings(this.ServiceApplicationNameTextBox, this.DatabaseNameTextBox, this.DatabaseServerTextBox, this.DatabaseConnectionStringTextBox, this.PreviewGenerationUrlTextBox, serviceApplication);
            }
            catch (Exception)
            {
                base.RedirectToErrorPage("Unable to populate Smart Previews Service Application settings.");
            }

        }


        /// <summary>
        /// Unlike the create page, this uses GetServiceApplication, so the application must already
        /// exist.
        /// </summary>
        public void ValidateDatabaseInfo(object source, ServerValidateEventArgs args)
        {
            bool wasDuplicateExceptionKept;
            var result = this.ValidateDatabaseInfo(this.DatabaseServerTextBox.Text, this.DatabaseNameTextBox.Text,
                    this.DatabaseConnectionStringTextBox.Text, this.GetServiceApplication(), args,
                    out wasDuplicateExceptionKept);

            // Exactly one validator gets the message and the other is cleared. A message on the
            // connection string validator also keeps the advanced section open.
            if (wasDuplicateExceptionKept)
            {
                this.DatabaseCStringAdvancedCustomValidator.ErrorMessage = result;
                this.DatabaseNameCustomValidator.ErrorMessage = string.Empty;
            }
            else
            {
                this.DatabaseCStringAdvancedCustomValidator.ErrorMessage = string.Empty;
                this.DatabaseNameCustomValidator.ErrorMessage = result;
            }
        }


        /// <summary>
        /// Updates the service application using the settings provided by the user.
        /// </summary>
        /// <param name="serviceApplication">The service application to be updated.</param>
        protected void UpdateSettings(LongitudePreviewServiceApplication serviceApplication)
        {
            this.UpdateSettings(this.DatabaseServerTextBox.Text, this.DatabaseNameTextBox.Text, this.DatabaseConnectionStringTextBox.Text, this.PreviewGenerationUrlTextBox.Text, serviceApplication);
        }

        /// <summary>
        /// Validate preview generation service url input
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        protected void ValidatePGSUrl(object source, ServerValidateEventArgs e)
        {
            // An empty address is passed to ValidateEndpointAddress as well.
            e.IsValid = ValidateEndpointAddress(this.PreviewGenerationUrlTextBox.Text);
        }
    }
}
