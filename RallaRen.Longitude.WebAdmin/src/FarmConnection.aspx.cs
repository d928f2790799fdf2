/*
 * Lets an administrator point the web admin at a configuration database and join its farm. On
 * first load it fills the server and database boxes from the current settings. When the session
 * carries a true TaskSuccess flag, it refreshes the Unity containers and shows a one-time success
 * message in place of the OK button. The OK handler validates input in simple or advanced mode,
 * checks that the database exists and updates the stored connection strings. It then either offers
 * an upgrade or starts a JoinFarmTask on the long-running task runner and redirects back here,
 * while the upgrade button hands the server and database names to UpgradeDatabase.aspx through the
 * session.
 */
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Longitude.WebAdmin;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.WebAdmin.Classes;

using log4net;
using System;
using System.Configuration;
using WebAdmin.Classes;

public class FarmConnection : PageWithPreCondition
{
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(FarmConnection));
    private const string GenericErrorMessage = "An error occured.";
    private const string FarmConnectionErrorMessage = "Could not connect to the specified database.";
    /// <summary>
    /// Mapped to a physical folder and handed to VersionManager.Initialize before each upgrade
    /// check.
    /// </summary>
    private const string BaseFilePath = "~//Resource//";
    /// <summary>
    /// The hidden isAdvancedSettings field selects advanced mode only when it holds exactly this
    /// value; any other value, empty included, means the server and database boxes are used.
    /// </summary>
    private const string AdvancedSettingsValue = "1";
    /// <summary>
    /// The {0} placeholder is filled with VersionManager.GetRequiredVersion() when an upgrade is
    /// required.
    /// </summary>
    private const string UpgradeWarningMessage=
        "Smart Previews databases have to be upgraded to version {0} before connecting to farm. " +
        "Ensure all databases are backed up before the upgrade. Upgrade process can take substantial time depending on the amount of data stored.";
    private const string ConfigurationDbConnectionErrorMessage = "Connection string to Configuration database required.";
    private const string ServerNameErrorMessage = "Server Name required";
    private const string ConfigurationDbErrorMessage = "Configuration database name required.";

    protected System.Web.UI.ScriptManager scriptManager;
    protected System.Web.UI.HtmlControls.HtmlInputHidden isAdvancedSettings;
    protected WebAdmin.Controls.ErrorControl ctlError;
    protected System.Web.UI.WebControls.TextBox serverNameTextBox;
    protected System.Web.UI.WebControls.TextBox databaseNameTextBox;
    protected System.Web.UI.HtmlControls.HtmlInputText txtConnConfigurationDB;
    protected System.Web.UI.WebControls.Label lblConfigurationDBConnError;
    protected System.Web.UI.WebControls.Button upgradeButton;
    protected System.Web.UI.WebControls.Button cancelButton;
    protected System.Web.UI.WebControls.Button okButton;
    protected System.Web.UI.HtmlControls.HtmlGenericControl serverError;
    protected System.Web.UI.HtmlControls.HtmlGenericControl configurationDBError;
    protected System.Web.UI.WebControls.Label message;

    /// <summary>
    /// Only the long-running-task condition applies here; unlike FarmServers and ManageService, no
    /// farm-connection or configured-farm condition is wrapped around it.
    /// </summary>
    protected override PagePreCondition PreCondition
    {
        get { return new LongRunningTaskPreCondition(); }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Title = "Longitude Farm Connection";
        ((MasterPage)Master).SubTitle = "LONGITUDE FARM";
        // Only on the first GET; on postbacks the boxes keep the values the user posted.
        if (!IsPostBack)
        {
            DisplayCurrentDatabaseSettings();
        }
    }

    private void DisplayCurrentDatabaseSettings()
    {
        m_Log.Debug("DisplayCurrentDatabaseSettings. Start.");
        serverNameTextBox.Text = ServerSettings.Current.Database.ServerName;
        databaseNameTextBox.Text = ServerSettings.Current.Database.Name;
        // The flag is removed once shown, so the success state appears on one load only.
        if (Session["TaskSuccess"] != null && (bool)Session["TaskSuccess"])
        {
            UnityHelper.RefreshContainers();
            cancelButton.Text = "RETURN";
            okButton.Visible = false;
            message.Text = "Settings were updated successfully.";
            message.Visible = true;
            Session.Remove("TaskSuccess");
        }

        m_Log.Debug("DisplayCurrentDatabaseSettings. Successfully displayed settings.");
    }
    protected void okButton_Click(object sender, EventArgs e)
    {
        try
        {
            ctlError.Hide();
            // IsValidInput has already written the field-level messages, so returning here leaves
            // them on the page.
            if (!IsValidInput())
            {
                return;
            }

            string connectionString;
            Farm farm;
            if (IsAdvancedSettings)
            {
                connectionString = txtConnConfigurationDB.Value;
            }
            else
            {
                string serverName = serverNameTextBox.Text;
                string databaseName = databaseNameTextBox.Text;
                connectionString = ConnectionStringHelper.GetConnectionString(serverName, databaseName);
            }

            // The upgrade button is hidden here too, since an earlier postback may have made it
            // visible and control visibility persists across postbacks.
            if (!DatabaseHelper.DatabaseExists(connectionString))
            {
                DisplayErrorMessage("Database does not exist");
                upgradeButton.Visible = false;
                return;
            }
            // The stored connection strings are updated once the database is known to exist, before
            // the version check, since the upgrade reads them. A failure after this point does not
            // undo the update.
            DatabaseHelper.UpdateConnectionStrings(connectionString);

            VersionManager.Initialize(Server.MapPath(BaseFilePath));
            // When an upgrade is needed the OK button is swapped for the upgrade button and no
            // join is started; the user continues through upgradeButton_Click.
            if (VersionManager.IsUpgradeRequired(connectionString))
            {
                okButton.Visible = false;
                upgradeButton.Visible = true;
                DisplayErrorMessage(string.Format(UpgradeWarningMessage, VersionManager.GetRequiredVersion()));
                return;
            }

            farm = FarmManager.GetFarm(new DatabaseConfigurationSection(connectionString));
            // The task is given this request's raw URL; the redirect that follows ends the
            // response, which lands in the ThreadAbortException handler below.
            LongRunningTask.Instance.RunTask(new JoinFarmTask(farm, LocalImportServerCreatorHelper.Creator), Request.RawUrl);
            Response.Redirect("FarmConnection.aspx", true);
        }
        catch (System.Threading.ThreadAbortException )
        {
            UnityHelper.RefreshContainers();
        }
        catch (DatabaseConfigurationSectionException ex)
        {
            m_Log.Error("okButton_Click. Database error.", ex);
            DisplayErrorMessage(FarmConnectionErrorMessage);
        }
        catch (Exception ex)
        {
            m_Log.Error("okButton_Click. Error.", ex);
            DisplayErrorMessage(GenericErrorMessage);
        }
    }

    protected void cancelButton_Click(object sender, EventArgs e)
    {
        Response.Redirect("Administration.aspx");
    }

    private void DisplayErrorMessage(string messageText)
    {
        ctlError.Show(messageText);
    }
    protected void upgradeButton_Click(object sender, EventArgs e)
    {
        // Only the box values travel to the upgrade page; in advanced mode the typed connection
        // string is not passed on.
        Session["DatabaseServerName"] = serverNameTextBox.Text;
        Session["DatabaseName"] = databaseNameTextBox.Text;
        Response.Redirect("UpgradeDatabase.aspx");
    }
    protected bool IsAdvancedSettings
    {
        get { return isAdvancedSettings.Value == AdvancedSettingsValue; }
    }

    /// <summary>
    /// Clears both field labels first so stale messages vanish. Advanced mode checks only the
    /// connection string. Simple mode checks server and database names together, so with both empty
    /// both labels are filled and false is returned. The missing-database message shares the
    /// configurationDBError label with the advanced-mode message.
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
        return isValid;
    }
}
