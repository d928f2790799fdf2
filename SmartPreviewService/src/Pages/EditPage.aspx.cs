/*
 * Adds new fetchers to, and edits existing fetchers in, the fetcher configuration file through one
 * page. Each request reads the target URL prefix from the query string. With no prefix the page
 * starts in add mode. Otherwise it loads that fetcher and shows either its own custom control or
 * the common user, password and settings fields. On save, the configuration is re-read from disk,
 * checked for duplicate prefixes and names, and changed in memory. The settings string is
 * encrypted and the whole configuration is written back to App_Data. Status text is carried across
 * the redirect in two session keys.
 */
using SmartPreview.Common.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using SmartPreview.Common.Utils;
using SmartPreviewService.Fetchers;
using SmartPreviewService.Managers;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

using SmartPreviewService.Logging;

namespace SmartPreviewService.Pages
{
    public partial class EditPage : System.Web.UI.Page
    {
        /// <summary>
        /// Written into the password box's value attribute so the stored password is never sent to
        /// the browser; on save, if the box still holds exactly this string, the stored password is
        /// reused instead.
        /// </summary>
        private const string FakePassword = "*************************************";
        /// <summary>
        /// The page instance is created per request, so this is reset from the query string in
        /// every Page_Load. It is empty in add mode even after the UI was loaded by an earlier
        /// postback.
        /// </summary>
        private string _requestFetcherUrlPrefix = string.Empty;

        /// <summary>
        /// Chooses add or edit mode on each request and fills the fields for a first GET or
        /// rebuilds the fetcher UI on a postback.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Null when the query string has no urlPrefix; the IsNullOrEmpty checks treat that
                // the same as empty.
                _requestFetcherUrlPrefix = Request.QueryString["urlPrefix"];
                OperationStatus.Text = string.Empty;
                // On an add-mode postback the query string is empty but the posted text box is
                // already filled in, so a prefix typed and submitted switches the page to the edit
                // branch below.
                string xmlURLPrefix = string.IsNullOrEmpty(_requestFetcherUrlPrefix) ? urlPrefixTextBox.Text : _requestFetcherUrlPrefix;
                if (string.IsNullOrEmpty(xmlURLPrefix))
                {
                    addingFecther.Visible = true;
                    loadFetcherUI.Visible = true;
                    save.Disabled = true;
                    headerTitle.InnerText = "Add New Fetcher";
                }
                else
                {
                    addingFecther.Visible = false;
                    loadFetcherUI.Visible = false;
                    save.Disabled = false;
                    headerTitle.InnerText = "Edit Fetcher";
                    if (!IsPostBack)
                    {
                        // Only reached on a first GET, where the text box is still empty, so the
                        // query string value is the only source of the prefix.
                        var fetcherConfig = SelectExistingFetcherByUrlPrefix(_requestFetcherUrlPrefix);
                        DisplayFetcherConfiguration(fetcherConfig);

                        // Shows the message left by the save handler before it redirected here,
                        // then clears both keys so it appears only once.
                        if (!string.IsNullOrEmpty((string)Session["MessageFromEditChanges"]))
                        {
                            OperationStatus.Text = (string)Session["MessageFromEditChanges"];
                            OperationStatus.CssClass = (string)Session["ClassFromEditChanges"];
                        }
                        Session["MessageFromEditChanges"] = string.Empty;
                        Session["ClassFromEditChanges"] = string.Empty;
                    }
                    else
                    {
                        // Dynamically added controls are not kept between requests, so the custom
                        // fetcher UI is rebuilt on every postback before event handlers run.
                        DisplayFetcherUIConfiguration();
                    }
                }
            }

