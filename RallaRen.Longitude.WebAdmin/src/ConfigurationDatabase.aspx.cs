/*
 * Lets an administrator create the Smart Previews databases on one of three storage types chosen
 * in StorageTypeListId: SQL Server (index 0, in basic or advanced mode), Azure (1) or Amazon (2).
 * The drop-down index and the hidden AdvanceFieldId flag together decide, through SetVisibilities,
 * which panel is shown and which custom validators are enabled, so SetVisibilities must run again
 * whenever either of them changes. On postback each enabled validator runs the shared Validator
 * routine. If the page is valid, CreateDatabases_Click hands a creation task for the chosen
 * storage to LongRunningTask and redirects to the administration page.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RallaRen.Longitude.Administration;
using RallaRen.SmartPreviews.WebAdmin;
using RallaRen.SmartPreviews.WebAdmin.Classes;
using Microsoft.Data.SqlClient;



using log4net;

/// <summary>
/// Page responsible for creation of the Longitude configuration and Previes Cache Databases.
/// </summary>
public partial class ConfigurationDatabase : PageWithPreCondition
{
    /// <summary>
    /// Built once per page instance from the full set of create, delete and register scripts; the
    /// precondition and CheckConnectionString both go through this one instance.
    /// </summary>
    private readonly DatabaseCreationHelper m_DatabaseHelper =
        new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, 
                                    DatabaseScripts.CreateConfigurationDatabase, 
                                    DatabaseScripts.CreateUserProfileDatabaseInstance,
                                    DatabaseScripts.CreateUserProfileDatabase,
                                    DatabaseScripts.CreatePreviewCacheDatabase, 
                                    DatabaseScripts.DeleteConfigurationDatabase,
                                    DatabaseScripts.DeletePreviewCacheDatabase, 
                                    DatabaseScripts.RegisterPreviewCacheDatabase,
                                    DatabaseScripts.RegisterUserProfilesDatabase);

    /// <summary>
    /// Passed unchanged to whichever creation task CreateDatabases_Click starts.
    /// </summary>
    private const string DefaultContentSourceName = "default";
    private const string DbNameRegexPattern = @"^[a-zA-Z\d_()-]+$";

    private const string PageTitle = "Configuration Database";
    private const string PageSubTitle = "Create Smart Previews Databases";

    #region pre-conditions

    /// <summary>
    /// Builds a new precondition object on every read, each one wrapping the page's single
    /// m_DatabaseHelper.
    /// </summary>
    protected override PagePreCondition PreCondition => new ConfigurationDatabasePreCondition(m_DatabaseHelper);

    #endregion pre-conditions

    #region event handlers

    /// <summary>
    /// Page initializes configuration section
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
  {
    // Runs on every request, postbacks included, so the captions are always set.
    Title = PageTitle;
    ((MasterPage)Master).SubTitle = PageSubTitle;

    // On postback the defaults below would undo the storage type and mode the user chose on an
    // earlier request.
    if (Page.IsPostBack)
      return;

    // First load: SQL Server storage (index 0) in basic mode, so the server-name and database-name
    // validators are enabled and the connection-string validators are off.
    SetVisibilities(0, false);
  }



    /// <summary>
    /// Page manages configuration settings
    /// </summary>
    protected void CreateDatabases_Click(object sender, EventArgs e)
    {
      // Any exception while queuing the task is logged, and the error control is shown instead of
      // redirecting.
      try
      {
        // Validators run before this click handler, and validators that SetVisibilities disabled
        // do not fail, so only the fields of the shown panel can make this false.
        if (!Page.IsValid)
        {
          return;
        }
        // Index 0 is SQL Server, 1 is Azure, and any other index is Amazon.
        if (StorageTypeListId.SelectedIndex == 0)
        {
          // Advanced mode takes the three full connection strings as typed; basic mode builds them
          // from one server name and three database names.
          if (IsAdvancedMode)
          {
            // Argument order is configuration, user profile, preview cache; the Azure and Amazon
            // tasks below use a different order, so keep each call matched to its own constructor.
            LongRunningTask.Instance.RunTask(new CreateDatabasesTask(txtConnConfigurationDBId.Text, txtConnUserProfileDBId.Text, txtConnCachePreviewDBId.Text, DefaultContentSourceName, HttpContext.Current.Application), AdminPageUrl);
          }
          else
          {
            // Example: server "SQL01" with the names "Cfg", "Profiles" and "Cache" gives three
            // connection strings that differ only in Initial Catalog.
            LongRunningTask.Instance.RunTask(new CreateDatabasesTask(GetConnectionStringForBasicMode(txtServerNameId.Text, txtConfigurationDBId.Text), GetConnectionStringForBasicMode(txtServerNameId.Text, txtUserProfileDBId.Text), GetConnectionStringForBasicMode(txtServerNameId.Text, txtCachePreviewDBId.Text), DefaultContentSourceName, HttpContext.Current.Application), AdminPageUrl);
          }
        }
        else if (StorageTypeListId.SelectedIndex == 1)
        {
          // Order here: configuration database, storage account, user profiles database.
          LongRunningTask.Instance.RunTask(new CreateAzureStorageTask(azureConfigurationDbConnectionStringId.Text, azureStorageAccountConnectionStringId.Text, azureUserProfilesDbConnectionStringId.Text, DefaultContentSourceName, HttpContext.Current.Application), AdminPageUrl);

        }
        else
        {
          // Order here: configuration database, user profiles database, storage connection.
          LongRunningTask.Instance.RunTask(new CreateAmazonStorageTask(amazonRdsConfigurationDbConnectionStringId.Text, amazonRdsUserProfilesDbConnectionStringId.Text, amazonStorageConnectionStringId.Text, DefaultContentSourceName, HttpContext.Current.Application), AdminPageUrl);


        }
        // Not ending the response here: that aborts the thread, and the catch below would log it as a failed creation.
        Response.Redirect(AdminPageUrl, false);
      }
      catch (Exception ex)
      {
        // The format call writes the exception's full text, stack trace included, after the fixed
        // creation message.
        m_Log.Error(string.Format("{0}: {1}", DatabaseCreationErrorMessage, ex));
        ctlError.Show();
      }


    }

    /// <summary>
    /// Returns the helper's verdict and passes its error text through in the out parameter.
    /// </summary>
    private bool CheckConnectionString(string connectionString, out string error)
    {
        if (!m_DatabaseHelper.IsConnectionStringValid(connectionString, out error))
            return false;

        return true;
    }

    protected void OnReturn_Click(object sender, EventArgs e)
    {
        // Plain redirect that ends the response; this handler has no catch that could log that as
        // a failure.
        Response.Redirect(AdminPageUrl);
    }

    #endregion event handlers

    /// <summary>
    /// Checks for the database with the same integrated-security string that basic-mode creation
    /// builds.
    /// </summary>
    private bool DatabaseExists(string server, string databaseName)
    {
      return DatabaseCreationHelper.DatabaseExists(GetConnectionStringForBasicMode(server, databaseName));
    }

    /// <summary>
    /// Basic mode uses Windows integrated security and does not validate the server's certificate.
    /// </summary>
    private static string GetConnectionStringForBasicMode(string server, string database)
    {
      var connectionStringBuilder = new SqlConnectionStringBuilder {
        DataSource = server,
        InitialCatalog = database,
        IntegratedSecurity = true,
        TrustServerCertificate = true
      };

      return connectionStringBuilder.ConnectionString;
    }


  /// <summary>
  /// Reapplies visibility for the newly chosen storage type while keeping the current
  /// basic/advanced flag.
  /// </summary>
  protected void StorageTypeListId_SelectedIndexChanged(object sender, EventArgs e)
  {
    var selectedIndex = ((DropDownList)(sender)).SelectedIndex;
    SetVisibilities(selectedIndex, IsAdvancedMode);
  }

  /// <summary>
  /// Only the exact lowercase string "true" counts; an empty field or "True" means basic mode.
  /// </summary>
  private bool IsAdvancedMode => AdvanceFieldId.Value == "true" ? true : false;

  /// <summary>
  /// Shows one settings panel and enables a matching set of validators, disabling the rest, so
  /// fields on the hidden panels of other storage types can't fail Page.IsValid.
  /// </summary>
  private void SetVisibilities(int index, bool isAdvanced)
  {
    // The caption names the mode the button switches to, and is read from the stored flag rather
    // than from the isAdvanced argument.
    if (IsAdvancedMode)
      btnAdvancedSettings.Text = "Basic Settings";
    else
      btnAdvancedSettings.Text = "Advanced Settings";

    // An index outside 0 to 2 matches no case and leaves every panel and validator as it was.
    switch (index)
    {
      case 0:
        // Basic SQL Server: the server name and three database names are required, and the
        // advanced connection-string validators are off.
        if (!isAdvanced)
        {
          settingsId.Visible = true;
          advancedSettingsId.Visible = false;
          btnAdvancedSettings.Visible = true;
          azureSettingsId.Visible = false;
          amazonSettingsId.Visible = false;


          validatorTxtServerNameId.Enabled = true;
          validatorTxtConfigurationDBId.Enabled = true;
          validatorCachePreviewDBId.Enabled = true;
          validatorTxtUserProfileDBId.Enabled = true;
          validatorTxtConnConfigurationDBId.Enabled = false;
          validatorTxtConnCachePreviewDBId.Enabled = false;
          validatorTxtConnUserProfileDBId.Enabled = false;
          validatorAzureConfigurationDbConnectionStringId.Enabled = false;
          validatorAzureStorageAccountConnectionStringId.Enabled = false;
          validatorAzureUserProfilesDbConnectionStringId.Enabled = false;
          validatorAmazonRdsConfigurationDbConnectionStringId.Enabled = false;
          validatorAmazonRdsUserProfilesDbConnectionStringId.Enabled = false;
          validatorAmazonStorageConnectionStringId.Enabled = false;

        }
        else
        {
          // Advanced SQL Server: the three connection-string validators take over and the
          // server-name and configuration-name validators are off, while the user-profile and
          // preview-cache name validators stay enabled as in basic mode.
          settingsId.Visible = false;
          advancedSettingsId.Visible = true;
          btnAdvancedSettings.Visible = true;
          azureSettingsId.Visible = false;
          amazonSettingsId.Visible = false;


          validatorTxtServerNameId.Enabled = false;
          validatorTxtConfigurationDBId.Enabled = false;
          validatorCachePreviewDBId.Enabled = true;
          validatorTxtUserProfileDBId.Enabled = true;
          validatorTxtConnConfigurationDBId.Enabled = true;
          validatorTxtConnCachePreviewDBId.Enabled = true;
          validatorTxtConnUserProfileDBId.Enabled = true;
          validatorAzureConfigurationDbConnectionStringId.Enabled = false;
          validatorAzureStorageAccountConnectionStringId.Enabled = false;
          validatorAzureUserProfilesDbConnectionStringId.Enabled = false;
          validatorAmazonRdsConfigurationDbConnectionStringId.Enabled = false;
          validatorAmazonRdsUserProfilesDbConnectionStringId.Enabled = false;
          validatorAmazonStorageConnectionStringId.Enabled = false;
        }
        break;

      // Azure: the advanced toggle is hidden because the flag only affects index 0, and only the
      // three Azure validators are enabled.
      case 1:
        settingsId.Visible = false;
        advancedSettingsId.Visible = false;
        btnAdvancedSettings.Visible = false;
        azureSettingsId.Visible = true;
        amazonSettingsId.Visible = false;


        validatorTxtServerNameId.Enabled = false;
        validatorTxtConfigurationDBId.Enabled = false;
        validatorCachePreviewDBId.Enabled = false;
        validatorTxtUserProfileDBId.Enabled = false;
        validatorTxtConnConfigurationDBId.Enabled = false;
        validatorTxtConnCachePreviewDBId.Enabled = false;
        validatorTxtConnUserProfileDBId.Enabled = false;
        validatorAzureConfigurationDbConnectionStringId.Enabled = true;
        validatorAzureStorageAccountConnectionStringId.Enabled = true;
        validatorAzureUserProfilesDbConnectionStringId.Enabled = true;
        validatorAmazonRdsConfigurationDbConnectionStringId.Enabled = false;
        validatorAmazonRdsUserProfilesDbConnectionStringId.Enabled = false;
        validatorAmazonStorageConnectionStringId.Enabled = false;
        break;

      // Amazon: same pattern, with only the two RDS validators and the storage validator enabled.
      case 2:
        settingsId.Visible = false;
        advancedSettingsId.Visible = false;
        btnAdvancedSettings.Visible = false;
        azureSettingsId.Visible = false;
        amazonSettingsId.Visible = true;

        validatorTxtServerNameId.Enabled = false;
        validatorTxtConfigurationDBId.Enabled = false;
        validatorCachePreviewDBId.Enabled = false;
        validatorTxtUserProfileDBId.Enabled = false;
        validatorTxtConnConfigurationDBId.Enabled = false;
        validatorTxtConnCachePreviewDBId.Enabled = false;
        validatorTxtConnUserProfileDBId.Enabled = false;
        validatorAzureConfigurationDbConnectionStringId.Enabled = false;
        validatorAzureStorageAccountConnectionStringId.Enabled = false;
        validatorAzureUserProfilesDbConnectionStringId.Enabled = false;
        validatorAmazonRdsConfigurationDbConnectionStringId.Enabled = true;
        validatorAmazonRdsUserProfilesDbConnectionStringId.Enabled = true;
        validatorAmazonStorageConnectionStringId.Enabled = true;
        break;
    }
  }

  /// <summary>
  /// Toggles the flag first, then reapplies visibility for the current storage type under the new
  /// mode.
  /// </summary>
  protected void btnAdvancedSettings_Click(object sender, EventArgs e)
  {
    // "true" becomes "false", and any other value, including an empty one, becomes "true".
    AdvanceFieldId.Value = AdvanceFieldId.Value == "true" ? "false" : "true";
    SetVisibilities(StorageTypeListId.SelectedIndex, IsAdvancedMode);
  }

  /// <summary>
  /// Target both after a task is queued and from the return button.
  /// </summary>
  private const string AdminPageUrl = "Administration.aspx";

  private const string AdvancedSettingsValue = "1";

  #region Validation controls error messages
  /// <summary>
  /// The *RegexErrorMessage texts are passed as Validator's third argument, so they appear when a
  /// value doesn't parse as a connection string.
  /// </summary>
  private const string ServerNameErrorMessage = "Server Name required";

  private const string ConfigurationDbConnectionErrorMessage = "Connection string to Configuration database required.";
  private const string ConfigurationDbErrorMessage = "Configuration database name required.";
  private const string ConfigurationDbExistsErrorMessage = "Configuration database with specified name already exists. Please, provide another one.";
  private const string ConfigurationDbRegexErrorMessage = "Configuration database name contains illegal characters. Only digits, letters and ()-_ are valid.";

  private const string PreviewCacheDbConnectionErrorMessage = "Connection string to Preview Cache configuration database required.";
  private const string PreviewCacheDbErrorMessage = "Preview Cache database name required.";
  private const string PreviewCacheDbExistsErrorMessage = "Preview Cache database with specified name already exists. Please, provide another one.";
  private const string PreviewCacheDbRegexErrorMessage = "Preview Cache database name contains illegal characters. Only digits, letters and ()-_ are valid.";

  private const string UserProfilesDbConnectionErrorMessage = "Connection string to User Profiles database required.";
  private const string UserProfilesDbErrorMessage = "User Profiles database name required.";
  private const string UserProfilesDbExistsErrorMessage = "User Profiles database with specified name already exists. Please, provide another one.";
  private const string UserProfilesDbRegexErrorMessage = "User Profiles database name contains illegal characters. Only digits, letters and ()-_ are valid.";

  private const string DatabaseCreationErrorMessage = "Error during database creation";
  private const string ConfigFileUpdateErrorMessage = "Error during updating configuration file";
  private const string AzureStorageConnectionMessage = "Azure storage account connection string required.";
  private const string AmazonStorageConnectionMessage = "Amazon storage connection string required";

  /// <summary>
  /// Connection-string validators pass all three messages, so the value must be present, must
  /// parse, and must name a database that doesn't exist yet.
  /// </summary>
  protected void validatorTxtConnConfigurationDBId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorTxtConnConfigurationDBId, args, ConfigurationDbConnectionErrorMessage, ConfigurationDbRegexErrorMessage, ConfigurationDbExistsErrorMessage);
  }

  protected void validatorTxtConnCachePreviewDB_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorTxtConnCachePreviewDBId, args, PreviewCacheDbConnectionErrorMessage, PreviewCacheDbRegexErrorMessage, PreviewCacheDbExistsErrorMessage);
  }

  protected void validatorTxtConnUserProfileDBId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorTxtConnUserProfileDBId, args, UserProfilesDbConnectionErrorMessage, UserProfilesDbRegexErrorMessage, UserProfilesDbExistsErrorMessage);
  }

  /// <summary>
  /// Name-only validators pass empty strings for the last two messages, so Validator checks only
  /// that a value is present.
  /// </summary>
  protected void validatorTxtServerNameId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorTxtServerNameId, args, ServerNameErrorMessage, string.Empty, string.Empty);
  }

  protected void validatorTxtConfigurationDBId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorTxtConfigurationDBId, args, ConfigurationDbErrorMessage, string.Empty, string.Empty);
  }

  protected void validatorCachePreviewDBId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorCachePreviewDBId, args, PreviewCacheDbErrorMessage, string.Empty, string.Empty);
  }

  protected void validatorTxtUserProfileDBId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorTxtUserProfileDBId, args, UserProfilesDbErrorMessage, string.Empty, string.Empty);
  }

  protected void validatorAzureConfigurationDbConnectionStringId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorAzureConfigurationDbConnectionStringId, args, ConfigurationDbConnectionErrorMessage, ConfigurationDbRegexErrorMessage, ConfigurationDbExistsErrorMessage);
  }

  /// <summary>
  /// The storage-account validator, like the Amazon storage one, checks only presence; its value is
  /// never parsed as a SQL connection string.
  /// </summary>
  protected void validatorAzureStorageAccountConnectionStringId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorAzureStorageAccountConnectionStringId, args, AzureStorageConnectionMessage, string.Empty, string.Empty);
  }

  protected void validatorAzureUserProfilesDbConnectionStringId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorAzureUserProfilesDbConnectionStringId, args, UserProfilesDbConnectionErrorMessage, UserProfilesDbRegexErrorMessage, UserProfilesDbExistsErrorMessage);
  }

  protected void validatorAmazonRdsConfigurationDbConnectionStringId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorAmazonRdsConfigurationDbConnectionStringId, args, ConfigurationDbConnectionErrorMessage, ConfigurationDbRegexErrorMessage, ConfigurationDbExistsErrorMessage);
  }

  protected void validatorAmazonRdsUserProfilesDbConnectionStringId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorAmazonRdsUserProfilesDbConnectionStringId, args, UserProfilesDbConnectionErrorMessage, UserProfilesDbRegexErrorMessage, UserProfilesDbExistsErrorMessage);
  }

  protected void validatorAmazonStorageConnectionStringId_ServerValidate(object source, ServerValidateEventArgs args)
  {
    Validator(validatorAmazonStorageConnectionStringId, args, AmazonStorageConnectionMessage, string.Empty, string.Empty);
  }




  /// <summary>
  /// True when the SqlConnectionStringBuilder constructor accepts the text; any exception it throws
  /// gives false.
  /// </summary>
  private bool CheckOnlyConnectionString(string connectionString)
  {
    try
    {
      new SqlConnectionStringBuilder(connectionString);

    }
    catch
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Runs up to three checks in order, each turned on by a non-empty message: blank value,
  /// unparseable connection string, database already existing. The first failing check sets IsValid
  /// to false and shows its message; passing them all leaves IsValid untouched.
  /// </summary>
  private void Validator(CustomValidator customValidator, ServerValidateEventArgs args, string emptyMessage = "", string incorrectConnectionStringMessage = "", string dbExistsMessage = "")
  {
    try
    {
      // Whitespace-only input counts as empty, so "   " fails with the empty message.
      if (emptyMessage.Length != 0 && string.IsNullOrWhiteSpace(args.Value))
      {
        args.IsValid = false;
        customValidator.ErrorMessage = emptyMessage;
        return;
      }


      // Example: "abc" has no key=value pair, so the builder throws and the value is rejected with
      // the third argument's text.
      if (incorrectConnectionStringMessage.Length != 0 && !CheckOnlyConnectionString(args.Value))
      {
        args.IsValid = false;
        customValidator.ErrorMessage = incorrectConnectionStringMessage;
        return;
      }


      // Fields with no exists-message stop here and stay valid.
      if (dbExistsMessage.Length == 0) return;

      // The builder's normalized ConnectionString, not the raw text, is what the existence check
      // receives.
      var connectionString = new SqlConnectionStringBuilder(args.Value);

      if (DatabaseCreationHelper.DatabaseExists(connectionString.ConnectionString))
      {
        args.IsValid = false;
        customValidator.ErrorMessage = dbExistsMessage;
        return;
      }

    }
    catch (Exception ex)
    {
      // Any exception from the checks, such as one from the existence check, marks the field
      // invalid and shows the exception's message as it is.
      args.IsValid = false;
      customValidator.ErrorMessage = ex.Message;
    }
  }

  #endregion Validation controls error messages

    /// <summary>
    /// Shared by every instance of the page; CreateDatabases_Click writes to it when queuing a task
    /// fails.
    /// </summary>
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(ConfigurationDatabase));
}
