/*
 * Drives the database upgrade page: it checks whether the database exists and needs an upgrade,
 * then starts the upgrade as a long-running background task. Connection details come from the
 * server and database text boxes, or from a full connection string when the hidden
 * advanced-settings field holds "1". Before the upgrade starts, the inputs are stored in session
 * and the task is tagged with this page's URL. When the page loads again, the session values are
 * restored, and DisplayTaskStatus uses the success flag and that URL tag to start a farm rejoin
 * and redirect to the farm connection page.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Longitude.Administration;
using RallaRen.WebAdmin.Tasks;
using log4net;

namespace WebAdmin
{
    public class UpgradeDatabase : PageWithPreCondition
    {
        private readonly ILog m_Log = LogManager.GetLogger(typeof(UpgradeDatabase));
        protected override PagePreCondition PreCondition
        {
            // A new precondition object is returned on each access.
            get { return new LongRunningTaskPreCondition(); }
        }
        private const string GenericErrorMessage = "Failed to upgrade database";
        /// <summary>
        /// App-relative folder that is mapped to a physical path and passed to
        /// VersionManager.Initialize.
        /// </summary>
        private const string BaseFilePath = "~//Resource//";
        /// <summary>
        /// True only when the hidden field holds exactly "1"; any other value, including empty,
        /// selects the server and database text boxes.
        /// </summary>
        protected bool IsAdvancedSettings => isAdvancedSettings.Value == AdvancedSettingsValue;
        private const string AdvancedSettingsValue = "1";
        private const string ConfigurationDbConnectionErrorMessage = "Connection string to Configuration database required.";
        private const string ServerNameErrorMessage = "Server Name required";
        private const string ConfigurationDbErrorMessage = "Configuration database name required.";
        private const string CheckStatusErrorMessage = "Failed to check the database status.";

        protected ScriptManager scriptManager;
        protected HtmlInputHidden isAdvancedSettings;
        protected WebAdmin.Controls.ErrorControl ctlError;
        protected TextBox serverNameTextBox;
        protected TextBox databaseNameTextBox;
        protected HtmlInputText txtConnConfigurationDB;
        protected Label lblVersion;
        protected Label lblStatus;
        protected HtmlGenericControl serverError;
        protected HtmlGenericControl configurationDBError;
        protected Label message;
        protected Button btnCheckStatus;
        protected Button btnUpgrade;
        protected Button btnCancel;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = "Longitude Upgrade Database";
            ((MasterPage)Master).SubTitle = "Longitude database";

            // The status check and task-completion handling run only on the first GET, not on
            // button postbacks.
            if (!IsPostBack)
            {
                DisplayCurrentDatabaseSettings();
            }
        }
        protected void btnUpgrade_Click(object sender, EventArgs e)
        {
            if (!IsValidInput())
            {
                return;
            }

            try
            {
                string connectionString;
                // In advanced mode the connection string is parsed so the server and database
                // boxes, and therefore the session, hold its Data Source and Initial Catalog. For
                // example, "Data Source=srv;Initial Catalog=db" fills in srv and db. A malformed
                // string throws and ends in the generic error message.
                if (IsAdvancedSettings)
                {
                    connectionString = txtConnConfigurationDB.Value;
                    serverNameTextBox.Text = GetServer(connectionString);
                    databaseNameTextBox.Text = GetDatabase(connectionString);
                }
                else
                {
                    connectionString = RallaRen.Longitude.Administration.ConnectionStringHelper.GetConnectionString(serverNameTextBox.Text, databaseNameTextBox.Text);
                }

                SaveSettingsToSession();

                // The timeout comes from appSettings. A missing key becomes 0 because
                // Convert.ToInt32 returns 0 for a null string, while a non-numeric value throws.
                VersionManager.Initialize(
                            HttpContext.Current.Server.MapPath(BaseFilePath),
                            Convert.ToInt32(ConfigurationManager.AppSettings["databaseUpgradeMinimumTimeout"]));
                
                // Request.RawUrl tags this page as the task's originator, and DisplayTaskStatus
                // compares against that tag on a later load.
                LongRunningTask.Instance.RunTask(new UpgradeDatabaseTask(connectionString), Request.RawUrl);

                // Response.Redirect ends the response by throwing ThreadAbortException, so the
                // empty catch below keeps a normal redirect from being logged as a failure.
                Response.Redirect("FarmConnection.aspx");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                m_Log.Error("okButton_Click. Error.", ex);
                DisplayErrorMessage(GenericErrorMessage);
            }
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect("Administration.aspx");
        }

        protected void btnCheckstatus_Click(object sender, EventArgs e)
        {
            DisplayDatabaseStatus();
        }

        private void DisplayErrorMessage(string messageText)
        {
            ctlError.Show(messageText);
        }

        private void DisplayCurrentDatabaseSettings()
        {
            m_Log.Debug("DisplayCurrentDatabaseSettings. Start.");
            // Session values must be restored before the checks below, which read the text boxes
            // and the connection string field.
            LoadSettingsFromSession();

            // Only the two basic fields trigger the automatic check; a restored connection string
            // on its own does not.
            if (!string.IsNullOrEmpty(serverNameTextBox.Text) && !string.IsNullOrEmpty(databaseNameTextBox.Text))
            {
                DisplayDatabaseStatus();
            }

            DisplayTaskStatus();
            m_Log.Debug("DisplayCurrentDatabaseSettings. Successfully displayed settings.");
        }

        /// <summary>
        /// Handles a successful upgrade only once, because the flag is removed from session before
        /// the rejoin starts. The flag counts only when this page started the last task (another
        /// page's task sets it too). The farm is then rejoined using the same mode the upgrade used.
        /// </summary>
        private void DisplayTaskStatus()
        {
            if (Session["TaskSuccess"] != null && (bool)Session["TaskSuccess"] && LongRunningTask.Instance.OriginatorUrl == Request.RawUrl)
            {
                message.Text = "Upgrade successfully completed.";
                message.Visible = true;
                btnCancel.Text = "Back";
                btnUpgrade.Visible = false;
                btnCheckStatus.Visible = false;

                Session.Remove("TaskSuccess");

                Farm farm;
                // The session flag written by SaveSettingsToSession covers a load where the hidden
                // field does not hold "1" but the upgrade was started in advanced mode.
                if (IsAdvancedSettings || GetIsAdvancedSettingsFromSession())
                {
                    farm = FarmManager.GetFarm(new DatabaseConfigurationSection(txtConnConfigurationDB.Value));
                }
                else
                {
                    farm = FarmManager.GetFarm(new DatabaseConfigurationSection(serverNameTextBox.Text, databaseNameTextBox.Text));
                }
                // The rejoin task is tagged with FarmConnection.aspx, so its success flag does not
                // match this page's URL and cannot trigger this branch again.
                LongRunningTask.Instance.RunTask(new JoinFarmTask(farm, LocalImportServerCreatorHelper.Creator), "FarmConnection.aspx");
                Response.Redirect("FarmConnection.aspx");
            }
        }

        private void SaveSettingsToSession()
        {
            Session["DatabaseServerName"] = serverNameTextBox.Text;
            Session["DatabaseName"] = databaseNameTextBox.Text;
            Session["FullConnectionString"] = txtConnConfigurationDB.Value;
            // Stored in bool's string form ("True" or "False"), which
            // GetIsAdvancedSettingsFromSession compares with bool.TrueString.
            Session["IsAdvancedSettings"] = IsAdvancedSettings.ToString();
        }

        /// <summary>
        /// Null or empty session entries are skipped, so those controls keep their markup values;
        /// the advanced flag is not restored here.
        /// </summary>
        private void LoadSettingsFromSession()
        {
            if (!string.IsNullOrEmpty(Session["DatabaseServerName"] as string))
            {
                serverNameTextBox.Text = (string)Session["DatabaseServerName"];
            }

            if (!string.IsNullOrEmpty(Session["DatabaseName"] as string))
            {
                databaseNameTextBox.Text = (string)Session["DatabaseName"];
            }

            if (!string.IsNullOrEmpty(Session["FullConnectionString"] as string))
            {
                txtConnConfigurationDB.Value = (string)Session["FullConnectionString"];
            }
        }

        private void DisplayDatabaseStatus()
        {
            // Disabled first, so the upgrade button is enabled only when the check below reports
            // that an upgrade is required; invalid input, a missing database or an exception all
            // leave it disabled.
            btnUpgrade.Enabled = false;

            VersionManager.Initialize(HttpContext.Current.Server.MapPath(BaseFilePath));

            if (!IsValidInput())
            {
                return;
            }

            try
            {
                string connectionString;
                if (IsAdvancedSettings)
                {
                    connectionString = txtConnConfigurationDB.Value;
                }
                else
                {
                    connectionString = RallaRen.Longitude.Administration.ConnectionStringHelper.GetConnectionString(serverNameTextBox.Text, databaseNameTextBox.Text);                    
                }

                if (!DatabaseHelper.DatabaseExists(connectionString))
                {
                    lblStatus.Text = "Database does not exist";
                    lblStatus.ForeColor = Color.Red;
                    lblVersion.Text = "";
                }
                else
                {
                    if (VersionManager.IsUpgradeRequired(connectionString))
                    {
                        lblStatus.Text = "Upgrade is required";
                        lblStatus.ForeColor = Color.Red;
                        btnUpgrade.Enabled = true;
                    }
                    else
                    {
                        lblStatus.Text = "Upgrade is not required";
                        lblStatus.ForeColor = Color.Green;
                    }
                    // Encoded because a Label writes its Text into the page as raw HTML.
                    lblVersion.Text = HttpUtility.HtmlEncode(VersionManager.GetCurrentVersion(connectionString));
                }

            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                m_Log.Error(ex);
                DisplayErrorMessage(CheckStatusErrorMessage);
            }
        }

        /// <summary>
        /// Clears both error elements, then reports every missing field at once. The database-name
        /// error shares the configuration database error element.
        /// </summary>
        private bool IsValidInput()
        {
            bool isValid = true;
            configurationDBError.InnerText = string.Empty;
            serverError.InnerText = string.Empty;
            if (IsAdvancedSettings)
            {
                if (string.IsNullOrEmpty(txtConnConfigurationDB.Value))
                {
                    configurationDBError.InnerText = ConfigurationDbConnectionErrorMessage;
                    isValid = false;
                }

                // Advanced mode returns here without checking the server and database boxes and
                // without clearing the version and status labels.
                return isValid;
            }

            if (string.IsNullOrEmpty(serverNameTextBox.Text))
            {
                serverError.InnerText = ServerNameErrorMessage;
                isValid = false;
            }

            if (string.IsNullOrEmpty(databaseNameTextBox.Text))
            {
                configurationDBError.InnerText = ConfigurationDbErrorMessage;
                isValid = false;
            }

            // The basic path clears the version and status labels even when the input is valid.
            lblVersion.Text = "";
            lblStatus.Text = "";
            return isValid;
        }

        /// <summary>
        /// A connection string with no Data Source yields an empty string rather than an error, and
        /// that empty value is copied into the text box.
        /// </summary>
        private string GetServer(string connectionString)
        {
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            return builder.DataSource;
        }
        
        private string GetDatabase(string connectionString)
        {
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            return builder.InitialCatalog;
        }

        /// <summary>
        /// A missing or empty entry counts as false; only the exact string "True" counts as
        /// advanced mode.
        /// </summary>
        private bool GetIsAdvancedSettingsFromSession()
        {
            return !string.IsNullOrEmpty(Session["IsAdvancedSettings"] as string)
                    && (string)Session["IsAdvancedSettings"] == bool.TrueString;
        }
    }
}
