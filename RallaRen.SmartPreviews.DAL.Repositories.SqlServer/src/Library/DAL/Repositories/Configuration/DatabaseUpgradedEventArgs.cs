using System;

namespace RallaRen.Library.DAL.Repositories.Configuration
{
    ///<summary>
    /// Event args used on database upgrade state change
    /// </summary>
    public class DatabaseUpgradedEventArgs : EventArgs
    {
        /// <summary>
        /// name of the upgraded database
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Timeout
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Target database target
        /// </summary>
        public string TargetVersion { get; set; }

        /// <summary>
        /// Script status info
        /// </summary>
        public ScriptIsRunEventArgs ScriptInfo { get; set; }

        /// <summary>
        /// Ctro
        /// </summary>
        /// <param name="databaseName">Target database name</param>
        public DatabaseUpgradedEventArgs(string databaseName)
        {
            // Timeout, TargetVersion and ScriptInfo keep their defaults of 0 and null with this
            // constructor.
            DatabaseName = databaseName;
        }

        /// <summary>
        /// Ctro
        /// </summary>
        /// <param name="databaseName">Target database name</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="targetVersion">Database version</param>
        /// <param name="scriptInfo">Script status info</param>
        public DatabaseUpgradedEventArgs(string databaseName, int timeout, string targetVersion, ScriptIsRunEventArgs scriptInfo)
        {
            // Used when forwarding batch progress for a named database. ScriptInfo carries the
            // batch number and the batch count.
            DatabaseName = databaseName;
            Timeout = timeout;
            TargetVersion = targetVersion;
            ScriptInfo = scriptInfo;
        }
    }
}
