/*
 * A settings page for a single web that lets the administrator switch the preview feature on or
 * off for that web. The choice is offered only when the site collection's stored deployment type
 * is PerSite or PerSiteDefaultDisabled, and the web application status is not explicitly false. On
 * first load it shows validator errors, sets whether the list is enabled and preselects the
 * current status. OK writes the parsed choice for this web and redirects to the settings page.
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
    public class PreviewOptionConfigurationWeb : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        private IPreviewConfigManager m_ConfigManager = new ConfigManager();
        protected Label RequirementsvalidatorsErrors;
        protected RadioButtonList ActivateFeatureRadioButtonList;
        protected Button BtnOk;
        protected Button BtnCancel;

        private void EnableAdministratorChoice()
        {
            // A null stored type fails both comparisons, so with no stored type, or with EnableAll
            // or DisableAll, the list stays disabled.
            var enableRadioButtons = m_ConfigManager.GetStoredDeploymentType(SPContext.Current.Web.Site) == DeploymentType.PerSite
                || m_ConfigManager.GetStoredDeploymentType(SPContext.Current.Web.Site) == DeploymentType.PerSiteDefaultDisabled;

            var configManager = new ConfigManager();

            var webApp = SPContext.Current.Site.WebApplication;
            var status = configManager.GetWebAppFeatureStatus(webApp);

            // An explicit false at web application level always disables the list. Null or true
            // defers to the stored type. For example, status null with PerSite enables it, and
            // status false with PerSite disables it.
            ActivateFeatureRadioButtonList.Enabled = status.HasValue && !status.Value
                ? false
                : enableRadioButtons;
        }

        private void SetActivateFeatureRadioButtonListSelectedItem()
        {
            var isActive = m_ConfigManager.GetFeatureActiveStatus(SPContext.Current.Web);
            // bool.ToString yields "True" or "False", which must match the item values and is what
            // bool.Parse reads back in BtnOk_OnClick.
            ActivateFeatureRadioButtonList.SelectedValue = isActive.ToString();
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
                if (validatorResult != null && !validatorResult.IsValid && validatorResult.ErrorMessage != null)
                {
                    stringBuilder.AppendFormat("{0}<br/>", validatorResult.ErrorMessage);
                }
            }

            if (stringBuilder.Length > 0)
            {
                RequirementsvalidatorsErrors.Text = "The document preview functionality will not work for this web. " + stringBuilder.ToString();
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Unlike the site collection page, there is no root-web check, so this runs on any
            // web.
            if (!IsPostBack)
            {
                SetRequirementsValidatorsErrors();
                EnableAdministratorChoice();
                SetActivateFeatureRadioButtonListSelectedItem();
            }
        }

        protected void BtnOk_OnClick(object sender, EventArgs e)
        {
            // Only the current web's status is written, and the stored deployment type is left
            // unchanged.
            m_ConfigManager.SetFeatureActiveStatus(SPContext.Current.Web, bool.Parse(ActivateFeatureRadioButtonList.SelectedValue));
            
            Response.Redirect(DefinedConfigParameters.UrlCombine(SPContext.Current.Web.Url, DefinedConfigParameters.SettingsUrl));           
        }

        protected void BtnCancel_OnClick(object sender, EventArgs e)
        {
            Response.Redirect(DefinedConfigParameters.UrlCombine(SPContext.Current.Web.Url, DefinedConfigParameters.SettingsUrl));
        }
    }


}
