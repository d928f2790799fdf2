using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// The task that represents a long-running task, doing one action - stopping the <b>service</b> in 
    /// a separate thread or process (service is passed in the constructor as a parameter).
    /// Usually we won't instantiate an abstract class, but in our case it is quite acceptable, because
    /// the service parameter is an abstract class. 
    /// An operation is performed asynchronously, the current thread is used to do the task. Task executed in the 
    /// separate thread, but Task has a reference to shared instance of LongRunningTask, so task knowns its state   
    /// - current action, estimated time, progress made.
    /// </summary>
    public class StopServiceTask : IBusinessTransaction
    {
        private BaseImportServer m_ImportServer;
		/// <summary>
		/// When true, documents still pending are discarded as part of the stop.
		/// </summary>
		private bool m_RemovePendingDocuments;
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof (StopServiceTask));

        /// <summary>
        /// Constructor with the service that should be stopped and whether pending documents are removed.
        /// </summary>
		public StopServiceTask(BaseImportServer importServer, bool removePendingDocuments)
        {
        	m_ImportServer = importServer;
			m_RemovePendingDocuments = removePendingDocuments;
        }

        /// <summary>
        /// Main logic of the task, called when the task is being started.
        /// </summary>
        public void Start()
        {
			m_Log.Debug("Started.");
			m_ImportServer.Stop(m_RemovePendingDocuments);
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
