/*
 * A settings page for a whole site collection that shows the results of the requirement validators
 * and lets the administrator pick a DeploymentType. It must run on the root web. On first load it
 * lists validator errors and preselects the stored type. The radio list is disabled when the web
 * application's feature status is explicitly false. OK stores the chosen type, then turns the site
 * collection feature on for EnableAll or PerSite and off for the other two modes, then redirects
 * to the settings URL. Cancel only redirects.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.Configuration;
using RallaRen.DocumentLibraryPlugin.RequirementsValidator;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption
{
    public class PreviewOptionConfiguration : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        private IPreviewConfigManager m_ConfigManager = new ConfigManager();

        protected Label RequirementsvalidatorsErrors;
        protected RadioButtonList DeployTypeRadioButtonList;
        protected Button BtnOk;
        protected Button BtnCancel;

        private void SetDeployTypeRadioButtonList()
        {
            var configManager = new ConfigManager();

            var webApp = SPContext.Current.Site.WebApplication;
            var status = configManager.GetWebAppFeatureStatus(webApp);

            // A null status counts as allowed. Null or true enables the list, and only an explicit
            // false disables it.
            DeployTypeRadioButtonList.Enabled = !status.HasValue || status.Value;

            var storedDeploymentType = m_ConfigManager.GetStoredDeploymentType(SPContext.Current.Site);
            // The enum member name is used as the value, the same text that BtnOk_OnClick parses
            // back.
            DeployTypeRadioButtonList.SelectedValue = storedDeploymentType.HasValue ? storedDeploymentType.Value.ToString() : string.Empty;
        }

        private void SetRequirementsValidatorsErrors()
        {
            var requirementsValidators = DefinedConfigParameters.RequirementsValidators;

            var stringBuilder = new StringBuilder();
            foreach (var requirementsValidator in requirementsValidators)
            {
                if (requirementsValidator == null)
                {
                    continue;
                }

                var validatorResult = requirementsValidator.Validate();
                // A result is listed only if it is invalid and has a message, and each message
                // ends with a line break tag.
                if (validatorResult != null && !validatorResult.IsValid && validatorResult.ErrorMessage != null)
                {
                    stringBuilder.AppendFormat("{0}<br/>", validatorResult.ErrorMessage);
                }
            }

            // With no errors the label keeps whatever text the markup gave it.
            if (stringBuilder.Length > 0)
            {
                RequirementsvalidatorsErrors.Text = "The document preview functionality will not work for this site collection. " + stringBuilder.ToString();
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // we have to be sure that the configuration page will be loaded on the top-level web
            // because of the GetStoredDeploymentType and SetStoredDeploymentType methods.
            if (SPContext.Current.Web != SPContext.Current.Site.RootWeb)
            {
                throw new UnauthorizedAccessException("You don't have permissions to get this page on the subsite-level.");
            }

            // Runs only on the first request so that a postback does not reset the administrator's
            // selection before the click handler reads it.
            if (!IsPostBack)
            {
                SetRequirementsValidatorsErrors();
                SetDeployTypeRadioButtonList();
            }
        }

        protected void BtnOk_OnClick(object sender, EventArgs e)
        {
            var storedDeploymentType = (DeploymentType) Enum.Parse(typeof (DeploymentType), DeployTypeRadioButtonList.SelectedValue);
            m_ConfigManager.SetStoredDeploymentType(SPContext.Current.Site, storedDeploymentType);
            // The type is stored first, then mapped to a site-wide status: EnableAll and PerSite
            // give true, while DisableAll and PerSiteDefaultDisabled give false.
            m_ConfigManager.SetFeatureActiveStatus(SPContext.Current.Site, storedDeploymentType == DeploymentType.EnableAll || storedDeploymentType == DeploymentType.PerSite);

            // Both buttons return to the settings page under the current web, which Page_Load has
            // confirmed is the root web.
            Response.Redirect(DefinedConfigParameters.UrlCombine(SPContext.Current.Web.Url, DefinedConfigParameters.SettingsUrl));
        }

        protected void BtnCancel_OnClick(object sender, EventArgs e)
        {
            Response.Redirect(DefinedConfigParameters.UrlCombine(SPContext.Current.Web.Url, DefinedConfigParameters.SettingsUrl));
        }
    }
}
