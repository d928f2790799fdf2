using System.Security.Principal;
using RallaRen.Longitude.Administration;

namespace WebAdmin {
    public partial class DatabaseError : System.Web.UI.Page {
        
        /// <summary>
        /// Filled with the message of the inner exception, or of the outer one when there is none.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label errorMessageLabel;
        
        protected global::System.Web.UI.WebControls.Label serverNameLabel;
        
        protected global::System.Web.UI.WebControls.Label databaseNameLabel;
        
        /// <summary>
        /// Shows the Windows identity the web process runs under.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label accountNameLabel;
        
        protected global::System.Web.UI.WebControls.LinkButton retryConnectionButton;
        
        protected global::System.Web.UI.WebControls.LinkButton resetSettingsButton;
    }
}
