/*
 * Precondition that blocks pages while the shared LongRunningTask singleton is running, or while
 * it holds a failure nobody has read yet. Both cases redirect to TaskIsRunning.aspx.
 */
using System.Web;

using log4net;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// Page precondition - verify that no long-running tasks are running.
    /// </summary>
	public class LongRunningTaskPreCondition : PagePreCondition
    {
        #region Static Fields

        static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(LongRunningTaskPreCondition));

        #endregion

		#region Construction

		public LongRunningTaskPreCondition()
			: base()
        {
        }

		public LongRunningTaskPreCondition(PagePreCondition next)
			: base(next)
        {
        }

        #endregion

        #region Other Methods

        protected override void DoEnsure()
        {
			// A failure stays unprocessed until some code reads LastError, which sets
			// LastErrorProcessed. A successful last task never blocks here, and since Redirect
			// ends the request, only the first matching check redirects.
			bool isFailureNotProcessed = (!LongRunningTask.Instance.LastTaskSuccess) && (!LongRunningTask.Instance.LastErrorProcessed);

			if (LongRunningTask.Instance.IsRunning)
			{
				m_Log.Debug("DoEnsure. Failed. Task is running.");
				HttpContext.Current.Response.Redirect("TaskIsRunning.aspx");
			}

			if (isFailureNotProcessed)
			{
				m_Log.Debug("DoEnsure. Failed. Task failure not processed.");
				HttpContext.Current.Response.Redirect("TaskIsRunning.aspx");
			}

			m_Log.Debug("DoEnsure. Success.");
        }

        #endregion
    }
}
