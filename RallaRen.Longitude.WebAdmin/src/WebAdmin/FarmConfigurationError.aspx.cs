/*
 * Shows a settings error page. Its detail text is looked up in string resources by the ErrorId
 * request parameter; a missing or empty parameter leaves the detail panel empty.
 */
using System;
using System.Web.UI.WebControls;

namespace WebAdmin
{
    public partial class FarmConfigurationError : System.Web.UI.Page
    {
        #region Constants
        private const string ErrorIdParamName = "ErrorId";
        #endregion Constants

        #region Methods

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(Request.Params[ErrorIdParamName]))
                {
                    var errorMessage = StringResources.GetString(Request.Params[ErrorIdParamName]);
                    // Added as a literal control, so the text goes into the page as is, including
                    // any markup.
                    m_DetailedMessage.Controls.Add(new System.Web.UI.LiteralControl(errorMessage));
                }
            }
            catch (Exception exc)
            {
                // Lookup failures are only logged at debug level, and the title below is still
                // set.
                m_Log.Debug("Page_Load", exc);
            }

            Title = "Longitude Settings Error";
            ((MasterPage)Master).SubTitle = "Longitude settings error";
        }
        #endregion Methods
        #region Fields
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(FarmConfigurationError));
        #endregion Fields
    }
}
