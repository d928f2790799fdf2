/*
 * Precondition that requires a farm connection and valid database settings. It redirects to
 * ConfigurationDatabaseManagement.aspx when not connected, and to DatabaseError.aspx when
 * EnsureConfiguration throws a DatabaseConfigurationSectionException.
 */
using System.Web;

using log4net;

using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
	public class RequireFarmConnectionPreCondition : PagePreCondition
    {
        #region Static Fields

        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(RequireFarmConnectionPreCondition));

        #endregion

		#region Construction

		public RequireFarmConnectionPreCondition()
			: base()
        {
        }

		public RequireFarmConnectionPreCondition(PagePreCondition next)
			: base(next)
        {
        }

        #endregion

        #region Other Methods

        protected override void DoEnsure()
        {
			if (!FarmManager.IsConnected)
			{
				m_Log.Info("DoEnsure: not connected to a farm.");
				// Redirect ends the request, so the configuration check below runs only when
				// connected.
				HttpContext.Current.Response.Redirect("ConfigurationDatabaseManagement.aspx");
			}

			try
			{
				ServerSettings.Current.EnsureConfiguration();
			}
			catch (DatabaseConfigurationSectionException ex)
			{
				m_Log.Error("DoEnsure: invalid connection to a farm.", ex);
				// Only this exception type is caught; any other exception from EnsureConfiguration
				// propagates out of the page's OnInit.
				HttpContext.Current.Response.Redirect("DatabaseError.aspx");
			}

			m_Log.Debug("DoEnsure. Success.");
        }

        #endregion
    }
}
