namespace RallaRen.Longitude.Administration
{
    using System;

    /// <summary>
    /// Wraps common actions that require access to Farm configuration.
    /// </summary>
    public class FarmManager
    {
        /// <summary>
        /// Created lazily under m_FarmLock. JoinFarm replaces it without taking the lock.
        /// </summary>
        private static Farm m_CurrentFarm;
        private static readonly object m_FarmLock = new object();
        private static readonly LocalImportServerFinder m_LocalImportServerFinder = new LocalImportServerFinder();
        private FarmManager()
        {
        }

        /// <summary>
        /// Force load the farm.
        /// </summary>
        public static void ReloadCurrentFarm()
        {
            ReloadFarm(true);
        }

        private static void ReloadFarm(bool forced)
        {
            lock (m_FarmLock)
            {
                // A non-short-circuit OR; both sides are plain booleans, so the result is the same
                // as with ||.
                if (m_CurrentFarm == null | forced)
                {
                    ServerSettings.Current.EnsureConfiguration();
                    m_CurrentFarm = GetFarm(ServerSettings.Current.Database);
                }
                else
                {
                    // A reload that is not forced refreshes only the import servers of the
                    // existing farm.
                    m_CurrentFarm.Reload();
                }
            }
        }

        /// <summary>
        /// Returns a reference to the current farm.
        /// </summary>
        public static Farm CurrentFarm
        {
            get
            {
                ReloadFarm(false);
                // Each read hits the database, because ReloadFarm(false) reloads the servers every
                // time.
                return m_CurrentFarm;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this server is connected to farm.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                // Throws when Database is null; only Current is checked.
                return ServerSettings.Current != null && !string.IsNullOrEmpty(ServerSettings.Current.Database.ConnectionString);
            }
        }

        /// <summary>
        /// This value is used in import server to determine if it is properly configured.
        /// </summary>
        public static string ImportServerNotConnectedToFarm
        {
            get { return Properties.Resources.ImportServerNotConnectedToFarm; }
        }

        #region CreateFarm

        /// <summary>
        /// Creates a new farm.
        /// </summary>
        /// <param name="connectionString">The connection string of the farm database.</param>
        /// <param name="databaseName">The database name.</param>
        public static void CreateFarm(string connectionString, string databaseName)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        /// <summary>
        /// Gets the specified farm.
        /// </summary>
        /// <param name="farmDatabase">The database configuration.</param>
        /// <returns></returns>
        public static Farm GetFarm(DatabaseConfigurationSection farmDatabase)
        {
            farmDatabase.Validate();

            Farm farm = new Farm(farmDatabase.ConnectionString, m_LocalImportServerFinder);
            // Load throws ConfigurationException on database errors, so no half-loaded farm is
            // returned.
            farm.Load();
            return farm;
        }

        /// <summary>
        /// Joins a farm.
        /// </summary>
        /// <param name="farmToJoin">The farm to join.</param>
        public static void JoinFarm(Farm farmToJoin, ILocalImportServerCreator localImportServerCreator)
        {
            // Stopping the service is required to avoid having the service manager
            // outperform this method, resulting to an additional connection to the
            // target database, which  invalidates the move operation (requires that
            // this service will have none).
            if (m_CurrentFarm?.ImportServer != null)            
                m_CurrentFarm.ImportServer.Stop(true);

            // The local settings point to the new database before the farm is stored and checked.
            // If the check fails, the connection is not undone.
            ServerSettings.Current.Connect(farmToJoin.ConnectionString);
            m_CurrentFarm = farmToJoin;
            m_CurrentFarm.EnsureMinimalConfiguration();

            // Saves the farm and tells remote servers to reload without stopping.
            m_CurrentFarm.AddServer(localImportServerCreator.CreateLocalImportServer());

            // Starts whichever ImportServer comes first in the list after the join.
            if (m_CurrentFarm?.ImportServer != null)            
                m_CurrentFarm.ImportServer.Start();
        }
    }
}
