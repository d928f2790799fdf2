using RallaRen.Longitude.Administration;
using log4net;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// The task that represents a long-running task, doing one action - join the current server to the Farm.
    /// An operation is performed asynchronously, the current thread is used to do the task. Task is being
    /// executed in a separate thread, but it has a reference to shared instance of LongRunningTask class.
    /// Maintains the state of the task - current action, estimated time, progress made.
    /// </summary>
    public class JoinFarmTask : IBusinessTransaction
    {
        private Farm m_FarmToJoin;
        private ILocalImportServerCreator m_LocalImportServerCreator;
        
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(JoinFarmTask));

        /// <summary>
        /// Constructor with the farm that should be joined and the creator of the local import server.
        /// </summary>
        public JoinFarmTask(Farm farmToJoin, ILocalImportServerCreator localImportServerCreator)
        {
            m_FarmToJoin = farmToJoin;
            m_LocalImportServerCreator = localImportServerCreator;
        }

        /// <summary>
        /// Main logic of the task, called when the thread is being started.
        /// </summary>
        public void Start()
        {
            m_Log.Debug("Started.");
            // The farm is reloaded after joining, so that later pages see this server as a member.
            FarmManager.JoinFarm(m_FarmToJoin, m_LocalImportServerCreator);
            FarmManager.ReloadCurrentFarm();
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
