using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// The task that represents a long-running task, doing one action - starting the <b>service</b> in 
    /// a separate thread or process (service is passed in the constructor as a parameter).
    /// Usually we won't instantiate an abstract class, but in our case it is quite acceptable, because
    /// the service parameter is an abstract class. 
    /// An operation is performed asynchronously, the current thread is used to do the task. Task executed in the 
    /// separate thread, but Task has a reference to shared instance of LongRunningTask, so task knowns its state -
    /// current action, estimated time, progress made.
    /// </summary>
    public class StartServiceTask : IBusinessTransaction
    {
        private BaseImportServer m_ImportServer;
		private int m_MsecDelay;
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof (StartServiceTask));

        /// <summary>
        /// Constructor with a single parameter - service that should be started.
        /// </summary>
        public StartServiceTask(BaseImportServer importServer)
        {
        	m_ImportServer = importServer;
			// A delay of 0 starts the service without waiting.
			m_MsecDelay = 0;
        }

		public StartServiceTask(BaseImportServer importServer, int msecDelay)
        {
        	m_ImportServer = importServer;
			m_MsecDelay = msecDelay;
        }

        /// <summary>
        /// Main logic of the task, called when the task is begin started.
        /// </summary>
        public void Start()
        {
			m_Log.Debug("Started.");
        	// The delay is in milliseconds and is passed through unchanged.
        	m_ImportServer.StartWithDelay(m_MsecDelay);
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
