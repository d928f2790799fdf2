/*
 * Serves both creating a new preview service application and editing an existing one, choosing the
 * mode by whether ServiceApplicationID is empty. OnInit hooks the dialog's OK button and presets
 * the preview URL. On the first request, OnLoad checks rights and fills the fields for an existing
 * application. On postback, OnApplicationPoolValidate validates the database and URL inputs and
 * then gets or creates the application pool into m_ApplicationPool, but only when the OK button
 * caused the postback. OnOkButtonClick runs after validation and needs both a valid page and that
 * pool before it creates or updates anything. On success it closes the dialog by writing script
 * and ending the response.
 */
using System;
using System.Linq;
using RallaRen.LongitudePreviewServices.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using RallaRen.LongitudePreviewServices.Logger;
using System.Web.UI.WebControls;

namespace RallaRen.LongitudePreviewServices.LongitudeService.ADMIN.AdaptivPreview
{
    /// <summary>
    /// Creates a new service application or edits an existing one.
    /// </summary>
    public partial class CreateServiceApplication : AdminUIPageBase
    {
        /// <summary>
        /// Shared between validation and the click handler: OnApplicationPoolValidate (or
        /// GetApplicationPoolAccountName in edit mode) sets it within the same request, and
        /// OnOkButtonClick does nothing while it is null.
        /// </summary>
        private SPIisWebServiceApplicationPool m_ApplicationPool;

        /// <summary>
        /// Gets the dialog master page.
        /// </summary>
        protected DialogMaster DialogMaster
        {
            // The cast throws InvalidCastException if the page is hosted by any master other than
            // DialogMaster.
            get { return (DialogMaster)this.Page.Master; }
        }

        /// <summary>
        /// Initialization code for this class. Binds delegates, etc.
        /// </summary>
        /// <param name="e">This event's arguments.</param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The handler is attached in OnInit so it is in place before postback events are
            // raised, which happens after validation.
            this.DialogMaster.OkButton.Click += OnOkButtonClick;
            // Setting this in OnInit comes before posted data is loaded, so a value the user typed
            // replaces it, and PopulateSettings in OnLoad replaces it in edit mode.
            this.PreviewGenerationUrlTextBox.Text = DefaultPreviewGeneratorAddress;
        }

