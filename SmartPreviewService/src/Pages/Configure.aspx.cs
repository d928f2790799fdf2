/*
 * Backs an ASP.NET Web Forms administration page that edits the preview service's XML
 * configuration: the database connection string, the preview generation service address, a
 * certificate in the local machine Trusted Root store, and the list of fetchers. On first load it
 * reads the configuration, clears a stored connection string it cannot use, masks the database
 * password and binds the fetchers to a grid. Button handlers generate a self-signed certificate,
 * download the configured certificate, delete a fetcher or save the form, and report results
 * through the OperationStatus and ExistingCertificate labels. Saving matches the chosen
 * certificate by friendly name, encrypts its thumbprint and the connection string with
 * SingleServerEncryptor, writes the file under App_Data and then redisplays the page.
 */
using SmartPreview.Common.Security;
using SmartPreview.Common.Utils;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Web.Script.Serialization;
using SmartPreviewService.Logging;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;

namespace SmartPreviewService.Pages
{
    /// <summary>
    /// This class is responsible for the web application which facilitate the distribution of the Preview Service servers.
    /// </summary>
    public partial class Configure : System.Web.UI.Page
    {
        private const string CertificateExeption =
            "Cannot find certificate {0}. Please make sure the user running the application pool associated to Preview Service has enough rights to find the certificate";

        /// <summary>
        /// Placeholder shown in the UI in place of the real database password. save_OnClick
        /// compares the submitted password with it, so an unchanged masked field keeps the stored
        /// password.
        /// </summary>
        private const string DisplayPassword = "********";

        /// <summary>
        /// Used as the certificate's common name and friendly name, and as the subject search text
        /// when earlier generated certificates are removed before a new one is made.
        /// </summary>
        private const string CertFriendlyName = "RallaRenGeneratedCertificate";
        /// <summary>
        /// Protects the PFX blob only during the in-memory export and re-import in
        /// Generate_OnClick.
        /// </summary>
        private const string CertPassword = "<certificate-password>";
        /// <summary>
        /// Validity of a generated certificate, counted in years from the moment of generation.
        /// </summary>
        private const int CertLifetimeYears = 100;


        #region Page_Load
        /// <summary>
        /// The method is called when the page is loaded.
        /// It calls to Private Method - DisplayExistingInformation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            //The initial state of the page should not be a post back
            if (IsPostBack)
            {
                // On postbacks the button handlers decide what to show, so the stored values are
                // loaded into the form only on the first request.
                return;
            }

            //Get latest values from configuration file and show them in the UI
            DisplayExistingInformation();
        }

        /// <summary>
        /// The method read the values from FetcherConfiguration.xml and displays it to the UI
        /// </summary>
        private void DisplayExistingInformation()
        {
            //Get the existing configuration
            configuration config = Util.GetExistingConfiguration(true);

            // A stored connection string that fails the shape check cannot be used, so the loaded
            // object is stripped of it, of its certificate and of the fetcher settings before
            // display.
            if (CheckIfReconfigurationIsRequired(config))
            {
                this.OperationStatus.CssClass = "operationstatus warning";
                this.OperationStatus.Text = "Existing configuration cannot be parsed. Please reconfigure the product.";

                // These changes stay in memory unless the empty-fetchers branch below saves the
                // object, which would also persist the cleared values.
                config.ConfigurationStorage = "";
                config.previewCertificate = new previewCertificate();

                ResetFetchersSettings(config);
            }

            //2. Database Connection String
            DataBaseConnectionString.Value = Util.GetConfigurationItem(config, ConfigInfo.PreviewGenerationToken) ?? string.Empty;
            // Called after the field is filled so the browser never receives the stored password,
            // only the placeholder.
            HidePasswordInConnectionStringUI();

            //3. Preview Generation Service Address
            PreviewGenerationServiceAddress.Value = Util.GetConfigurationItem(config, ConfigInfo.PreviewGenerationUrl) ?? string.Empty;

            configurationFetcher[] fetchers;

            //4. Preview Certificate
            try
            {
                // The stored value is treated as a thumbprint. Find with validOnly true returns
                // only currently valid certificates, so an expired or missing one leaves the
                // collection empty and indexing it throws into the catch below.
                var thumbprint = Util.GetConfigurationItem(config, ConfigInfo.Certificate);
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
                    X509Certificate2 certificate = certificates[0];
                    FUCertificate.Value = certificate.FriendlyName;
                    ExistingCertificate.Text = string.Format("Certificate Subject: {0}, Expiration Data: {1}",
                                                             certificate.SubjectName.Name, certificate.GetExpirationDateString());
                    // The download button is shown only once the configured certificate has been
                    // found; the catch hides it.
                    downloadCertButton.Visible = true;
                }
            }
            catch
            {
                this.ExistingCertificate.Text = "Cannot obtain certificate information";
                this.downloadCertButton.Visible = false;
            }

