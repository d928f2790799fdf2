using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using RallaRen.Longitude.LogParsing;

namespace WebAdmin.Controls
{
    /// <summary>
    /// Displays an error panel with a link to today's error log.
    /// </summary>
    public class ErrorControl : UserControl
    {
        protected Panel pnlError;
        protected Label lblErrorMessage;
        protected HyperLink hlkViewErrorLog;

        public string ErrorMessage { get; set; }

        /// <summary>
        ///     Page load event
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Applies the ErrorMessage property only on first load, so on a postback the label
                // keeps its current text.
                lblErrorMessage.Text = ErrorMessage;
            }
        }

        /// <summary>
        ///     Hides the error message
        /// </summary>
        public void Hide()
        {
            pnlError.Visible = false;
        }

        /// <summary>
        ///     Shows the error message
        /// </summary>
        public void Show()
        {
            pnlError.Visible = true;
            // The log link always points at the current day's error log, whenever the error
            // occurred.
            Classes.ViewLogLink.SetOnClick(hlkViewErrorLog, DateTime.Today, LogType.Errors);
        }

        /// <summary>
        ///     Shows the error messege
        /// </summary>
        /// <param name="errorMessage">The error message to show</param>
        public void Show(string errorMessage)
        {
            lblErrorMessage.Text = errorMessage;
            Show();
        }
    }
}
