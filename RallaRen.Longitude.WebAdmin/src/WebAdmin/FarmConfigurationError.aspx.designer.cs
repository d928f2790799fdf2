using System.Web.UI.WebControls;

namespace WebAdmin {
    public partial class FarmConfigurationError : System.Web.UI.Page {
        
        /// <summary>
        /// Receives the detailed message for the given ErrorId.
        /// </summary>
        protected global::System.Web.UI.WebControls.Panel m_DetailedMessage;
    }
}
