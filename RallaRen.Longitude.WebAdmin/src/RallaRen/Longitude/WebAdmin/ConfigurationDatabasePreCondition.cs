/*
 * Precondition for pages that set up a configuration database. It redirects to
 * ConfigurationDatabaseError.aspx when settings already exist, so the rest of the chain runs only
 * when none are configured.
 */
using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
	public class ConfigurationDatabasePreCondition : PagePreCondition
    {
        #region Static Fields

        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(ConfigurationDatabasePreCondition));

        #endregion

        #region Dependent Components

		DatabaseCreationHelper m_databaseHelper;

        #endregion

        #region Construction

		public ConfigurationDatabasePreCondition(DatabaseCreationHelper databaseHelper)
			: this(databaseHelper, null)
		{
		}

		public ConfigurationDatabasePreCondition(DatabaseCreationHelper databaseHelper, PagePreCondition next)
			: base(next)
        {
			m_databaseHelper = databaseHelper;
        }

        #endregion

        #region Other Methods

        protected override void DoEnsure()
        {
			if (SettingsExists())
            {
                System.Web.HttpContext.Current.Response.Redirect("ConfigurationDatabaseError.aspx");
			}
        }

        /// <summary>
        /// Returns true as soon as a connection string is configured; otherwise the helper's
        /// DatabaseExists decides.
        /// </summary>
        private bool SettingsExists()
        {
            if (!string.IsNullOrEmpty(ServerSettings.Current.Database.ConnectionString))
            {
                return true;
            }

			if (DatabaseCreationHelper.DatabaseExists(ServerSettings.Current.Database.ConnectionString))
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