            catch (Exception ex)
            {
                // Any failure while reading or displaying the configuration disables the whole
                // form rather than showing partial data.
                PreviewLogger.Instance.Warn("Current fetcher configuration cannot be loaded, please reconfigure the product. Original exception: ", ex);
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = "Existing fetcher configuration cannot be parsed. Please reconfigure the product and then revisit this page.";
                EditForm.Disabled = true;
            }
        }

        /// <summary>
        /// Reads the configuration fresh from disk, or uses an empty one, and sends it to the add
        /// or edit path depending on whether the request carried a urlPrefix.
        /// </summary>
        protected void saveButton_OnServerClick(object sender, EventArgs e)
        {
            configuration config = Util.GetExistingConfiguration(true) ?? new configuration();
            bool success = false;
            if (string.IsNullOrEmpty(_requestFetcherUrlPrefix))
            {
                //From 'Add new fetcher'. urlPrefix field is empty.
                success = AddNewFetcherToXml(config);
            }
            else
            {
                // From edit page. urlPrefix field contains a value
                success = SaveFetcherChanges(config);
            }
            
            //Set operation status
            Session["MessageFromEditChanges"] = OperationStatus.Text;
            // Both paths leave their result in OperationStatus; copying it to session lets the
            // next page request show it after the redirect.
            Session["ClassFromEditChanges"] = OperationStatus.CssClass;
            // A failed add is not redirected, so the page re-renders with the status text and the
            // user's input still in place. A failed edit reloads the edit URL, whose GET shows the
            // session message.
            if (success)
            {
                Response.Redirect("Configure.aspx");
            }
            else
            {
                if (!string.IsNullOrEmpty(_requestFetcherUrlPrefix))
                {
                    Response.Redirect("EditPage.aspx?urlPrefix=" + _requestFetcherUrlPrefix);
                }
            }
        }
        /// <summary>
        /// Runs after Page_Load, which has already rebuilt the UI from the posted prefix with this
        /// field empty. Setting the field first makes the second build treat the typed prefix as
        /// the one being configured.
        /// </summary>
        protected void loadFetcherUI_OnServerClick(object sender, EventArgs e)
        {
            _requestFetcherUrlPrefix = urlPrefixTextBox.Text;
            if (string.IsNullOrEmpty(_requestFetcherUrlPrefix))
            {
                OperationStatus.CssClass = "operationstatus error";
                OperationStatus.Text = "URL Prefix cannot be empty" + Environment.NewLine;
            }
            else
            {
                save.Disabled = false;
                loadFetcherUI.Visible = false;
                DisplayFetcherUIConfiguration();
            }
        }
        protected void cancelButton_OnServerClick(object sender, EventArgs e)
        {
            Response.Redirect("Configure.aspx");
        }

        #region private methods

        /// <summary>
        /// Fills the form from one fetcher entry. A null entry or one without a name is treated as
        /// a load failure, which includes the blank entry SelectExistingFetcherByUrlPrefix returns
        /// when nothing matches.
        /// </summary>
        private void DisplayFetcherConfiguration(configurationFetcher fetcherConfig)
        {
            if (fetcherConfig == null || string.IsNullOrEmpty(fetcherConfig.name))
            {
                save.Disabled = true;
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = System.Web.HttpUtility.HtmlEncode(string.Format(
                    "Failed to load fetcher configuration. Make sure that the 'Full Assembly Name' and 'Full Class Name' settings are correct. For more information see the server logs."));
            }
            else
            {
                save.Disabled = false;
                nameTextBox.Text = fetcherConfig.name;
                urlPrefixTextBox.Text = fetcherConfig.urlPrefix;
                var manager = new O365FetcherManager();
                // The instance decides the UI: fetchers implementing ICutomFetcherUI supply their
                // own control, and all others use the common fields.
                var fetcher = manager.ExtractFetcherInstance(fetcherConfig);

                if (fetcher is ICutomFetcherUI)
                {
                    var control = ((ICutomFetcherUI)fetcher).BuildCustomControl(fetcherConfig);
                    CustomFetcherUI.Controls.Clear();
                    CustomFetcherUI.Controls.Add(control);

                    CommonFetcherUI.Visible = false;
                    CustomFetcherUI.Visible = true;
                }
                else
                {
                    // The stored settings are one encrypted string in the format built at save
                    // time, for example
                    // "host:abc;name:u;password:p;authenticationMode:certificateAuth".
                    // Settings-box text "host:abc" with user "u" gives this string.
                    string parameters = SingleServerEncryptor.Decrypt(fetcherConfig.settings);
                    List<NameValuePair<string, object>> parametersList = Util.GetParameters(parameters);
                    string retrievedPass = Util.GetSpecificParameter(parametersList, "password");
                    if (!string.IsNullOrEmpty(retrievedPass))
                        passTextBox.Attributes["value"] = FakePassword;
                    userTextBox.Text = Util.GetSpecificParameter(parametersList, "name");
                    // The three keys that have their own controls are removed, so the settings box
                    // holds only the rest. Saving appends them again from those controls.
                    parameters = Util.RemoveSpecificParameter(parameters, "name");
                    parameters = Util.RemoveSpecificParameter(parameters, "password");
                    parameters = Util.RemoveSpecificParameter(parameters, "authenticationMode");
                    settingsTextBox.Text = parameters;
                    string authenticationMode = Util.GetSpecificParameter(parametersList, "authenticationMode");
                    // Any mode other than certificateAuth leaves the drop-down and labels as they
                    // were.
                    if (authenticationMode == "certificateAuth")
                    {
                        authMode.SelectedValue = authenticationMode;
                        userLabel.Text = "Certificate Distinguished Name: ";
                        passwordLabel.Text = "Application ID: ";
                    }
                    CommonFetcherUI.Visible = true;
                    CustomFetcherUI.Visible = false;
                }
            }
        }

        /// <summary>
        /// Rebuilds the UI from the configuration on disk for the prefix in the text box. The
        /// configuration is only changed in memory here; nothing in this method writes it back.
        /// </summary>
        private void DisplayFetcherUIConfiguration()
        {
            configuration config = Util.GetExistingConfiguration(true) ?? new configuration();
            if (config.Fetchers == null)
                config.Fetchers = new configurationFetcher[0];
            // Sized to the current fetcher count, unlike the add path, which sizes it one larger.
            configurationFetcher[] fetchersToWrite = new configurationFetcher[config.Fetchers.Length];
            UpdateFetcherConfigObject(config, fetchersToWrite);
            var fetcherConfig = config.Fetchers.Where(f => f.urlPrefix == urlPrefixTextBox.Text).FirstOrDefault();
            DisplayFetcherConfiguration(fetcherConfig);
        }

        /// <summary>
        /// Never returns null: a missing file, a null fetcher list or no matching prefix all give
        /// an empty configurationFetcher, whose empty name DisplayFetcherConfiguration reports as a
        /// failure.
        /// </summary>
        private configurationFetcher SelectExistingFetcherByUrlPrefix(string requestFetcherUrlPrefix)
        {
            //Configuration to edit
            var config = Util.GetExistingConfiguration(true);
            configurationFetcher configurationFetcherToEdit = config?.Fetchers?.Where(f => f.urlPrefix == requestFetcherUrlPrefix).FirstOrDefault();
            return configurationFetcherToEdit ?? new configurationFetcher();
        }

        /// <summary>
        /// Edits the fetcher whose prefix is still the original one from the query string, so the
        /// user may change both its prefix and its name.
        /// </summary>
        private bool SaveFetcherChanges(configuration configuration)
        {
            //Check other fetchers urlPrefix to avoid duplicated urlprefixes and names
            var existingOtherFetchersWithSameName = (configuration.Fetchers ?? new configurationFetcher[0]).Where(f => f.name == nameTextBox.Text && f.urlPrefix != _requestFetcherUrlPrefix).FirstOrDefault();
            // Both duplicate checks skip the entry being edited by its original prefix. Keeping
            // the same prefix or name is allowed, but taking one used by any other fetcher is
            // rejected. An empty list is reported first, then a prefix clash, then a name clash.
            var existingOtherFetchersWithSameUrlPrefix = (configuration.Fetchers ?? new configurationFetcher[0]).Where(f => f.urlPrefix == urlPrefixTextBox.Text && f.urlPrefix != _requestFetcherUrlPrefix).FirstOrDefault();
            if (configuration.Fetchers == null || configuration.Fetchers.Length == 0)
            {
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = "Fetchers list is empty. Please create new fetchers.";
                return false;
            }
            else if (existingOtherFetchersWithSameUrlPrefix != null)
            {
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = "There is another fetcher using the same urlPrefix. Please write another url prefix for this fetcher.";
                return false;
            }
            else if (existingOtherFetchersWithSameName != null)
            {
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = "There is another fetcher using the same name. Please write another name for this fetcher.";
                return false;
            }

            //Configuration to edit
            try{
                foreach (var fetcher in configuration.Fetchers)
                {
                    if (fetcher.urlPrefix == _requestFetcherUrlPrefix)
                    {
                        var manager = new O365FetcherManager();
                        // The fetcher is looked up by its stored prefix, before this save replaces
                        // it, so the custom-UI decision follows the existing fetcher.
                        var oldFetcher = manager.GetFetcherForUriPrefix(fetcher.urlPrefix);
                        string existingParameters = SingleServerEncryptor.Decrypt(fetcher.settings);
                        List<NameValuePair<string, object>> existingParametersList = Util.GetParameters(existingParameters);

                        //Create settings content
                        string settings = "";
                        if (oldFetcher is ICutomFetcherUI)
                        {
                            settings = ((ICutomFetcherUI)oldFetcher).ExtractSettings(fetcher.urlPrefix, this.Page.Request.Params, existingParametersList);
                        }
                        else
                        {
                            // The unchanged mask means the user did not retype the password, so
                            // the decrypted stored one is escaped and kept. Any other text,
                            // including an empty box, replaces it.
                            string password = passTextBox.Text != FakePassword ? Util.EscapeSpecialCharacters(passTextBox.Text) : Util.EscapeSpecialCharacters(Util.GetSpecificParameter(existingParametersList, "password"));
                            settings = string.Format("{0};name:{1};password:{2};authenticationMode:{3}",
                                settingsTextBox.Text, userTextBox.Text, password, authMode.SelectedValue);
                        }

                        //Modify xml file
                        fetcher.settings = SingleServerEncryptor.Encrypt(settings);
                        fetcher.name = nameTextBox.Text;
                        // The entry is changed in place inside configuration.Fetchers, so saving
                        // the whole configuration persists it along with every other fetcher
                        // unchanged.
                        fetcher.urlPrefix = urlPrefixTextBox.Text;
                        SaveChangesToXmlFile(configuration);
                        // Keeps the field in step with the possibly renamed prefix.
                        _requestFetcherUrlPrefix = fetcher.urlPrefix;
                        return true;
                    }
                }
                // Reached only when no entry has the original prefix, for example when it was
                // removed or renamed since the page was loaded.
                OperationStatus.CssClass = "operationstatus error";
                OperationStatus.Text = "Unable to find fetcher for prefix: "+ _requestFetcherUrlPrefix;
                return false;
            }
            catch (Exception ex)
            {
                OperationStatus.CssClass = "operationstatus error";
                OperationStatus.Text = "Failed to save fetcher. Error message: " + System.Environment.NewLine + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks the input for a new fetcher before building it. Required fields are checked
        /// first, then duplicates against every existing entry.
        /// </summary>
        private bool AddNewFetcherToXml(configuration configObject)
        {
            if (Util.IsNullOrEmptyInput(assemblyTextBox.Text, nameTextBox.Text, settingsTextBox.Text, urlPrefixTextBox.Text, classNameTextBox.Text))
            {
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = "Input fields are empty.Please provide valid information in each of them.";
                return false;
            }
            else if (configObject.Fetchers == null || configObject.Fetchers.Length == 0)
            {
                // With no existing fetchers there is nothing to clash with, so duplicate checks
                // are skipped. The zero-length array lets the next step size its array as Length +
                // 1.
                configObject.Fetchers = new configurationFetcher[0];
            }
            else if(configObject.Fetchers.Any(f => f.urlPrefix == urlPrefixTextBox.Text))
            {
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = "Url Prefix already exists. Write another url prefix for fetcher and then try again.";
                return false;
            }
            else if(configObject.Fetchers.Any(f => f.name == nameTextBox.Text))
            {
                OperationStatus.CssClass = "operationstatus warning";
                OperationStatus.Text = "There is another fetcher using the same name. Please write another name for this fetcher.";
                return false;
            }
            // Reached both after the empty-list branch and when no check failed.
            return ValidateCreateAndSaveNewFetcher(configObject);
        }

        /// <summary>
        /// Builds the new entry, confirms it appears in the configuration, then writes the file.
        /// Exceptions are turned into status text.
        /// </summary>
        private bool ValidateCreateAndSaveNewFetcher(configuration configObject)
        {

            //Create settings content for new fetcher
            try
            {
                // One slot larger than the current list for the new entry; two existing fetchers
                // give an array of three.
                var fetchersToWrite = new configurationFetcher[configObject.Fetchers.Length + 1];
                if (Util.IsNullOrEmptyInput(assemblyTextBox.Text, nameTextBox.Text, settingsTextBox.Text, urlPrefixTextBox.Text, classNameTextBox.Text))
                {
                    OperationStatus.CssClass = "operationstatus warning";
                    OperationStatus.Text = "Fields required are empty: Name, assembly, Full class name, user, password, key. Please provide valid values";
                    return false;
                }
                UpdateFetcherConfigObject(configObject, fetchersToWrite);
                // UpdateFetcherConfigObject returns quietly when it cannot resolve or load the
                // fetcher class. Looking for the new prefix in the list is how that failure is
                // detected here, and nothing is saved.
                if (configObject.Fetchers == null || !configObject.Fetchers.Any(f => f.urlPrefix == urlPrefixTextBox.Text))
                {
                    OperationStatus.CssClass = "operationstatus error";
                    OperationStatus.Text = "Failed to initialize fetcher class. Verify full class settings.";
                    return false;
                }
                //Modify xml file
                SaveChangesToXmlFile(configObject);
                return true;
            }
            catch (Exception ex)
            {
                OperationStatus.CssClass = "operationstatus error";
                OperationStatus.Text = "Error adding fetcher: " + Environment.NewLine + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resolves the assembly and class, loads the fetcher to learn how its settings are
        /// gathered, builds the settings string and hands everything to
        /// Util.UpdateConfigurationFetchers.
        /// </summary>
        private void UpdateFetcherConfigObject(configuration configObject, configurationFetcher[] fetchersToWrite)
        {
            string settings = null;
            string newAssemblyStr = string.Empty;
            string newClassNameStr = string.Empty;
            // Assembly and class come from the text boxes only when both the assembly and name
            // boxes are filled. Otherwise the stored entry for the current prefix supplies them.
            if (!string.IsNullOrEmpty(assemblyTextBox.Text) && !string.IsNullOrEmpty(nameTextBox.Text))
            {
                newAssemblyStr = assemblyTextBox.Text;
                newClassNameStr = classNameTextBox.Text;
            }
            else
            {
                string urlPrefix = string.IsNullOrEmpty(_requestFetcherUrlPrefix) ? urlPrefixTextBox.Text : _requestFetcherUrlPrefix;
                var existingFetcher = SelectExistingFetcherByUrlPrefix(urlPrefix);
                newAssemblyStr = existingFetcher.assembly;
                newClassNameStr =  existingFetcher.className;
            }
            // Only stops when both are empty; one present value still goes on to the load attempt.
            if (string.IsNullOrEmpty(newAssemblyStr) && string.IsNullOrEmpty(newClassNameStr))
            {
                OperationStatus.CssClass = "operationstatus error";
                OperationStatus.Text = "Failed to initialize fetcher class. Verify full class settings.";
                return;
            }

            //Create fetcher class in order to get settings parameters
            Fetcher fetcher = GetFetcherInstance(newAssemblyStr, newClassNameStr);
            // A class that cannot be loaded sends the page back to the add-mode controls with
            // saving disabled.
            if (fetcher == null)
            {
                addingFecther.Visible = true;
                loadFetcherUI.Visible = true;
                save.Disabled = true;
                return;
            }
            if (fetcher is ICutomFetcherUI)
            {
                // Passes null for existing parameters, so a custom fetcher builds its settings
                // only from the posted form values.
                settings = ((ICutomFetcherUI)fetcher).ExtractSettings(string.IsNullOrEmpty(_requestFetcherUrlPrefix) ? urlPrefixTextBox.Text : _requestFetcherUrlPrefix, this.Page.Request.Params, null);
            }
            else
            {
                // The password is escaped before it goes into the string, which otherwise uses the
                // settings-box and user text as typed.
                settings = string.Format("{0};name:{1};password:{2};authenticationMode:{3}",
                    settingsTextBox.Text, userTextBox.Text, Util.EscapeSpecialCharacters(passTextBox.Text), authMode.SelectedValue);
            }

            Util.UpdateConfigurationFetchers(configObject, fetchersToWrite, newAssemblyStr, nameTextBox.Text, newClassNameStr, urlPrefixTextBox.Text, settings);
        }

        /// <summary>
        /// Returns null both when no object is created and when loading throws, logging each case.
        /// Callers check only for null.
        /// </summary>
        private Fetcher GetFetcherInstance(string assembly, string className)
        {
            Fetcher newFetcherInstance = null;

            try
            {
                newFetcherInstance = Util.TryLoadAssemblyAndCreateObject(assembly, className, String.Empty);
                if (newFetcherInstance == null)
                    PreviewLogger.Instance.Error($"Failed to load fetcher configuration for assembly '{assembly}' and className '{className}'. The specified className doesn't exists.");
                else
                    PreviewLogger.Instance.Debug($"Loaded fetcher configuration for assembly '{assembly}' and className '{className}'.");
            }
            catch (Exception e)
            {
                PreviewLogger.Instance.Error($"Failed to load fetcher configuration for assembly '{assembly}' and className '{className}'. Original exception: {e}");
            }

            return newFetcherInstance;
        }

        /// <summary>
        /// Writes the whole configuration to App_Data\FetcherConfiguration.xml under the
        /// installation or web root. A write error is reported in the status and session but not
        /// rethrown, so callers cannot tell from a return value.
        /// </summary>
        private void SaveChangesToXmlFile(configuration configuration)
        {
            try
            {
                String OverallAPCentral = Util.GetPathFromInstallationOrFromHttpContext();
                ConfigureUtils<configuration>.Save(string.Format("{0}\\App_Data\\FetcherConfiguration.xml", @OverallAPCentral), configuration);
                OperationStatus.CssClass = "operationstatus succes";
                Session["ClassFromEditChanges"] = OperationStatus.CssClass;
                OperationStatus.Text = "Successfully saved fetchers information...";
                // Puts the mask back so the page rendered after a save still shows a password as
                // present.
                passTextBox.Attributes["value"] = FakePassword;
            }
            catch (Exception ex)
            {
                OperationStatus.CssClass = "operationstatus error";
                Session["ClassFromEditChanges"] = OperationStatus.CssClass;
                OperationStatus.Text = "Failed to save fetchers information... " + ex.Message;
            }
        }

        #endregion
    }
}
