using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// The task that represents a long-running task, doing one action - disconnect the current server from the Farm.
    /// An operation is performed asynchronously, the current thread is used to do the task. Task executed in the 
    /// separate thread, but Task has a reference to shared instance of LongRunningTask, so task knowns its state -
    /// current action, estimated time, progress made.
    /// </summary>
    public class LeaveFarmTask : IBusinessTransaction
    {
        private Farm m_FarmToLeave;
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof (LeaveFarmTask));

        /// <summary>
        /// Constructor with a single parameter - farm that should be left.
        /// </summary>
        public LeaveFarmTask( Farm farmToLeave )
        {
        	m_FarmToLeave = farmToLeave;
        }

        /// <summary>
        /// Main logic of the task, called when the task is begin started.
        /// </summary>
        public void Start()
        {
			m_Log.Debug("Started.");

        	// A farm with a local import server leaves by removing that server. Otherwise the farm
        	// is only disconnected.
        	if (m_FarmToLeave.HasLocalImportServer)
        	{
        		ImportServer localServer = m_FarmToLeave.LocalImportServer;
        		m_FarmToLeave.RemoveServer(localServer);
        	}
			else
			{
				m_FarmToLeave.Disconnect();
			}

			m_Log.Debug("Completed successfully.");
        }

        /// <summary>
        /// Called when performing a rollback - usually when an exception is thrown during the task execution.
        /// </summary>
        public void Rollback()
        {
			m_Log.Debug("Rollback called.");
        }
    }    
}