        /// <summary>
        /// Gets the account running the application pool processes.
        /// </summary>
        /// <returns>The account name.</returns>
        protected override string GetApplicationPoolAccountName()
        {
            // Returned unchanged when no pool is known, as in create mode before validation has
            // picked one.
            string result = "Application pool running";
            // The delegate runs with elevated privileges, so the pool lookup does not depend on
            // the current user's rights; as a side effect it may assign m_ApplicationPool.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Only in edit mode is the pool fetched here; in create mode the field keeps
                // whatever validation stored in this request, or stays null.
                if (ServiceApplicationID != Guid.Empty)
                {
                    m_ApplicationPool = GetApplicationPool();
                }

                if (m_ApplicationPool != null)
                {
                    result = m_ApplicationPool.ProcessAccount.LookupName();
                }
            });

            return result;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // add advanced db support details
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "LongitudeAdvancedDatabaseScript", AdvancedLinkJS, true);
            // The trailing return false stops the link button from posting back, so toggling the
            // advanced section stays on the client.
            this.idAdvancedLink.Attributes.Add("onclick", "javascript:ShowAdvanced('" + idAdvancedLink.ClientID + "','" + this.advancedDatabase.ClientID + "');return false;");

            // The error message is set by ValidateDatabaseDetails; when it is empty the advanced
            // section is hidden at startup, otherwise it stays open and the link reads "Hide
            // Advanced" so the connection-string error is visible.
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
        /// Initializes the settings with defaults.
        /// </summary>
        /// <param name="e">This event's arguments.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Only on the first request; on postbacks the controls keep the user's entries, which
            // repopulating would overwrite.
            if (!this.Page.IsPostBack)
            {
                if (this.ServiceApplicationID == Guid.Empty)
                {
                    // no service application exists yet, set defaults
                    DialogMaster.OkButton.Text = "Create";
                }
                else
                {
                    // Get existing service application.
                    LongitudePreviewServiceApplication serviceApplication = GetServiceApplication();

                    // HasUserReadPermissionForCurrentPage also returns false for a null
                    // application, so an ID that matches no application ends up in access denied
                    // as well.
                    if (!AdminUIHelper.HasUserReadPermissionForCurrentPage(serviceApplication))
                    {
                        SPUtility.HandleAccessDenied(new UnauthorizedAccessException("You are not authorized to access this page."));
                    }

                    // populate settings
                    PopulateSettings(serviceApplication);
                }
            }
        }

        #region Validation handlers
        /// <summary>
        /// Validates new service application name
        /// </summary>
        /// <param name="source">The source of the validation event</param>
        /// <param name="e">Event arguments</param>
        protected void ValidateNewSSAName(object source, ServerValidateEventArgs e)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // Valid by default, so in edit mode the name is never checked.
            e.IsValid = true;
            if (this.ServiceApplicationID == Guid.Empty)
            {
                if (string.IsNullOrEmpty(this.ServiceApplicationNameTextBox.Text))
                {
                    newSSANameValidator.ErrorMessage = "Missing service application name value";
                    e.IsValid = false;
                    return;
                }
                else
                {
                    // Check if Service Applications with given name already exist
                    // Update the error message
                    newSSANameValidator.ErrorMessage = HttpUtility.HtmlEncode(string.Format("Service application with name {0} already exists", this.ServiceApplicationNameTextBox.Text));
                }

                // Every application of the local service is scanned and only
                // LongitudePreviewServiceApplication instances are compared, ignoring case; for
                // example, "Previews" is rejected if "PREVIEWS" exists, using the encoded message
                // set just above.
                foreach (SPServiceApplication ssa in LongitudePreviewService.Local.Applications)
                {
                    LongitudePreviewServiceApplication amsApp = ssa as LongitudePreviewServiceApplication;
                    if (amsApp != null)
                    {
                        if (string.Equals(amsApp.Name, this.ServiceApplicationNameTextBox.Text, StringComparison.OrdinalIgnoreCase))
                        {
                            e.IsValid = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates if application pool settings are valid.
        /// </summary>
        /// <param name="source">The source of the validation event.</param>
        /// <param name="e">Event arguments.</param>
        protected void OnApplicationPoolValidate(object source, ServerValidateEventArgs e)
        {
            // Does nothing when e is null or an earlier check already failed.
            if (e != null && e.IsValid)
            {
                string okClientId = this.DialogMaster.OkButton.UniqueID;
                // __EVENTTARGET holds the UniqueID of the control that raised the postback; if it
                // is empty or names another control, nothing is validated and no pool is obtained,
                // so OK will not act.
                string postBackControlId = this.Page.Request.Params["__EVENTTARGET"];
                if (!string.IsNullOrEmpty(postBackControlId))
                {
                    if (postBackControlId == okClientId)
                    {
                        // Database details are checked first, and the URL and pool steps run only
                        // if they pass.
                        this.ValidateDatabaseDetails(source, e);
                        if (e.IsValid)
                        {
                            //in case preview generation URL is provided, we need to validate it; otherwise we proceed with default one
                            if (string.IsNullOrEmpty(this.PreviewGenerationUrlTextBox.Text) || this.ValidateEndpointAddress(this.PreviewGenerationUrlTextBox.Text))
                            {
                                // create application pool
                                try
                                {
                                    // GetOrCreateApplicationPool may create a new pool, so it
                                    // comes after the database and URL checks; doing it earlier
                                    // would create a pool even for a submission that fails. An
                                    // empty URL box skips the endpoint check.
                                    m_ApplicationPool = GetApplicationPool();
                                }
                                catch (Exception ex)
                                {
                                    // A duplicate pool name gets its own message, and any other
                                    // failure gets a generic one; both mark the page invalid.
                                    if (ex is SPDuplicateObjectException)
                                    {
                                        this.ApplicationPoolValidator.ErrorMessage = "Application Pool with the given name already exists";
                                    }
                                    else
                                    {
                                        this.ApplicationPoolValidator.ErrorMessage = "Application Pool could not be created";
                                    }

                                    // This makes Page.IsValid false, so OnOkButtonClick skips both
                                    // create and edit.
                                    e.IsValid = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or creates the application pool.
        /// </summary>
        /// <returns>The application pool.</returns>
        private SPIisWebServiceApplicationPool GetApplicationPool()
        {
            // Returns null when the pool section is absent, which leaves OnOkButtonClick inactive.
            if (this.ApplicationPoolSection != null)
            {
                return this.ApplicationPoolSection.GetOrCreateApplicationPool();
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Handles the Ok button's Click event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">This event's arguments.</param>
        protected void OnOkButtonClick(object sender, EventArgs e)
        {
            // Both conditions are needed because the pool is only set by a successful validation
            // pass in this request.
            if (this.Page.IsValid && m_ApplicationPool != null)
            {
                if (this.ServiceApplicationID == Guid.Empty)
                {
                    LongitudePreviewServiceApplication newServiceApplication = null;
                    LongitudePreviewServiceApplicationProxy newServiceApplicationProxy = null;
                    // SPLongOperation shows a progress page while creation runs; disposing it
                    // through using ends the operation.
                    using (SPLongOperation optimizer = new SPLongOperation(this))
                    {
                        optimizer.Begin();
                        try
                        {
                            //// Create new service application.
                            string serviceApplicationName = this.ServiceApplicationNameTextBox.Text.Trim();

                            // The trimmed name is used here and again for the proxy, so both share
                            // the same name.
                            newServiceApplication = LongitudePreviewServiceApplication.Create(serviceApplicationName, LongitudePreviewService.Local, m_ApplicationPool);
                            if (newServiceApplication == null)
                            {
                                // Thrown so that a null result takes the same cleanup and
                                // SPException path as any other failure.
                                throw new NullReferenceException("LongitudePreviewServiceApplication");
                            }

                            // Update settings.
                            UpdateSettings(newServiceApplication);

                            // Update service application settings.
                            newServiceApplication.Update(true);

                            // Provision service application instances.
                            newServiceApplication.Provision();

                            // Create service application proxy and update it.
                            newServiceApplicationProxy = (LongitudePreviewServiceApplicationProxy)LongitudePreviewService.Local.CreateProxy(serviceApplicationName, true, newServiceApplication, null);
                            if (newServiceApplicationProxy == null)
                            {
                                throw new NullReferenceException("LongitudePreviewServiceApplicationProxy");
                            }

                            // The proxy is saved and provisioned first, then made the default,
                            // then saved again so the proxy is persisted after
                            // SetDefaultServiceApplicationProxy.
                            newServiceApplicationProxy.Update(true);
                            newServiceApplicationProxy.Provision();

                            ServiceHelper.SetDefaultServiceApplicationProxy(newServiceApplicationProxy);

                            newServiceApplicationProxy.Update(true);

                        }
                        catch (Exception ex)
                        {
                            // Dispose proxy.
                            if (newServiceApplicationProxy != null)
                            {
                                // Cleanup runs in reverse order of creation, proxy before
                                // application, and unprovisions before deleting, so a failure at
                                // any step removes whatever was already created.
                                newServiceApplicationProxy.Unprovision();
                                newServiceApplicationProxy.Delete();
                            }

                            // Dispose service applicatino.
                            if (newServiceApplication != null)
                            {
                                newServiceApplication.Unprovision();
                                newServiceApplication.Delete();
                            }

                            // The original exception is kept as the inner exception.
                            throw new SPException("Failed to create Smart Previews Preview Service Application", ex);
                        }

                        try
                        {
                            // SendResponseForPopUI ends the response; any exception it lets
                            // through is swallowed here.
                            SendResponseForPopUI();
                        }
                        catch { }
                    }
                }
                else
                {
                    //Edit operation
                    LongitudePreviewServiceApplication serviceApplication = GetServiceApplication();
                    // In edit mode, the pool chosen in the section replaces the application's pool
                    // before the settings are written and saved.
                    serviceApplication.ApplicationPool = m_ApplicationPool;

                    // Update settings.
                    UpdateSettings(serviceApplication);

                    // Update service application.
                    serviceApplication.Update(true);
                    try
                    {
                        // As in create mode, closes the dialog and ends the response, ignoring
                        // errors.
                        SendResponseForPopUI();
                    }
                    catch { }
                }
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
                    // Thrown into the local catch, so a null application, like any failure while
                    // filling the fields or selecting the pool, sends the user to the error page.
                    throw new NullReferenceException("serviceApplication");
                }

                this.PopulateSettings(this.ServiceApplicationNameTextBox, this.DatabaseNameTextBox, this.DatabaseServerTextBox, this.DatabaseConnectionStringTextBox, this.PreviewGenerationUrlTextBox, serviceApplication);

                // Preselects the application's current pool in the pool section.
                this.ApplicationPoolSection.SetSelectedApplicationPool(serviceApplication.ApplicationPool);
            }
            catch (Exception)
            {
                base.RedirectToErrorPage("Unable to populate Smart Previews Service Application settings.");
            }
        }

        public void ValidateDatabaseDetails(object source, ServerValidateEventArgs args)
        {
            bool wasDuplicateExceptionKept;
            // The base ValidateDatabaseInfo sets args.IsValid and returns a message, and the out
            // flag tells which field the message belongs to.
            var result = this.ValidateDatabaseInfo(this.DatabaseServerTextBox.Text, this.DatabaseNameTextBox.Text,
                    this.DatabaseConnectionStringTextBox.Text, this.TryGetServiceApplication(), args,
                    out wasDuplicateExceptionKept);

            // Exactly one validator gets the message and the other is cleared; this also drives
            // OnPreRender, which keeps the advanced section open when the connection-string
            // validator has text.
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
            // Passes the raw, untrimmed text of the four boxes to the base overload.
            this.UpdateSettings(this.DatabaseServerTextBox.Text, this.DatabaseNameTextBox.Text, this.DatabaseConnectionStringTextBox.Text, this.PreviewGenerationUrlTextBox.Text, serviceApplication);
        }

        private void SendResponseForPopUI()
        {
            try
            {
                // The script calls commitPopup on the hosting frame to close the dialog. Flush and
                // End stop any further page output, and the ThreadAbortException that End raises
                // in ASP.NET is absorbed by the empty catch.
                this.Context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                this.Context.Response.Flush();
                this.Context.Response.End();
            }
            catch { }
        }


        /// <summary>
        /// Validate preview generation service url input
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        protected void ValidatePGSUrl(object source, ServerValidateEventArgs e)
        {
            // Unlike OnApplicationPoolValidate, this passes an empty box to
            // ValidateEndpointAddress as is.
            e.IsValid = ValidateEndpointAddress(this.PreviewGenerationUrlTextBox.Text);
        }
    }
}
