/*
 * A business transaction step that disconnects the current server settings from their database;
 * Rollback only logs, so the disconnection is not undone.
 */
using RallaRen.Longitude.Administration;

namespace WebAdmin.Classes
{
    public class RemoveDbSettingsTask : IBusinessTransaction
    {
        private static readonly log4net.ILog m_Log
            = log4net.LogManager.GetLogger(typeof(RemoveDbSettingsTask));

        public void Start()
        {
            m_Log.Debug("Started.");
            ServerSettings.Current.Disconnect();
            m_Log.Debug("Completed successfully.");
        }

        public void Rollback()
        {
            m_Log.Debug("Rollback called.");
        }
    }
}
