using System.Web;

using log4net;

using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
	/// <summary>
	/// Represent a pre-condition class, ensures that the current farm is configured.
	/// If the current farm is not configured, user will be redirected to the farm configuration error page.
	/// Otherwise, user is allowed to view the page.
	/// </summary>
	public class RequireConfiguredFarmPreCondition : PagePreCondition
    {
        #region Static Fields

        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(RequireConfiguredFarmPreCondition));

        #endregion

		#region Construction

		public RequireConfiguredFarmPreCondition()
			: base()
        {
        }

		public RequireConfiguredFarmPreCondition(PagePreCondition next)
			: base(next)
        {
        }

        #endregion

        #region Other Methods

        protected override void DoEnsure()
        {
			try
			{
				Farm farm = FarmManager.CurrentFarm;

				// Minimal configuration must hold before the join check below, because joining
				// uses this farm.
				farm.EnsureMinimalConfiguration();

				if (!farm.HasLocalImportServer)
				{
					// A farm with no local import server is joined automatically, using the
					// current request URL.
					FarmManager.JoinFarm(farm, LocalImportServerCreatorHelper.Creator);
				}

				m_Log.Debug("DoEnsure. Success.");
			}
			catch (SharepointDatabaseConfigurationException ex)
			{
				m_Log.Error("EnsureFarmConfiguration failed.", ex);
				HttpContext.Current.Response.Redirect("FarmConfigurationError.aspx");
			}
			catch (ConfigurationException ex)
			{
				m_Log.Error("EnsureFarmConfiguration failed.", ex);
				HttpContext.Current.Response.Redirect("FarmConfigurationError.aspx");
			}
			catch (System.IO.DirectoryNotFoundException ex)
			{
				m_Log.Error("EnsureFarmConfiguration failed. Transfer folder not found.", ex);
				HttpContext.Current.Response.Redirect("FarmConfigurationError.aspx");
			}
        }

        #endregion
    }
}
