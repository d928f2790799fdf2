/*
 * Edits the farm's search service settings. The first GET fills the form from the current farm.
 * Changing the service type radio list checks for migration and shows or hides the SQL server,
 * admin database and linked alias sections. OK checks security group membership, loads a separate
 * farm object for the chosen type and copies the form into it. It then queues a task that applies
 * the result over the current farm and reloads this page. A true TaskSuccess session value makes
 * the next fresh load show a success message once, after which the value is removed.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Globalization;
using System.IO;
using System.Threading;
using RallaRen.Longitude;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.WebAdmin;
using Unity;
using Unity.Integration.Web;
using Farm = RallaRen.Longitude.Administration.Farm;

namespace WebAdmin {
    using RallaRen.Library.DAL.Interface;
    using RallaRen.Longitude.SharepointProvider;

    using WebAdmin.Classes;


    public partial class EditProfile : PageWithPreCondition {
        #region Constants
        private const string SspDatabaseErrorText = "Error connecting to one of SSP databases. Please verify that you typed Database Server name and SSP Database names correctly.";
        private const string SspTransferFolderErrorText = "Cannot locate specified transfer folder. Please verity that you typed the fileshare name correctly and that Longitude system account has sufficient permissions on it.";
        private const string SaveFarmSettingsErrorText = "Error saving settings to the Longitude Database. Check your Longitude Database connection.";
        /// <summary>
        /// Shown when a non-empty group is entered that the current user is not a member of.
        /// </summary>
        private const string InvalidSecurityGroupText = "Cannot assign this security group. Either such group doesn't exist or current user is not a member of it";
        private const string GenericErrorText = "Unknown error occured.";
        #endregion Constants

        #region Fields

        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(EditProfile));

        #endregion Fields

        #region Properties

        /// <summary>
        /// Builds a new precondition object on every read, with the long-running-task condition
        /// nested inside the farm-connection condition.
        /// </summary>
        protected override PagePreCondition PreCondition {
            get { return new RequireFarmConnectionPreCondition(new LongRunningTaskPreCondition()); }
        }

        #endregion Properties

        #region Methods

        protected void Page_Load(object sender, EventArgs e) {
            Title = "Farm Settings";
            ((MasterPage)Master).SubTitle = "Farm settings";
            // Only the first GET fills the form. On postbacks the controls keep the posted values,
            // and refilling them here would overwrite the user's edits before the click handlers
            // read them.
            if (!IsPostBack) {
                PopulateForm();
            }
        }

        private void PopulateForm() {
            try {
                Farm farm = FarmManager.CurrentFarm;
                // A farm that already has a service type is being updated rather than set up, so
                // the button reads UPDATE.
                if (farm.SearchServiceType != SearchServiceType.NoType)
                {
                    this.okButton.Text = "UPDATE";
                }
                // Shows the farm's own service type; an unconfigured farm starts at FASTP.
                this.UpdateSearchServiceControls(farm.SearchServiceType != SearchServiceType.NoType ? farm.SearchServiceType : SearchServiceType.FASTP);
                // Because this call comes after the radio list is set, the type selection is
                // already shown if it throws into one of the catches below.
                farm.EnsureMinimalConfiguration();
                if (farm.Sharepoint != null) {
                    // Only SharePoint2007 farms use the SQL server and admin database fields; the
                    // cast relies on the section being an SsaConfigurationSection for that type.
                    if (farm.SearchServiceType == SearchServiceType.SharePoint2007)
                    {
                        sqlServerNameTextBox.Text = farm.Sharepoint.ServerName;
                        ssaAdminDbNameTextBox.Text = ((SsaConfigurationSection)farm.Sharepoint).AdminDbName;
                    }
                    securityGroupTextBox.Text = farm.Sharepoint.LongitudeAdministratorsGroup;
                    // Joins the shared folders with ';', the separator
                    // GetFromSearchServiceControls splits on. A list of \\a\x and \\b\y shows as
                    // \\a\x;\\b\y and reads back as the same two entries.
                    indexingPathTextBox.Text = string.Join(";", farm.Sharepoint.SharedFolder.ToArray());
                    m_LinkedServerAliasTextBox.Text = farm.Sharepoint.LinkedServerAlias;
                }
                _logLevelDropdown.SelectedValue = farm.LogLevel;

                // The null test comes before the cast, so a missing value skips the message. A
                // true value is shown once and then removed, so a later reload doesn't repeat it.
                if (Session["TaskSuccess"] != null && (bool) Session["TaskSuccess"]) {
                    DisplaySspSettingsSuccessMessage("Settings were updated successfully");
                    Session.Remove("TaskSuccess");
                }
            } catch (DatabaseConfigurationSectionException exc) {
                m_Log.Error(" Error setting Sharepoint database parameters.", exc);
            } catch (ConfigurationException exc) {
                m_Log.Error("Ssp not configured. Cannot display settings.", exc);
            } catch (DirectoryNotFoundException exc) {
                m_Log.Error("Ssp not configured. Transfer folder not found.", exc);
            }
        }

        /// <summary>
        /// Copies the form into the given farm. Nothing is written, not even the log level, when
        /// the farm has no Sharepoint section.
        /// </summary>
        private void GetFromSearchServiceControls(Farm farm)
        {
            string serverName = sqlServerNameTextBox.Text;
            string adminDb = ssaAdminDbNameTextBox.Text;
            string indexingPath = indexingPathTextBox.Text;
            string longitudeAdminGroup = securityGroupTextBox.Text;
            if (farm.Sharepoint != null)
            {
                if (farm.SearchServiceType == SearchServiceType.SharePoint2007)
                {
                    // For SharePoint2007 the property store database name is derived from the
                    // entered server and admin database names and saved together with them.
                    PropertyStoreDatabaseFinder propertyStoreDatabaseFinder = new PropertyStoreDatabaseFinder();
                    string propertyStoreDatabase = propertyStoreDatabaseFinder.GetPropertyStoreDatabaseName(serverName,
                                                                                                     adminDb);
                    ((SsaConfigurationSection)farm.Sharepoint).SetSsaDbSettings(serverName, adminDb, propertyStoreDatabase);

                }

                farm.Sharepoint.LongitudeAdministratorsGroup = longitudeAdminGroup;
                // Splits on ';' and keeps empty entries: an empty box gives a one-item list
                // holding an empty string, and "a;;b" gives three items.
                farm.Sharepoint.SharedFolder = new System.Collections.Generic.List<String>(indexingPath.Split(';'));
                // An empty alias box stores null rather than an empty string.
                farm.Sharepoint.LinkedServerAlias = string.IsNullOrEmpty(m_LinkedServerAliasTextBox.Text) ? null : m_LinkedServerAliasTextBox.Text;
                farm.LogLevel = _logLevelDropdown.SelectedValue;
            }
        }

        /// <summary>
        /// Warns when the selected type differs from the saved one; a farm with no saved type never
        /// warns. The radio values are the enum's integers as written by
        /// UpdateSearchServiceControls, so they parse straight back into it.
        /// </summary>
        private void CheckMigration()
        {
            Farm farm = FarmManager.CurrentFarm;
            lblMigrationError.Text = string.Empty;
            if (farm.SearchServiceType != SearchServiceType.NoType)
            {
                if ((int)farm.SearchServiceType != int.Parse(rblServiceType.SelectedValue))
                {
                    // Switching from SharePoint2007 to FASTP puts a heading before the general
                    // warning, which is why the next line appends with +=.
                    if (farm.SearchServiceType == SearchServiceType.SharePoint2007 && int.Parse(this.rblServiceType.SelectedValue) == (int)SearchServiceType.FASTP)
                    {
                        lblMigrationError.Text = "<b>You switched to FAST/SP 2013.</b><br />";
                    }
                    lblMigrationError.Text += "<b>You are going to change shared services provider<br />PLEASE NOTE: before migration it is strongly recommended to: <br /> - stop the Import Service<br /> - delete all files from incoming and transfer folders<br />After migration please do the following:<br /> - start the Import Service<br /> - recrawl content</b>";
                    // Makes the OK button ask for browser confirmation before posting back; a
                    // cancelled confirm returns false and stops the click.
                    this.okButton.OnClientClick = "javascript:return confirm('Please confirm that you want to change shared services provider');";
                }
            }

        }


        /// <summary>
        /// Clears any migration warning at the start of a save so it does not stay on the page
        /// after OK.
        /// </summary>
        private void CheckProperties()
        {
            this.lblMigrationError.Text = string.Empty;
        }

        protected void okButton_Click(object sender, EventArgs e) {
            CheckProperties();

            string serverName = sqlServerNameTextBox.Text;
            string indexingPath = indexingPathTextBox.Text;
            string longitudeAdminGroup = securityGroupTextBox.Text;
            ISecurityManager securityManager = Application.GetContainer().Resolve<RallaRen.SmartPreviews.WebAdmin.ISecurityManager>();
            // An empty group skips the membership check. A group the user isn't in stops the save
            // before any farm is loaded.
            if (!string.IsNullOrEmpty(longitudeAdminGroup) && !securityManager.IsCurrentUserMemberOf(longitudeAdminGroup)) {
                DisplaySecurityGroupErrorMessage(InvalidSecurityGroupText);
                return;
            }
            // C# rejects a catch for a derived type placed after the catch for its base, so if
            // these exception types derive from one another their order below must stay.
            try {
                SearchServiceType sType = (SearchServiceType)int.Parse(this.rblServiceType.SelectedValue);
                // Loads a new farm object from the configured database instead of editing
                // FarmManager.CurrentFarm, so the task below receives both the current farm and
                // the edited one.
                Farm currentFarm = FarmManager.GetFarm(ServerSettings.Current.Database);
                currentFarm.LoadConfiguration(sType);
                // Runs after LoadConfiguration, so for any field that both set, the form's value
                // is the one kept.
                GetFromSearchServiceControls(currentFarm);
                m_Log.DebugFormat("Longitude settings are started to set:" + Environment.NewLine +
                        "\tDatabase Server Name:{0}" + Environment.NewLine +
                        "\tLinked Server Alias:{1}" + Environment.NewLine +
                        "\tIndexing Server Path:{2}" + Environment.NewLine +
                        "\tLongitude Security Group:{3}" + Environment.NewLine, serverName, m_LinkedServerAliasTextBox.Text, indexingPath, longitudeAdminGroup);
                // Runs before the task is queued, so a configuration error reaches the catches
                // below and shows a message instead of starting the task.
                currentFarm.EnsureConfiguration();
                // The people scope task wraps the settings update task, which gets the current
                // farm, the edited farm and the import server creator.
                CreateDefaultPeopleScopeTask peopleScopeTask = new CreateDefaultPeopleScopeTask(new UpdateFarmSettingsTask(FarmManager.CurrentFarm, currentFarm, LocalImportServerCreatorHelper.Creator));
                LongRunningTask.Instance.RunTask(peopleScopeTask, Request.RawUrl);

                m_Log.Debug(currentFarm.Sharepoint.ToString());

                // Response.Redirect ends the request by raising ThreadAbortException; the empty
                // catch right after keeps it away from the generic handler.
                Response.Redirect("EditProfile.aspx");
            } catch (ThreadAbortException) {
                // Exception is raised after ending thread.
            } catch (DatabaseConfigurationSectionException exc) {
                DisplaySspSettingsErrorMessage(SspDatabaseErrorText);
                m_Log.Error("okButton_Click. Error setting Sharepoint database parameters.", exc);
            } catch (DirectoryNotFoundException exc) {
                DisplaySspSettingsErrorMessage(SspTransferFolderErrorText);
                m_Log.Error("okButton_Click. Error setting SSP transfer folder.", exc);
            } catch (ConfigurationException exc) {
                DisplayGeneralErrorMessage(exc.Message);
                m_Log.Error("okButton_Click. Error in Farm settigns configuration.", exc);
            } catch (CannotSaveFarmSettingsException exc) {
                DisplayGeneralErrorMessage(SaveFarmSettingsErrorText);
                m_Log.Error("okButton_Click. Error saving Farm settigns to the Longitude DB", exc);
            } catch (Exception exc) {
                DisplayGeneralErrorMessage(GenericErrorText);
                m_Log.Error("okButton_Click. Generic error.", exc);
            }
        }

        /// <summary>
        /// The success and error labels are switched together so only one of them is visible.
        /// </summary>
        private void DisplaySspSettingsSuccessMessage(string message) {
            sspSettingsErrorLabel.Visible = false;
            sspSettingsSuccessLabel.Visible = true;
            sspSettingsSuccessLabel.Text = message;
        }

        protected void cancelButton_Click(object sender, EventArgs e) {
            Response.Redirect("Administration.aspx");
        }

        private void DisplaySspSettingsErrorMessage(string messageText) {
            sspSettingsSuccessLabel.Visible = false;
            sspSettingsErrorLabel.Visible = true;
            sspSettingsErrorLabel.Text = messageText;
        }

        private void DisplaySecurityGroupErrorMessage(string messageText) {
            securytyGroupErrorLabel.Visible = true;
            securytyGroupErrorLabel.Text = messageText;
        }

        private void DisplayGeneralErrorMessage(string messageText) {
            generalErrorLabel.Visible = true;
            generalErrorLabel.Text = messageText;
        }


        /// <summary>
        /// Checks migration against the saved type before the controls change, then shows the
        /// fields for the newly selected type.
        /// </summary>
        protected void rblServiceType_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.CheckMigration();
            this.UpdateSearchServiceControls((SearchServiceType)int.Parse(this.rblServiceType.SelectedValue));
        }

        /// <summary>
        /// Hides every type-specific section first and shows them again only for SharePoint2007;
        /// any other type, such as FASTP, leaves all three hidden. The radio value is written with
        /// invariant digits, so CheckMigration's int.Parse reads it back.
        /// </summary>
        private void UpdateSearchServiceControls(SearchServiceType type)
        {
            this.sqlServerNameSection.Visible = false;
            this.ssaAdminDbNameSection.Visible = false;
            this.m_LinkedServerAliasSection.Visible = false;
            this.rblServiceType.SelectedValue = ((int)type).ToString(CultureInfo.InvariantCulture);
            switch (type)
            {
                case SearchServiceType.SharePoint2007:
                    this.sqlServerNameSection.Visible = true;
                    this.ssaAdminDbNameSection.Visible = true;
                    this.m_LinkedServerAliasSection.Visible = true;
                    break;
            }
        }

        #endregion Methods
    }
}
