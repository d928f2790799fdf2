using RallaRen.Longitude;
using RallaRen.Longitude.WebAdmin;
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
        
        /// <summary>
        /// A Literal, so the HTML markup in the migration message renders as written.
        /// </summary>
        protected global::System.Web.UI.WebControls.Literal lblMigrationError;
        
        /// <summary>
        /// Item values are the integer values of SearchServiceType, parsed with int.Parse.
        /// </summary>
        protected global::System.Web.UI.WebControls.RadioButtonList rblServiceType;
        
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqValidatorServiceType;
        
        protected global::System.Web.UI.WebControls.Panel Panel1;
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl sqlServerNameSection;
        
        protected global::System.Web.UI.WebControls.TextBox sqlServerNameTextBox;
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ssaAdminDbNameSection;
        
        protected global::System.Web.UI.WebControls.TextBox ssaAdminDbNameTextBox;
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl m_LinkedServerAliasSection;
        
        protected global::System.Web.UI.WebControls.TextBox m_LinkedServerAliasTextBox;
        
        protected global::System.Web.UI.WebControls.TextBox indexingPathTextBox;
        
        protected global::System.Web.UI.WebControls.Label sspSettingsErrorLabel;
        
        protected global::System.Web.UI.WebControls.TextBox securityGroupTextBox;
        
        protected global::System.Web.UI.WebControls.Label securytyGroupErrorLabel;
        
        /// <summary>
        /// Its selected value is copied into farm.LogLevel.
        /// </summary>
        protected global::System.Web.UI.WebControls.DropDownList _logLevelDropdown;
        
        protected global::System.Web.UI.WebControls.Label sspSettingsSuccessLabel;
        
        protected global::System.Web.UI.WebControls.Label generalErrorLabel;
        
        protected global::System.Web.UI.WebControls.Button cancelButton;
        
        protected global::System.Web.UI.WebControls.Button okButton;
    }
}
