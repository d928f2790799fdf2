/*
 * Admin page for uploading or clearing the license, guarded by a farm-connection precondition that
 * wraps a long-running-task precondition. An uploaded file is saved under App_Data, and its text
 * is passed to DatabaseCreationHelper.UpdateLicense with the current database connection string.
 * The saved copy is deleted afterwards, and removal passes no text.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System.Web.Security;
using RallaRen.Longitude.Administration;

namespace RallaRen.SmartPreviews.WebAdmin
{
    public partial class License : PageWithPreCondition
    {
        #region Preconditions

        protected override PagePreCondition PreCondition
        {
            get
            {
                return new RequireFarmConnectionPreCondition(new LongRunningTaskPreCondition());
            }
        }
        #endregion

        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = "License Management";
            ((MasterPage)Master).SubTitle = "Service management";
        }

        protected void UpdateButton_Click(object sender, EventArgs e)
        {
            if (FileUploadLicense.HasFile)
            {
                // GetFileName drops any directory part of the client-supplied name, so the copy
                // lands directly in App_Data.
                string fileName = Path.GetFileName(FileUploadLicense.FileName);
                string path = Server.MapPath("~/App_Data/") + fileName;

                try
                {
                    FileUploadLicense.SaveAs(path);

                    UpdateLicense(File.ReadAllText(path));
                    Response.Redirect(Request.RawUrl);
                    
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    // Runs whether the update succeeded or threw, removing the saved copy.
                    File.Delete(path);
                }
            }
            else
            {
                ((MasterPage)Master).LicenseMessage = "The license file is not selected";
            }
        }

        protected void RemoveButton_Click(object sender, EventArgs e)
        {
            UpdateLicense();
            Response.Redirect(Request.RawUrl);
        }

        /// <summary>
        /// Both handlers go through here; when called without an argument, the parameter's default
        /// value is written.
        /// </summary>
        private void UpdateLicense(string license = "")
        {
            DatabaseCreationHelper.UpdateLicense(ServerSettings.Current.Database.ConnectionString, license);
        }


        #endregion
    }
}
