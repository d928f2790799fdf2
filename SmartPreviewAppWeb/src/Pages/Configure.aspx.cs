/*
 * Runs the admin settings page for the preview connection. On first load it checks the request's
 * context token, sends visitors with an invalid token to the hub address through a client script,
 * shows an error panel to non-admins, and fills the form from the stored cloud configuration. The
 * security context built on load is serialized into the save button's CommandArgument. The click
 * handler rebuilds the context from there, checks the token again and reloads the configuration.
 * It then checks the certificate, the service connection and the IP ranges in that order, stopping
 * with a JavaScript alert at the first failure, and only then writes the settings through
 * ConfigManager.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Web.UI;
using System.Web.Configuration;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;
using SmartPreview.Common;
using SmartPreview.Common.Contracts;

using SmartPreviewAppWeb.Authorization;
using SmartPreviewAppWeb.Logging;
using System.Net;
using SmartPreviewAppWeb.Managers;
using SmartPreviewAppWeb.Proxy;
using SmartPreviewAppWeb.Services;
using System.Web;
using SmartPreviewAppWeb.Utilities;

namespace SmartPreviewAppWeb.Pages
{
    public partial class Configure : System.Web.UI.Page
    {
        /// <summary>
        /// Shown in the Redis field when a connection string is stored; if this placeholder is
        /// posted back unchanged, the save handler leaves the stored string alone.
        /// </summary>
        private const string FakePasword = "*******************************************";
        /// <summary>
        /// Read from appSettings for each page instance; the value "SmartHub" hides the Redis field
        /// and skips writing it to web.config.
        /// </summary>
        private string setupMode = ConfigurationManager.AppSettings["SetupMode"];
        protected void Page_Load(object sender, EventArgs e)
        {
            SmartPreviewLogger.ConfigureLogger();

            // Postbacks skip the checks and form filling here; the click handler makes its own
            // token check.
            if (IsPostBack)
                return;

            // Only limits the browser's file picker; the bytes are parsed as a certificate only
            // when saving.
            FUCertificate.Attributes.Add("accept", ".cer"); 

            SecurityContext securityContext = new SecurityContext(Request);
            var accessChecker = AccessCheckerFactory.GetInstance(securityContext);

            if (!accessChecker.IsTokenValid(securityContext.ContextToken))
            {
                var scriptKey = "RedirectToURL";
                var type = GetType();

                var pageClientScriptManager = Page.ClientScript;
                // The method returns only when it registers the script here; if the key is already
                // registered, it goes on to the admin check.
                if (!pageClientScriptManager.IsClientScriptBlockRegistered(type, scriptKey))
                {
                    var smartHubUrl = ConfigurationManager.AppSettings["SmartHubAddress"].TrimEnd('/');
                    pageClientScriptManager.RegisterClientScriptBlock(type, scriptKey,
                        "RedirectToURL('" + smartHubUrl + "');", true);
                    return;
                }
            }


            // A valid token without admin rights hides the form and shows the error panel instead.
            if (!accessChecker.IsAdmin(securityContext.ContextToken))
            {
                PContent.Visible = false;
                PError.Visible = true;
                return;
            }

            // Postbacks return early in Page_Load, so the context travels with the page in this
            // argument for the click handler to rebuild.
            BSaveSettings.CommandArgument = JsonConvert.SerializeObject(securityContext);
            DisplayExistingSettings(securityContext);
        }

        protected void BSaveSettings_Click(object sender, System.EventArgs e)
        {
            SmartPreviewLogger.ConfigureLogger();
            // Rebuilt from the JSON stored on first load; nothing is saved unless its token still
            // passes.
            SecurityContext securityContext = JsonConvert.DeserializeObject<SecurityContext>(BSaveSettings.CommandArgument);
            var accessChecker = AccessCheckerFactory.GetInstance(securityContext);
            if (!accessChecker.IsTokenValid(securityContext.ContextToken))
            {
                Response.Write("<SCRIPT LANGUAGE=\"JavaScript\">alert(\"Access Denied!\")</SCRIPT>");
                return;
            }

            var configManager = new ConfigManager(securityContext);
            var cloudConfiguration = configManager.LoadConfiguration();

            // A certificate must come either as a new upload or from the stored configuration;
            // with neither, the save stops.
            if (!FUCertificate.HasFile && string.IsNullOrEmpty(cloudConfiguration.previewCertificate))
            {
                Response.Write("<SCRIPT LANGUAGE=\"JavaScript\">alert(\"You didn't provide a valid certificate and a valid one wasn't found in store.\")</SCRIPT>");
                return;
            }

            // Null means keep the stored certificate: the connection probe is skipped and
            // previewCertificate is left as it is.
            byte[] certificateByte = FUCertificate.HasFile ? FUCertificate.FileBytes : null;

            string serviceAddress = ValidateServiceAddress(TServiceAddress.Text);
            string sourceName = TSourceName.Text;
            string sourceLevel = DDLevel.SelectedValue;
            string redisCache = TRedisConnectionString.Text;

            //If there is no certificate there is no service address either.
            if (certificateByte != null)
            {
                //Checks service connection only at first time or on provider change.
                if(!ConfirmServiceConnection(certificateByte, serviceAddress))
                    return;
            }

            // Validate IP ranges if any are specified in CIDR notation separated by semicolon.
            if (!string.IsNullOrEmpty(TIPRanges.Text))
            {
                var ranges = TIPRanges.Text.Split(';');
                var areValid = false;
                foreach (var range in ranges)
                {
                    // Break immediately if one of the ranges couldn't be parsed.
                    IPNetwork network;
                    if (!IPNetwork.TryParse(range, out network))
                    {
                        areValid = true;
                        break;
                    }
                }

                if (areValid)
                {
                    Response.Write(
                        "<SCRIPT LANGUAGE=\"JavaScript\">alert(\"Invalid IP ranges. Ranges has to be in CIDR format separated by semicolon.!\")</SCRIPT>");
                    return;
                }
            }

            //User changed the certificate or updates the service address.
            if (certificateByte != null)
                cloudConfiguration.previewCertificate = getSerializedCertificate(certificateByte);

            // These are set whether or not a new certificate was given; the IP text is stored
            // exactly as typed.
            cloudConfiguration.previewService = serviceAddress;
            cloudConfiguration.sourceName = sourceName;
            cloudConfiguration.sourceLevel = sourceLevel;
            cloudConfiguration.onPremIPs = TIPRanges.Text;

            // This write happens before SavePreviewSettings, so it stays in web.config even if
            // that save fails; an empty field is written too.
            if (setupMode != "SmartHub" && redisCache != FakePasword)
            {
                Configuration webConfigFile = WebConfigurationManager.OpenWebConfiguration("~");
                webConfigFile.AppSettings.Settings["RedisCache"].Value = SmartPreview.Common.Security.MultiServerEncryptor.Encrypt(redisCache);
                webConfigFile.Save(ConfigurationSaveMode.Modified);
            }

            // The status label reports only this result, not the web.config write above.
            bool saveOperationSucceeded = configManager.SavePreviewSettings(cloudConfiguration);

            if (saveOperationSucceeded)
            {
                // After a save the field shows the placeholder if a string was entered, or stays
                // blank if it was cleared, so the real value never goes back to the browser.
                TRedisConnectionString.Attributes["value"] = string.IsNullOrEmpty(redisCache) ? string.Empty : FakePasword;
                OperationStatus.Text = "Configuration saved successfully";
                OperationStatus.ForeColor = System.Drawing.Color.Green;
            }
            else
            {
                OperationStatus.Text = "Failed to process your configuration. Please check the log for details.";
                OperationStatus.ForeColor = System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// Returns false after logging and writing an alert whenever the probe call fails.
        /// </summary>
        private bool ConfirmServiceConnection(byte[] certificateByte, string serviceAddress)
        {
            try
            {
                //You need to start the service in order to validate it.
                var serviceURI = new Uri(serviceAddress);

                // The uploaded bytes are loaded with no password; a malformed address or
                // unreadable certificate throws here and is reported as "cannot be reached".
                var tenantEndpoint = new TenantEndpoint {
                    Certificate = new X509Certificate2(certificateByte, (string)null, X509KeyStorageFlags.Exportable),
                    Endpoint = serviceURI
                };


                var previewService = EndpointManager.Build<IPreviewService>(new PreviewProxyService(), tenantEndpoint);

              // A GetPreviewStatus call with no documents serves as the probe; returning without
              // an exception counts as success.
              previewService.GetPreviewStatus(new string[0], null);
            }
            catch (ProtocolException protocolException)
            {
                // ProtocolException is read as "service reached but certificate rejected"; every
                // other exception, including a UriFormatException from an empty address, counts as
                // unreachable.
                SmartPreviewLogger.Error("[Configure][ConfirmServiceConnection][ProtocolException]", protocolException);
                Response.Write("<SCRIPT LANGUAGE=\"JavaScript\"> alert(\"Preview service was reached, but the provided certificate cannot be validated!\"); console.error(\"[CertificateException]: "
                    + protocolException.Message + "\"); </SCRIPT>");
                return false;
            }
            catch (Exception e)
            {
                SmartPreviewLogger.Error("[Configure][ConfirmServiceConnection][Exception]", e);
                Response.Write("<SCRIPT LANGUAGE=\"JavaScript\">alert(\"Preview service cannot be reached. Make sure your service is started and is exposed to internet!\"); console.error(\"[ServiceException]: "
                    + e.Message + "\");  </SCRIPT>");
                return false;
            }

            return true;
        }

        /// <summary>
        /// On a parse failure this logs, writes an alert and returns null, and the save continues
        /// with that null as the stored certificate.
        /// </summary>
        private string getSerializedCertificate(byte[] certificateByte)
        {
            try
            {
                var certificate = new X509Certificate2(certificateByte);
                return CertificateManager.Serialize(certificate);
            }
            catch (Exception e)
            {
                SmartPreviewLogger.Error("[Configure][Certificate error] Invalid certificate", e);
                Response.Write("<SCRIPT LANGUAGE=\"JavaScript\">alert(\"Check if you have a valid certificate\")</SCRIPT>");
                return null;
            }
        }

        private string ValidateServiceAddress(string serviceAddress)
        {
            if (string.IsNullOrEmpty(serviceAddress)) return string.Empty;
            // Remove keeps everything up to and including the last '/', dropping the .svc file
            // name.
            if(serviceAddress.EndsWith("svc")) return serviceAddress.Remove(serviceAddress.LastIndexOf('/') + 1);
            return serviceAddress.EndsWith("/") ? serviceAddress : serviceAddress + '/';
        }

        /// <summary>
        /// Fills the form on first load; although Page_Load has already checked the token, it is
        /// checked again here.
        /// </summary>
        private void DisplayExistingSettings(SecurityContext securityContext)
        {
            SmartPreviewLogger.ConfigureLogger();

            IAccessChecker accessChecker = AccessCheckerFactory.GetInstance(securityContext);
            if (!accessChecker.IsTokenValid(securityContext.ContextToken))
            {
                Response.Write("<SCRIPT LANGUAGE=\"JavaScript\">alert(\"Access Denied!\")</SCRIPT>");
                return;
            }

            ConfigManager configManager = new ConfigManager(securityContext);
            // A null result is treated as an unparsable configuration; an empty one is used
            // instead, so the admin can still save new settings.
            CloudConfiguration config = configManager.TryLoadConfiguration();

            //Even if the config is not parsed we don't want to interrupt the saving process.
            if (config == null)
            {
                Response.Write("<SCRIPT LANGUAGE=\"JavaScript\">alert(\"Existing configuration cannot be parsed. Please reconfigure the product.\")</SCRIPT>");
                config = new CloudConfiguration();
            }
                      
            string serviceAddress = config.previewService;
            string sourceName = config.sourceName;
            string ipRanges = config.onPremIPs;
            string certificate = config.previewCertificate;

            // Parse certificate and get expiration date. If its not a valid certificate set error else continue.
            X509Certificate2 x509Certificate = null;
            try
            {
                // A failed deserialization is only logged, and the certificate line below is left
                // empty; the stored value is not changed.
                x509Certificate = CertificateManager.Deserialize(certificate);
            }
            catch (Exception ex)
            {
                var message = "[DisplayExistingSettings][Certificate error] Invalid certificate";
                SmartPreviewLogger.Error(message, ex);
            }

            // Shows only the subject and expiry, e.g. "Certificate Subject: CN=preview, Expiration
            // Date: …", never the certificate itself.
            certificate = x509Certificate == null ? string.Empty : string.Format("Certificate Subject: {0}, Expiration Date: {1}", x509Certificate.SubjectName.Name, x509Certificate.GetExpirationDateString());

            TServiceAddress.Text = string.IsNullOrEmpty(serviceAddress) ? string.Empty : serviceAddress;
            TSourceName.Text = string.IsNullOrEmpty(sourceName) ? string.Empty : sourceName;
            TIPRanges.Text = string.IsNullOrEmpty(ipRanges) ? string.Empty : ipRanges;
            ExistingCertificate.Text = certificate;

            // In hub mode both the label and the text box are hidden.
            LRedisConnectionString.Visible = TRedisConnectionString.Visible = setupMode != "SmartHub";
            if (setupMode != "SmartHub")
            {
                var existingRedisCacheSetting = ConfigurationManager.AppSettings["RedisCache"];
                // The stored connection string never reaches the page; the placeholder only marks
                // that one exists.
                TRedisConnectionString.Attributes["value"] = string.IsNullOrEmpty(existingRedisCacheSetting) ? string.Empty : FakePasword;
            }
        }

        private const string EMPTY_ARRAY_JSON_RESULT_STRING = "[]";
    }
}
