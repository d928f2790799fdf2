/*
 * Holds the shared logic for the admin pages that create and edit a Smart Previews service
 * application. The page mode comes from the ID query string: an empty GUID means create, and any
 * other value means edit. The configuration database can be given either as a full connection
 * string or as a server and database pair, and ShouldUseConnectionString decides which one to use.
 * That decision compares the posted string with the copy kept in view state under a single key.
 * ValidateDatabaseInfo reports a validator result and message, UpdateSettings writes
 * DatabaseConnectionString and PreviewServiceUrl into the application's settings, and
 * PopulateSettings reads them back into the text boxes.
 */
using System;
using System.Globalization;
using System.Net;
using System.Web.UI.WebControls;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using RallaRen.LongitudePreviewServices.Search.DataAccess;
using Microsoft.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    public partial class AdminUIPageBase : GlobalAdminPageBase
    {

        public const string DefaultPreviewGeneratorAddress = "http://localhost:1238/PreviewGeneratorService";
        public const string CreateLPSAPopupTitle = "Create New Smart Previews Service Application";
        public const string EditLPSAPopupTitle = "Edit Smart Previews Service Application";
        /// <summary>
        /// Client script for the show/hide link. Each call flips the target row between display
        /// 'none' and 'table-row' and sets the link text to match, so the first click on a hidden
        /// row shows it and the link then reads 'Hide Advanced'.
        /// </summary>
        public const string AdvancedLinkJS =
            "\r\n" +
            "            \r\n" +
            "            function ShowAdvanced(lnkAdvanced,tbladvanced) \r\n" +
            "            { \r\n" +
            "                var hlAdvanced=document.getElementById(lnkAdvanced); \r\n" +
            "                          \r\n" +
            "                var tableadvanced=document.getElementById(tbladvanced); \r\n" +
            "            \r\n" +
            "                if(tableadvanced.style.display == 'none')\r\n" +
            "                {\r\n" +
            "                    hlAdvanced.text='Hide Advanced';\r\n" +
            "                    tableadvanced.style.display = 'table-row'; \r\n" +
            "                }\r\n" +
            "                else\r\n" +
            "                {\r\n" +
            "                    hlAdvanced.text='Show Advanced';\r\n" +
            "                    tableadvanced.style.display = 'none';             \r\n" +
            "                }\r\n" +
            "            }";
        /// <summary>
        /// A single static logger shared by every page derived from this class.
        /// </summary>
        protected static readonly ILongitudeLog m_Logger = new RallaRen.Longitude.Logging.SharePoint.ASLogManager().GetLogger(typeof(AdminUIPageBase));
        /// <summary>
        /// View state key for the last posted connection string. UpdateSettings and failed
        /// validations write it, and ShouldUseConnectionString reads it on the next postback.
        /// </summary>
        private const string ConnstrViewState = "connstr";

        #region CreateEdit Page members

        /// <summary>
        /// Parsed from the ID query string on every read. A missing ID gives Guid.Empty, which the
        /// rest of the class treats as create mode. A value that is not a GUID makes the Guid
        /// constructor throw.
        /// </summary>
        protected Guid ServiceApplicationID
        {
            get
            {
                if (Request.QueryString.Count != 0 && Request.QueryString["ID"] != null)
                {
                    return new Guid(Request.QueryString["ID"].ToString(CultureInfo.InvariantCulture));
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// A string representing the popup title according to the page mode.
        /// </summary>
        public string ServiceApplicationPopupTitle
        {
            get
            {
                if (ServiceApplicationID != Guid.Empty)
                {
                    return EditLPSAPopupTitle;
                }

                return CreateLPSAPopupTitle;
            }
        }

        /// <summary>
        /// Delegated admin access is granted only if the helper confirms read permission for the
        /// application named by the current ID.
        /// </summary>
        protected override bool AccessibleByDelegatedAdminGroup
        {
            get { return AdminUIHelper.HasUserReadPermissionForCurrentPage(ServiceApplicationID); }
        }

        #endregion

        

        /// <summary>
        /// Attempts to get the Smart Previews Service Application.
        /// </summary>
        /// <returns>
        /// Returns LongitudePreviewServiceApplication object when successful, otherwise returns null.
        /// </returns>
        protected LongitudePreviewServiceApplication TryGetServiceApplication()
        {
            // Any lookup failure is logged at debug level and turned into null, so the caller must
            // handle a null result.
            try
            {
                return AdminUIHelper.GetServiceApplication(ServiceApplicationID);
            }
            catch (Exception exc)
            {
                m_Logger.Debug("Failed to get SSA", exc);
            }
            return null;
        }

        /// <summary>
        /// Attempts to get the Smart Previews Service Application.
        /// </summary>
        /// <returns>Returns SSA object when successfull, otherwise redirects to error page.</returns>
        protected LongitudePreviewServiceApplication GetServiceApplication()
        {
            // Unlike TryGetServiceApplication, a failure here sends the user to the error page,
            // and the exception is not logged. The final null is returned only if
            // RedirectToErrorPage returns.
            try
            {
                return AdminUIHelper.GetServiceApplication(ServiceApplicationID);
            }
            catch (Exception)
            {
                RedirectToErrorPage("Could not connect to Smart Previews Service Application. Please check the event logs for more information.");
            }
            return null;
        }

        /// <summary>
        /// The message depends on the validation status and on the application pool account name,
        /// so it can name the account that needs database rights.
        /// </summary>
        protected string GetErrorMessageFor(ValidateDatabaseInfo databaseSettingsInfo)
        {
            return ValidateDatabaseSettings.GetErrorMessageFor(
                databaseSettingsInfo.Status,
                this.GetApplicationPoolAccountName());
        }

        /// <summary>
        /// Returns an empty string when the settings pass, or an error message with args.IsValid
        /// set to false. connStringUsed reports whether the connection string was the source that
        /// got checked.
        /// </summary>
        public string ValidateDatabaseInfo(
            string serverName,
            string dbName,
            string connStr,
            LongitudePreviewServiceApplication serviceApplication,
            ServerValidateEventArgs args,
            out bool connStringUsed)
        {
            connStringUsed = false;
            // An empty server or database name is fine as long as a connection string was entered.
            // Only when both the pair and the string are missing does it fail straight away.
            if (dbName == string.Empty || serverName == string.Empty)
            {
                if (connStr == string.Empty)
                {
                    args.IsValid = false;
                    return "Please enter the connection settings to the Longitude configuration database to connect to. The application pool account configured above must be granted db_owner privileges on the Longitude Configuration, Preview and UserProfile databases.";
                }
            }

            // If args.IsValid is already false when it comes in, no database check runs and the
            // result is an empty string.
            if (args.IsValid)
            {
                bool useConnectionString = ShouldUseConnectionString(connStr, serviceApplication);
                // ShouldUseServerAndDatabase returns false whenever the connection string is
                // chosen, so at most one of the two checks below runs.
                bool useServerAndDatabase = ShouldUseServerAndDatabase(serverName, dbName, useConnectionString);
                // If neither source is chosen, the status stays Undefined. That is not Valid, so
                // validation fails.
                ValidateDatabaseInfo databaseSettingsStatus = new ValidateDatabaseInfo(ValidateDatabaseStatus.Undefined);

                // We only need to elevate privileges when validating a valid connection string, not when supplying our own
                // connection string.
                if (useConnectionString)
                {
                    connStringUsed = true;
                    // The existence check runs with elevated privileges. Its result is captured
                    // through the lambda into databaseSettingsStatus.
                    SPSecurity.RunWithElevatedPrivileges(() => databaseSettingsStatus = ValidateDatabaseSettings.CheckConfigurationDbExists(connStr));
                }

                if (useServerAndDatabase)
                {
                    SPSecurity.RunWithElevatedPrivileges(() => databaseSettingsStatus = ValidateDatabaseSettings.CheckConfigurationDbExists(serverName, dbName));
                }

                // Keeping the rejected string in view state means the next postback compares
                // against it, so ShouldUseConnectionString still picks the string if it is
                // resubmitted unchanged.
                if (databaseSettingsStatus.Status != ValidateDatabaseStatus.Valid)
                {
                    //save entered connection string to viewstate on validation failure to display it again 
                    if (useConnectionString)
                    {
                        ViewState[ConnstrViewState] = connStr;
                    }

                    args.IsValid = false;
                    return GetErrorMessageFor(databaseSettingsStatus);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// View state is written first, so the ShouldUseConnectionString call below sees the
        /// initial value equal to connStr. The choice then rests only on whether connStr differs,
        /// ignoring case, from the stored DatabaseConnectionString.
        /// </summary>
        protected void UpdateSettings(string serverName, string dbName, string connStr, string pgUrl, LongitudePreviewServiceApplication serviceApplication)
        {
            //save entered connection string to viewstate
            ViewState[ConnstrViewState] = connStr;

            try
            {
                // A null application is thrown inside the try block, so it ends on the error page
                // like any other failure.
                if (serviceApplication == null)
                {
                    throw new NullReferenceException("serviceApplication");
                }

                bool useConnectionString = ShouldUseConnectionString(connStr, serviceApplication);
                bool useServerAndDatabase = ShouldUseServerAndDatabase(serverName, dbName, useConnectionString);

                // Save database connection string and Service URL to the LPSA properties collection
                if (useConnectionString)
                {
                    // If neither source is chosen, for example when every field is blank, the
                    // stored connection string is left unchanged. PreviewServiceUrl is written in
                    // every case.
                    serviceApplication.UpdateSettingInternal("DatabaseConnectionString", connStr);
                }
                else if (useServerAndDatabase)
                {
                    serviceApplication.UpdateSettingInternal("DatabaseConnectionString", ValidateDatabaseSettings.BuildConnectionString(serverName, dbName));
                }

                serviceApplication.UpdateSettingInternal("PreviewServiceUrl", pgUrl);
            }
            catch (Exception)
            {
                RedirectToErrorPage("Unable to update Smart Previews Service Application settings.");
            }
        }

        /// <summary>
        /// Server and database are used only when the connection string is not chosen and both
        /// names are non-empty.
        /// </summary>
        private static bool ShouldUseServerAndDatabase(string serverName, string dbName, bool shouldUseConnectionString)
        {
            return !shouldUseConnectionString &&
                !string.IsNullOrEmpty(serverName) &&
                !string.IsNullOrEmpty(dbName);
        }

        /// <summary>
        /// Decides whether the connection string text box is the database source.
        /// </summary>
        protected bool ShouldUseConnectionString(string connStr, LongitudePreviewServiceApplication serviceApplication)
        {
            //If connectionstring is entered and the SSA object is not found, we can assume this is 
            //a new application (createssa.aspx). When editing the SSA, however, the properties of the 
            //empty serverName and databaseName textboxes should be ignored and the connectionstring 
            //should be used. We can determine that the post is a new application if the saved viewstate
            //is empty (first visit to page) or if the saved viewstate was not empty (validation failed somewhere)
            //and connectionstring was changed.

            string initialConnectionString = ViewState[ConnstrViewState] as string ?? connStr;
            // True only for a non-empty string that meets one of these conditions: no application
            // exists, it differs from the view state copy, or it differs from the stored setting,
            // with all comparisons ignoring case. For example, if the stored value, the view state
            // and the post all hold the same string, the result is false and the server/database
            // fields are used. Changing only its letter case also gives false.
            return string.IsNullOrEmpty(connStr) == false &&
                (serviceApplication == null ||
                    connStr.Equals(initialConnectionString, StringComparison.InvariantCultureIgnoreCase) == false ||
                    connStr.Equals(serviceApplication.ReadSettingInternal("DatabaseConnectionString"), StringComparison.InvariantCultureIgnoreCase) == false);
        }

        /// <summary>
        /// Fills the edit form from the stored settings and disables the name box so it cannot be
        /// changed. The server and database boxes are filled by parsing the stored connection
        /// string, and they are left empty when no string is stored.
        /// </summary>
        protected void PopulateSettings(
            InputFormTextBox ssaName,
            InputFormTextBox dbName,
            InputFormTextBox serverName,
            InputFormTextBox dbconnstr,
            InputFormTextBox pgUrl,
            LongitudePreviewServiceApplication serviceApplication)
        {
            ssaName.Text = serviceApplication.Name;
            ssaName.Enabled = false;
            var storedConnectionString = serviceApplication.ReadSettingInternal("DatabaseConnectionString");
            dbconnstr.Text = storedConnectionString;
            // SqlConnectionStringBuilder splits the stored string: InitialCatalog gives the
            // database name and DataSource gives the server.
            var connectionString = string.IsNullOrEmpty(storedConnectionString) ? null : new SqlConnectionStringBuilder(storedConnectionString);
            dbName.Text     = connectionString == null ? string.Empty : connectionString.InitialCatalog;
            serverName.Text = connectionString == null ? string.Empty : connectionString.DataSource;
            pgUrl.Text = serviceApplication.ReadSettingInternal("PreviewServiceUrl");
        }


        /// <summary>
        /// Sends a request to the given URL and returns true only for an HTTP 200 response. A bad
        /// URI, a network error, any other status, or a WebException from GetResponse all end in
        /// the empty catch and return false.
        /// </summary>
        protected bool ValidateEndpointAddress(string url)
        {
            try
            {
                //create HTTP Web request to call the PG endpoint URL 
                var request = WebRequest.Create(new Uri(url)) as HttpWebRequest;
                // The using block disposes the response, which releases the connection after the
                // status check.
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception("Could not connect to endpoint");
                    }
                }

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

    }
}