            //5. Fetchers
            fetchers = config.Fetchers;
            // With no fetchers configured, a default set is created and written straight to the
            // file. The warning is set afterwards on purpose, because SaveChangesToXmlFile
            // overwrites OperationStatus with its empty success message.
            if (fetchers == null || fetchers.Length == 0)
            {
                fetchers = Util.CreateDefaultFetchers();
                config.Fetchers = fetchers;
                this.SaveChangesToXmlFile(config);

                this.OperationStatus.CssClass = "operationstatus warning";
                this.OperationStatus.Text = "Please make sure that the fetchers are correctly configured before you start using Smart Previews.";
            }

            // The array is bound directly to the grid; DeleteFetcherByUrlPrefix later reads the
            // URL prefix back from the fourth cell of a row.
            this.GridViewOfFetchers.DataSource = fetchers;
            this.GridViewOfFetchers.DataBind();
        }
        #endregion Page_Load

        #region Generate Certificate
        /// <summary>
        /// Generates certificate and places it in "Trusted Root Certification Authorities". Then selects it in the configuration page
        /// </summary>
        protected void Generate_OnClick(object sender, EventArgs e)
        {
            // Removing earlier generated certificates first keeps a single certificate with this
            // friendly name, so the friendly-name match in save_OnClick finds the new one.
            CheckAndDeleteExistingGeneratedCertificates();

            try
            {
                using (RSA rsa = RSA.Create(2048))
                {
                    // Builds a 2048-bit RSA, SHA-256, PKCS#1-signed request whose subject is cn=
                    // followed by the friendly name constant.
                    var request = new CertificateRequest((new X500DistinguishedName($"cn={CertFriendlyName}")), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var existingCert = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(CertLifetimeYears));
                    try
                    {
                        // The key of a CreateSelfSigned certificate is ephemeral. Exporting to PFX
                        // and re-importing with PersistKeySet and MachineKeySet stores the private
                        // key in the machine key store, so it is still there after the certificate
                        // is added to the store.
                        X509Certificate2 pfxCert = new X509Certificate2(existingCert.Export(X509ContentType.Pfx, CertPassword),
                            CertPassword, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);

                        using (pfxCert)
                        {
                            try
                            {
                                // The friendly name is set before the certificate is added so the
                                // store copy carries it.
                                pfxCert.FriendlyName = CertFriendlyName;
                                using (X509Store st = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                                {
                                    st.Open(OpenFlags.ReadWrite);
                                    st.Add(pfxCert);
                                    st.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while writing to the store is reported here and
                                // returns early, so FUCertificate keeps its previous value.
                                PreviewLogger.Instance.Error("Failed to add generated certificate to store. Error message: " + ex.Message);
                                this.ExistingCertificate.Text = "Certificate generation process failed, please check the logs.";
                                downloadCertButton.Visible = false;
                                return;
                            }
                        }
                    }
                    finally
                    {
                        if (existingCert != null)
                            existingCert.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("Failed to generate certificate. Error message: " + ex.Message);
                this.ExistingCertificate.Text = "Certificate generation process failed, please check the logs.";
                downloadCertButton.Visible = false;
                return;
            }

            // Only the form field is updated. The configuration file gets the new thumbprint when
            // the user presses save and save_OnClick matches this friendly name.
            FUCertificate.Value = CertFriendlyName;
        }
        #endregion Generate Certificate

        #region Download Certificate
        protected void Download_OnClick(object sender, EventArgs e)
        {
            byte[] certData = null;
            string certName = string.Empty;

            // Reads the saved certificate value from the configuration; an empty value stops here
            // without touching the response.
            var thumbprint = Util.GetConfiguration(ConfigInfo.Certificate);
            if (string.IsNullOrWhiteSpace(thumbprint))
            {
                this.ExistingCertificate.Text = "Cannot obtain certificate information";
                return;
            }
            try
            {
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
                    X509Certificate2 certificate = certificates[0];
                    // Exports only the public certificate in DER form, without the private key.
                    certData = certificate.Export(X509ContentType.Cert);
                    certName = certificate.FriendlyName;
                    store.Close();
                }
            }
            catch
            {
                this.ExistingCertificate.Text = "Cannot obtain certificate information";
                return;
            }

            Response.ContentType = "application/pkix-cert";
            // The file name is the certificate's friendly name plus .cer.
            Response.AddHeader("content-disposition", "attachment;filename=" + certName + ".cer");
            Response.BinaryWrite(certData);
            Response.Flush();
            // Ends the request after the bytes are written, so no page markup follows the
            // certificate in the response.
            Response.End();
        }


        /// <summary>
        /// Delete self-gernerated certificates
        /// </summary>
        private void CheckAndDeleteExistingGeneratedCertificates()
        {
            try
            {
                using (X509Store st = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    st.Open(OpenFlags.ReadWrite);
                    // FindBySubjectName matches the text anywhere in the subject, and validOnly
                    // false also returns expired certificates, so every earlier generated
                    // certificate is removed.
                    X509Certificate2Collection generatedCerts = st.Certificates.Find(X509FindType.FindBySubjectName, CertFriendlyName, false);
                    st.RemoveRange(generatedCerts);
                    st.Close();
                }
            }
            catch
            {
                // A failure only sets the label; Generate_OnClick still goes on to create a new
                // certificate.
                this.ExistingCertificate.Text = "Cannot obtain certificate information";
            }
        }
        #endregion Download Certificate

        #region Fetchers Management
        /// <summary>
        /// The method redirects the user to the page "Edit Page" which is responsible for adding a new configuration.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void addNewFetcher_OnServerClick(object sender, EventArgs e)
        {
            Response.Redirect("EditPage.aspx");
        }

        /// <summary>
        /// The method is responsible for deleting a fetcher from configuration file and refresh the widows
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void DeleteFetcherByUrlPrefix(object sender, EventArgs e)
        {
            // The handler is bound to the grid's row-deleting event, so the arguments carry the
            // index of the clicked row.
            var rowToDelete = ((System.Web.UI.WebControls.GridViewDeleteEventArgs)e).RowIndex;
            var fetcherUrlPrefix = this.GridViewOfFetchers.Rows[rowToDelete].Cells[3].Text;

            var curConfig = SmartPreview.Common.Utils.Util.GetExistingConfiguration(true);
            // The prefix is checked against the file as it is now, which may differ from the grid
            // that was rendered; a missing prefix produces a warning and saves nothing.
            if (curConfig.Fetchers.Any(f => f.urlPrefix == fetcherUrlPrefix))
            {
                // Keeps every fetcher whose prefix differs, so duplicates with the deleted prefix
                // are all removed.
                var deleteFetchers = curConfig.Fetchers.Where(fetcher => fetcher.urlPrefix != fetcherUrlPrefix);
                curConfig.Fetchers = deleteFetchers.ToArray();

                this.SaveChangesToXmlFile(curConfig,
                                            "Fetcher Deleted.",
                                            "Fail to delete fetcher. ");

                // Reloads the file and rebinds the grid so it matches what was saved.
                DisplayExistingInformation();
            }
            else
            {
                this.OperationStatus.CssClass = "operationstatus warning";
                this.OperationStatus.Text = "Could not find fetcher with name: " + HttpUtility.HtmlEncode(fetcherUrlPrefix) + ". Please reload page and try again.";
            }
        }
        #endregion Fetchers Management

        #region Service UI Elements (XML, Tooltips)

        #region Save To XML
        /// <summary>
        /// Writes the configuration to App_Data\FetcherConfiguration.xml under the path from Util
        /// and reports the result in OperationStatus. The messages default to empty, so a caller
        /// that omits them clears the label on success.
        /// </summary>
        private void SaveChangesToXmlFile(configuration configuration, string successMessage = "", string errorMessage = "")
        {
            try
            {
                string value = SmartPreview.Common.Utils.Util.GetPathFromInstallationOrFromHttpContext();
                ConfigureUtils<configuration>.Save(string.Format("{0}\\App_Data\\FetcherConfiguration.xml", value), configuration);
                this.OperationStatus.CssClass = "operationstatus succes";
                this.OperationStatus.Text = successMessage;
            }
            catch (Exception ex)
            {
                this.OperationStatus.CssClass = "operationstatus error";
                // The exception text is HTML-encoded before it is put into the label.
                this.OperationStatus.Text = errorMessage + HttpUtility.HtmlEncode(ex.Message);
            }
        }
        #endregion Save To XML

        #region Save button press
        protected void save_OnClick(object sender, EventArgs e)
        {

            // The whole Trusted Root store is read so the certificate can be matched by friendly
            // name rather than by thumbprint.
            using (X509Store st = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                st.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certs = st.Certificates;

                var config = SmartPreview.Common.Utils.Util.GetExistingConfiguration(true) ?? new configuration();

                // Evaluated on the configuration as loaded, before the new connection string
                // replaces it, so the fetcher reset below depends on the old value.
                var requiredReconfiguration = CheckIfReconfigurationIsRequired(config);
              
                // The preview generation service address from the UI is stored as the service URL.
                var uiPreviewGenerationServiceAddress = PreviewGenerationServiceAddress.Value;
               

                // An empty store triggers a browser alert written into the response, and nothing
                // is saved.
                if (certs.Count == 0)
                {
                    PreviewLogger.Instance.Error(
                        string.Format("Cannot find certificate. Please make sure the certificate exists in Trusted Root Certification Authorities and the user running the application pool associated to Preview Service has enough rights to access the store."));
                    HttpContext.Current.Response.Write(
                        "<SCRIPT LANGUAGE=\"JavaScript\">alert(\"ERROR\\n\\nCannot find certificate. Please make sure the certificate exists in Trusted Root Certification Authorities and the user running the application pool associated to \r\nSmart Previews Hybrid Service has enough rights to access the store.\")</SCRIPT>");
                    return;
                }

                foreach (X509Certificate2 cert in certs)
                {
                    // The friendly name comparison ignores case and stops at the first match; the
                    // encrypted thumbprint is stored in the certificate's encryptedPassword field.
                    if (string.Compare(cert.FriendlyName, FUCertificate.Value, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string encryptedThumbprint = SingleServerEncryptor.Encrypt(cert.Thumbprint);
                        config.previewCertificate.encryptedPassword = encryptedThumbprint;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(config.previewCertificate.encryptedPassword))
                {
                    HttpContext.Current.Response.Write(
                        "<SCRIPT LANGUAGE=\"JavaScript\">alert(\"ERROR\\n\\nCannot find certificate. Please make sure the certificate exists in Trusted Root Certification Authorities and the user running the application pool associated to Smart Previews Hybrid Service has enough rights to access the store.\")</SCRIPT>");
                    return;
                }

                // The service address is taken from the form as entered, without validation.
                config.PreviewGenerationServiceUrl = uiPreviewGenerationServiceAddress;

                var connectionString = DataBaseConnectionString.Value;

                if (!String.IsNullOrEmpty(connectionString))
                {
                    SqlConnectionStringBuilder builder;
                    try
                    {
                        // A string that the builder cannot parse stops the save with a red status
                        // message.
                        builder = new SqlConnectionStringBuilder(connectionString);
                    }
                    catch
                    {
                        PreviewLogger.Instance.Error("Plase enter a valid DataBase connectionString in the Configuration page");
                        this.OperationStatus.Text = "Invalid DataBase Connection string. Please ensure you entered a valid Server and Database name.";
                        this.OperationStatus.ForeColor = System.Drawing.Color.Red;
                        return;
                    }

                    //If password is hidden, use original password from the stored DB connection string
                    if (builder.Password == DisplayPassword)
                    {
                        // Example: a submitted Server=s;Database=d;Password=******** has the
                        // masked password, so the password from the stored connection string is
                        // copied back before the connection is tested.
                        var storedBuilder = new SqlConnectionStringBuilder(Util.GetConfiguration(ConfigInfo.PreviewGenerationToken) ?? string.Empty);
                        builder.Password = storedBuilder.Password;
                        connectionString = builder.ConnectionString;
                    }

                    try
                    {
                        // Opening a connection checks that the server and database can be reached
                        // with these credentials before anything is written; failure ends the
                        // save.
                        using (var conn = new SqlConnection(connectionString))
                        {
                            conn.Open();
                        }
                    }
                    catch
                    {
                        PreviewLogger.Instance.Error("Plase enter a valid DataBase connectionString in the Configuration page");
                        this.OperationStatus.Text = "Invalid DataBase Connection string. Please ensure you entered a valid Server and Database name.";
                        this.OperationStatus.ForeColor = System.Drawing.Color.Red;
                        return;
                    }
                }

                // An empty connection string skips validation and is still encrypted and saved.
                config.ConfigurationStorage =
                    SingleServerEncryptor.Encrypt(connectionString);

                if (requiredReconfiguration)
                {
                    ResetFetchersSettings(config);
                }

                // Unlike SaveChangesToXmlFile, this save resolves the path with Server.MapPath and
                // reports through the bool that Save returns.
                if (ConfigureUtils<configuration>.Save(Server.MapPath("~/App_Data/FetcherConfiguration.xml"), config))
                {
                    this.OperationStatus.Text = "Configuration saved successfully";
                    this.OperationStatus.ForeColor = System.Drawing.Color.Green;

                    // Masks the password again in the field, because it holds the submitted or
                    // restored password at this point.
                    HidePasswordInConnectionStringUI();
                }
                else
                {
                    this.OperationStatus.Text = "Failed to process your configuration. Please check the log for details.";
                    this.OperationStatus.ForeColor = System.Drawing.Color.Red;
                }

            }
            // Reached only when no check above returned early, and reloads every field and the
            // grid from the file that was just written.
            DisplayExistingInformation();
        }
        #endregion Save button press

        private void HidePasswordInConnectionStringUI()
        {
            // An empty field is left as is; otherwise a password is replaced by the placeholder
            // and the rest of the string is rebuilt by the builder.
            if (!string.IsNullOrEmpty(DataBaseConnectionString.Value))
            {
                var builder = new SqlConnectionStringBuilder(DataBaseConnectionString.Value);

                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = DisplayPassword;
                    DataBaseConnectionString.Value = builder.ConnectionString;
                }
            }
        }


        /// <summary>
        /// Returns true when the stored connection string has no '=', ends with its first '=', or
        /// has a second '=' right after the first; an empty value returns false. Example: Server=x
        /// gives index 6 followed by x, so false; ab== gives index 2 followed by '=', so true. Any
        /// exception also returns true.
        /// </summary>
        public static bool CheckIfReconfigurationIsRequired(configuration config)
        {
            try
            {
                var dbConnectionString = Util.GetConfigurationItem(config, ConfigInfo.PreviewGenerationToken);

                if (string.IsNullOrEmpty(dbConnectionString))
                {
                    return false;
                }

                var equalIndex = dbConnectionString.IndexOf('=');
                if (!(equalIndex != -1 && equalIndex + 1 < dbConnectionString.Length) || dbConnectionString[equalIndex + 1] == '=')
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Warn("Current configuration cannot be loaded, please reconfigure the product. Original exception: ", ex);
                return true;
            }
        }

        /// <summary>
        /// Clears each fetcher's settings string; a null fetcher array is left unchanged.
        /// </summary>
        private static void ResetFetchersSettings(configuration config)
        {
            if (config.Fetchers != null)
            {
                foreach (var fetcher in config.Fetchers)
                {
                    fetcher.settings = string.Empty;
                }
            }
        }

        #endregion Service UI Elements (XML, Tooltips)
    }
}
