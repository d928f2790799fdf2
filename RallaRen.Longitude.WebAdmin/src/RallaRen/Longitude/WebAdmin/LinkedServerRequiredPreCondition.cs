/*
 * Precondition that asks the current farm to validate its linked server, and sends the user to
 * FarmConfigurationError.aspx when validation throws.
 */
using System;
using System.Web;

using log4net;

using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
	public class LinkedServerRequiredPreCondition : PagePreCondition
    {
        #region Static Fields

        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(LinkedServerRequiredPreCondition));

        #endregion

        #region Construction

        public LinkedServerRequiredPreCondition()
            : base()
        {
        }

        public LinkedServerRequiredPreCondition(PagePreCondition next)
            : base(next)
        {
        }

        #endregion

        #region Other Methods

        protected override void DoEnsure()
        {
			try
			{
				FarmManager.CurrentFarm.ValidateLinkedServer();
				m_Log.Debug("DoEnsure. Success.");
			}
			catch (Exception ex)
			{
				m_Log.Error("DoEnsure failed.", ex);
				// Any exception, including one from reading CurrentFarm, is logged and leads to
				// this same redirect.
				HttpContext.Current.Response.Redirect("FarmConfigurationError.aspx");
			}
        }

        #endregion
    }
}
