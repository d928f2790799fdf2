/*
 * Code-behind for a user control that edits the Longitude server name and database name and shows
 * the application pool account. OnInit attaches the Update button handler. OnLoad fills the
 * account label on the first request and validates the "LongitudeAdministration" group on every
 * request. When the button is clicked and every validator in that group is valid, the
 * DatabaseConfigurationChanged event is raised. The hosting code then reads LongitudeServerName
 * and LongitudeDatabaseName and can call SetCustomError to report a failure through the custom
 * validator. The protected control fields are never assigned in this class; they are read as
 * though already populated.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace RallaRen.Longitude.WebParts.WebControls.LongitudeAdministration
{
    public class LongitudeAdministrationUserControl : UserControl
    {
        #region Constants
        /// <summary>
        /// Shown when the real account name cannot be read.
        /// </summary>
        private const string DefaultAccountText = "Application pool running";
        #endregion

        #region Fields
        private ILongitudeLog m_Logger;
        protected TextBox m_LongitudeServerNameTextBox;
        protected TextBox m_LongitudeDatabaseNameTextBox;
        protected Label m_AppPoolAccountLabel;
        protected Button m_UpdateButton;
        /// <summary>
        /// The validation group.
        /// </summary>
        private const string ValidationGroup = "LongitudeAdministration";
        protected CustomValidator m_CustomErrorValidator;
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="LongitudeAdministrationUserControl" /> class.
        /// </summary>
        public LongitudeAdministrationUserControl()
        {
            // Created in the constructor, so logging works in any later lifecycle step.
            m_Logger = new WFELogManager(LongitudeServiceType.WFE).GetLogger(this);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Ensure that sub-controls are in the controls tree.
            this.EnsureChildControls();
            // Event handlers are not kept between requests, so the click handler is attached again
            // on every request, before postback events are raised.
            m_UpdateButton.Click += this.m_UpdateButton_Click;

        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The account lookup runs with elevated privileges, so it is done only on the first
            // GET and not on postbacks.
            if (!this.Page.IsPostBack)
            {
                this.EnsureChildControls();
                this.m_AppPoolAccountLabel.Text = GetApplicationPoolAccountName();
            }

            // Runs during Load, before ASP.NET raises postback events, so the validators' IsValid
            // values are already set when the click handler checks them.
            this.Page.Validate(ValidationGroup);
        }

        private void m_UpdateButton_Click(object sender, EventArgs e)
        {
            bool isValid = true;
            // Stops at the first invalid validator; if the group has no validators, isValid stays
            // true and the event is raised.
            foreach (var validationControl in this.Page.GetValidators(ValidationGroup))
            {
                // GetValidators returns a ValidatorCollection of IValidator items, so this cast
                // yields a non-null validator.
                IValidator validator = validationControl as IValidator;
                if (!validator.IsValid)
                {
                    isValid = false;
                    break;
                }
            }

            if (isValid)
            {
                OnDatabaseConfigurationChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// EnsureChildControls runs before the text box is touched, so the property can be read or
        /// set at any point in the lifecycle.
        /// </summary>
        public String LongitudeServerName
        {
            get
            {
                this.EnsureChildControls();
                return this.m_LongitudeServerNameTextBox.Text;
            }
            set
            {
                this.EnsureChildControls();
                this.m_LongitudeServerNameTextBox.Text = value;
            }
        }

        public String LongitudeDatabaseName
        {
            get
            {
                this.EnsureChildControls();
                return this.m_LongitudeDatabaseNameTextBox.Text;
            }
            set
            {
                this.EnsureChildControls();
                this.m_LongitudeDatabaseNameTextBox.Text = value;
            }
        }

        public event EventHandler DatabaseConfigurationChanged;

        /// <summary>
        /// Raises the DatabaseConfigurationChanged event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected void OnDatabaseConfigurationChanged(object sender, EventArgs args)
        {
            // With no subscribers, nothing happens and the click has no effect.
            if (this.DatabaseConfigurationChanged != null)
            {
                this.DatabaseConfigurationChanged(sender, args);
            }
        }

        /// <summary>
        /// A DatabaseConfigurationChanged handler runs after OnLoad's validation, so the failed
        /// state set here lasts until render unless something calls Validate again.
        /// </summary>
        public void SetCustomError(string message)
        {
            this.m_CustomErrorValidator.Text = message;
            this.m_CustomErrorValidator.IsValid = false;
        }

        private string GetApplicationPoolAccountName()
        {
            String userName = DefaultAccountText;

            try
            {
                // Runs the delegate with the application pool identity's rights, so the account
                // name can be read even when the current user lacks permission.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPSite site = SPControl.GetContextSite(this.Context);
                    // Assigns the captured local variable, so the value set inside the delegate is
                    // the one returned.
                    userName = site.WebApplication.ApplicationPool.Username;
                });
            }
            catch (Exception ex)
            {
                // if the real user name can't be read then 
                // it means that the Longitude site
                // is running as application pool account.
                m_Logger.Error("GetApplicationPoolAccountName", ex);
            }
            // Returns DefaultAccountText if the lookup threw.
            return userName;
        }
        
    }

}
