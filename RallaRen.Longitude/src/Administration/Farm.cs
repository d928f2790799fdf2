namespace RallaRen.Longitude.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Configuration;
    using System.Data;
    using System.Data.Common;
    using System.Diagnostics;
    using System.Linq;
    using RallaRen.Library.ConfigurationStorageDAL;
    using RallaRen.Library.DAL.Interface;
    using RallaRen.Longitude.SharepointProvider;
    using RallaRen.Longitude.SharepointProvider.FAST;
    using Microsoft.Data.SqlClient;

    /// <summary>
    /// This class holds the configuration for the entire farm.
    /// </summary>
    public class Farm
    {
        /// <summary>
        /// Message used when no search-service section is present; EnsureMinimalConfiguration
        /// throws it as a ConfigurationException.
        /// </summary>
        private const string SearchServiceNotConfigured = "the search service is not configured";

        /// <summary>
        /// Maps section names to configuration sections. Load and Save go through every value that
        /// is a SqlConfigurationSectionBase, so any section added here is read and written with the
        /// farm.
        /// </summary>
        private readonly Hashtable m_Sections = new Hashtable();

        private string m_ConnectionString;
        private List<BaseImportServer> m_ImportServers;
        private readonly ILocalImportServerFinder m_LocalServerFinder;
        private readonly TraceSwitch m_FarmTrace;

        private const string SearchServiceSectionName = "SearchService";
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(Farm));

        /// <summary>
        /// Held per farm. GetIndexReader and ReloadSettings read the search-service type from
        /// this farm's own database.
        /// </summary>
        private IConfigurationStorage m_ConfigurationStorage;

        /// <summary>
        /// Initializes a new instance of the <see cref="Farm" /> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="localServerFinder">The local server finder.</param>
        public Farm(string connectionString, ILocalImportServerFinder localServerFinder)
        {
            // The storage must exist before the next line, because the section type chosen depends
            // on the search-service type stored in the database.
            m_ConfigurationStorage = ConfigurationStorageFactory.GetInstance(connectionString);
            m_Sections[SearchServiceSectionName] = SearchServiceFactory.GetConfiguration(m_ConfigurationStorage.GetSearchServiceType());

            m_ImportServers = new List<BaseImportServer>();
            m_ConnectionString = connectionString;
            m_LocalServerFinder = localServerFinder;
            m_FarmTrace = new TraceSwitch("Farm", "Trace the Farm Server Identification");
        }

        #region Properties:

        /// <summary>
        /// Gets search engine type.
        /// </summary>
        public SearchServiceType SearchServiceType
        {
            // Reports None instead of throwing while no search-service section is loaded.
            get { return Sharepoint != null ? Sharepoint.SearchServiceType : SearchServiceType.None; }
        }

        /// <summary>
        /// Gets the Search Service Configuration.
        /// </summary>
        public SearchServiceConfigurationSection Sharepoint
        {
            get { return (SearchServiceConfigurationSection)m_Sections[SearchServiceSectionName]; }
        }

        /// <summary>
        /// Gets list of configured import servers in the farm.
        /// </summary>
        public ReadOnlyCollection<BaseImportServer> ImportServers
        {
            get { return new ReadOnlyCollection<BaseImportServer>(m_ImportServers); }
        }

        public ImportServer ImportServer
        {
            // Returns null when no server in the list is an ImportServer, so callers must check
            // before use.
            get { return m_ImportServers.FirstOrDefault(item => item is ImportServer) as ImportServer; }
        }

        /// <summary>
        /// Gets local import server that represents this machine. 
        /// If one isn't configured, calling this property will result with an exception.
        /// </summary>
        public ImportServer LocalImportServer
        {
            get
            {
                // Returns the first ImportServer in the list. Remote servers are skipped by the
                // type test.
                foreach (BaseImportServer server in this.ImportServers)
                {
                    if (server is ImportServer)
                    {
                        return (ImportServer)server;
                    }
                }

                // Use HasLocalImportServer first to avoid this exception when the farm has no
                // ImportServer.
                throw new ApplicationException("Local Import Server not configured");
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has local import server.
        /// </summary>
        public bool HasLocalImportServer
        {
            get { return m_ImportServers.OfType<ImportServer>().Any(); }
        }

        #region Configuration Items

        /// <summary>
        /// Gets or sets the LongitudeAdministrator Group.
        /// </summary>
        public string AdministratorsGroup
        {
            get { return Sharepoint.LongitudeAdministratorsGroup; }
            set { Sharepoint.LongitudeAdministratorsGroup = value; }
        }       

        #endregion

        /// <summary>
        /// Gets the configured database connection string.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return m_ConnectionString;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the search service has its own database on a different server than the farm database.
        /// </summary>
        public bool LinkedServerIsNecessary
        {
            get
            {
                // The case-insensitive match treats "SQL01" and "sql01" as the same server, so no
                // linked server is needed for them.
                return string.Compare(ServerSettings.Current.Database.ServerName, Sharepoint.ServerName, StringComparison.InvariantCultureIgnoreCase) != 0;
            }
        }

        /// <summary>
        /// Gets or sets the log level for the local import server. Settings to remote import servers aren't supported.
        /// </summary>
        public string LogLevel { get; set; }

        #endregion Properties

        /// <summary>
        /// Ensures the farm configuration is good enough to use for operations.
        /// </summary>
        public void EnsureConfiguration()
        {
            EnsureMinimalConfiguration();
            ValidateLinkedServer();
        }

        /// <summary>
        /// Checks nothing when the search service shares the farm's database server or when no
        /// alias is set. Otherwise it throws if SQL Server does not know the alias.
        /// </summary>
        public void ValidateLinkedServer()
        {
            if (this.LinkedServerIsNecessary && !string.IsNullOrEmpty(Sharepoint.LinkedServerAlias))
            {
                AssertLinkedServerExistance(Sharepoint.LinkedServerAlias);
            }
        }

        /// <summary>
        /// Ensures the minimal configuration for accessing the farm data.
        /// </summary>
        public void EnsureMinimalConfiguration()
        {
            // Sharepoint can be null when the factory returned no section for the stored type.
            if (Sharepoint == null)
            {
                throw new ConfigurationException(SearchServiceNotConfigured);
            }

            this.Sharepoint.Validate();
        }

        /// <summary>
        /// Loads the configuration of the specified sService type.
        /// </summary>
        /// <param name="type">The type.</param>
        public void LoadConfiguration(SearchServiceType type)
        {
            m_Sections[SearchServiceSectionName] = SearchServiceFactory.GetConfiguration(type);
        }

        /// <summary>
        /// Updates the settings with the settings from the new farm adminis
        /// </summary>
        /// <param name="newSettings">The new settings. The settings need not be complete.</param>
        public void UpdateSettings(Farm newSettings)
        {
            // Ensure that they point to a valid farm - they still need not be complete
            newSettings.EnsureConfiguration();

            // Before anything is changed, all the import servers are stopped to make sure no changes will happen in parallel.
            this.StopAll(true);

            // store the current configuration before updating
            object previousSection = m_Sections[SearchServiceSectionName];
            // The section object and connection string are kept so the linked-server registration
            // can be restored if Save fails.
            string previousConnectionString = m_ConnectionString;
            IConfigurationStorage previousConfigurationStorage = m_ConfigurationStorage;
            string previousLinkedServerAlias = this.Sharepoint.LinkedServerAlias;

            // Update the registration of the linked server used by the search service.
            this.UpdateLinkedServerRegistration(newSettings);

            // the actual updating of the farm data is wrapped with try/catch to allow rolling back all the changes done to the source farm only
            try
            {
                // The new farm's section object is shared from here on, not copied, so later
                // changes on either farm show on both.
                m_Sections[SearchServiceSectionName] = newSettings.Sharepoint;

                // switch data sources
                m_ConnectionString = newSettings.ConnectionString;
                m_ConfigurationStorage = newSettings.m_ConfigurationStorage;

                // Only DbException is wrapped here, in CannotSaveFarmSettingsException. Any
                // exception still leads to the rollback below and is rethrown.
                this.Save();
            }    
            catch
            {
                // Revert to the original settings
                m_Sections[SearchServiceSectionName] = previousSection;
                // The previous section and connection string are put back on this farm, and the
                // old alias is restored on the previous section.
                m_ConnectionString = previousConnectionString;
                m_ConfigurationStorage = previousConfigurationStorage;

                // Server restore the prior linked server registration.
                this.Sharepoint.LinkedServerAlias = previousLinkedServerAlias;

                // On failure the servers stopped above are not restarted.
                throw;
            }

            // The log level is applied only after a successful save.
            this.UpdateLogLevel(newSettings.LogLevel);

            // start all import servers
            this.StartAll();
        }

        /// <summary>
        /// Updates the linked server registration.
        /// </summary>
        /// <param name="newSettings">The new settings.</param>
        private void UpdateLinkedServerRegistration(Farm newSettings)
        {
            // Nothing changes when no linked server is needed or when the aliases differ only in
            // letter case.
            if (this.LinkedServerIsNecessary && string.Compare(
                this.Sharepoint.LinkedServerAlias,
                newSettings.Sharepoint.LinkedServerAlias,
                StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                // verify that a linked server exists on SQL before trying to update the farm database.
                if (!string.IsNullOrEmpty(newSettings.Sharepoint.LinkedServerAlias))
                {
                    // An empty alias is not checked; it simply clears the registration on the next
                    // line.
                    AssertLinkedServerExistance(newSettings.Sharepoint.LinkedServerAlias);
                }

                Sharepoint.LinkedServerAlias = newSettings.Sharepoint.LinkedServerAlias;
            }
        }

        /// <summary>
        /// Asserts the linked server alias exists.
        /// </summary>
        /// <param name="serverAlias">The server alias.</param>
        private void AssertLinkedServerExistance(string serverAlias)
        {
            // Queries the farm database's own server, where the linked server must be registered.
            using (var conn = new SqlConnection(this.m_ConnectionString))
            {
                conn.Open();

                var sqlCmd = new SqlCommand("sp_helpserver", conn) { CommandType = CommandType.StoredProcedure };
                sqlCmd.Parameters.AddWithValue("@server", serverAlias);
                try
                {
                    // sp_helpserver raises an error for an unknown server name, and that error is
                    // turned into the "doesn't exist" exception below.
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Linked server with alias - '{0}' doesn't exist.", serverAlias), ex);
                }
            }
        }

        /// <summary>
        /// Reloads the settings.
        /// </summary>
        public void ReloadSettings(int excludedServerOrderNo)
        {
            bool servicedStopped = false;
            // Only servers ordered after the excluded one stop. AddServer passes int.MaxValue, so
            // no server stops on a join.
            if (LocalImportServer.Order > excludedServerOrderNo)
            {
                // Remembered so that only a service stopped here is restarted.
                servicedStopped = true;

                // Stop the service as quickly as possible before the database is disconnected
                LocalImportServer.Stop(false);
            }

            // The section is rebuilt from the stored type, so a change of search-service type made
            // elsewhere is picked up.
            m_Sections[SearchServiceSectionName] = SearchServiceFactory.GetConfiguration(m_ConfigurationStorage.GetSearchServiceType());
            this.Load();

            if (servicedStopped)
            {
                // LocalImportServer is looked up again after Load, so the restarted object is the
                // newly loaded one.
                LocalImportServer.Start();    
            }
        }

        /// <summary>
        /// Stops all import servers.
        /// </summary>
        /// <param name="removePendingDocuments">if set to <c>true</c> [remove waiting documents].</param>
        public void StopAll(bool removePendingDocuments)
        {
            foreach (BaseImportServer server in m_ImportServers)
            {
                server.Stop(removePendingDocuments);
            }
        }

        /// <summary>
        /// Starts all import servers.
        /// </summary>
        public void StartAll()
        {
            foreach (BaseImportServer server in m_ImportServers)
            {
                server.Start();
            }
        }

        /// <summary>
        /// Updates server settings.
        /// </summary>
        /// <param name="server">The server.</param>
        public void UpdateServer(ImportServer server)
        {
            try
            {
                // To update the order, the stored server object is changed, not the parameter passed.
                BaseImportServer importServer = m_ImportServers.FirstOrDefault(item => item.Name == server.Name);
                // Throws NullReferenceException when no server has this name. The catch below logs
                // it and rethrows.
                importServer.CpuUsage = server.CpuUsage;
                importServer.AdminUrl = server.AdminUrl;
                importServer.Name = server.Name;
                importServer.Order = server.Order;
                importServer.ServerMode = server.ServerMode;
                importServer.ServiceId = server.ServiceId;
                Save();
            }
            catch (Exception ex)
            {
                m_Log.Error("Update server operation failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Adds the server and assigns it the top order in the farm.
        /// </summary>
        /// <param name="server">The server.</param>
        public void AddServer(ImportServer server)
        {
            // Names are compared case-sensitively. A duplicate name is not added, but everything
            // is still saved and reloaded.
            if (!m_ImportServers.Exists(item => item.Name == server.Name))
            {
                m_ImportServers.Add(server);
            }

            Save();

            // Reload now that the setting has been changed.
            foreach (BaseImportServer importServer in m_ImportServers)
            {
                // Only remote servers are told to reload. int.MaxValue means none of them stops.
                if (importServer is RemoteImportServer)
                {
                    ((RemoteImportServer)importServer).ReloadFarmSettings(int.MaxValue);
                }
            }
        }

        /// <summary>
        /// Removes the server.
        /// </summary>
        /// <param name="server">The server.</param>
        public void RemoveServer(ImportServer server)
        {
            // Uses Equals on the object, which is not the name match the other methods use.
            if (!m_ImportServers.Contains(server))
            {
                return;
            }

            // The server is stopped and its pending documents removed before its database row is
            // deleted.
            server.Stop(true);
            m_ImportServers.Remove(server);
            using (var conn = new SqlConnection(m_ConnectionString))
            {
                RemoveImportServerFromDB(server, conn);
            }

            foreach (BaseImportServer importServer in m_ImportServers)
            {
                // Closes the gap in the order numbers. Removing order 2 from 1,2,3,4 leaves 1,2,3.
                if (importServer.Order > server.Order)
                {
                    importServer.Order--;
                }
            }

            this.Save();

            // Reload now that the setting has been changed.
            foreach (BaseImportServer importServer in m_ImportServers)
            {
                RemoteImportServer remoteServer = importServer as RemoteImportServer;
                if (remoteServer != null)
                {
                    // Remote servers ordered after the removed one stop, reload and restart,
                    // because their order numbers changed.
                    remoteServer.ReloadFarmSettings(server.Order);
                }
            }

            ServerSettings.Current.Disconnect();
        }

        
		/// <summary>
		/// Disconnects the farm.
		/// </summary>
		public void Disconnect()
        {
            ServerSettings.Current.Disconnect();
        }

        /// <summary>
        /// Gets an index reader instance to communicate with an indexing service.
        /// </summary>
        /// <returns>The index reader instance.</returns>
        public IIndexReader GetIndexReader()
        {
            var type = m_ConfigurationStorage.GetSearchServiceType();
            switch (type)
            {
                case SearchServiceType.Sharepoint2010:
                    // Throws NullReferenceException if the loaded section is not an
                    // SsaConfigurationSection.
                    return new SPSIndexReader2010((this.Sharepoint as SsaConfigurationSection).AdminDbConnectionString);
                case SearchServiceType.FastSearch:
                    return new FastIndexReader(m_ConnectionString);
                default:
                    // Returns null for any other type, including None.
                    return null;
            }
        }

        /// <summary>
        /// Reloads the Farm and LocalImportServers objects.
        /// </summary>
        public void Reload(bool forceReload = false)
        {
            // Without forceReload only the server list and log level are reread; the configuration
            // sections are left as they are.
            if(forceReload)
                this.Load();
            else
                using (SqlConnection conn = new SqlConnection(this.m_ConnectionString))
                    LoadImportServers(conn);
        }

        internal void Load()
        {
            LogHelper.WriteVerbose("Farm Servers Loading started", m_FarmTrace);
            using (SqlConnection conn = new SqlConnection(m_ConnectionString))
            {
                try
                {
                    conn.Open();

                    // Load all data sections from database.
                    foreach (object o in m_Sections.Values)
                    {
                        SqlConfigurationSectionBase section = o as SqlConfigurationSectionBase;
                        if (section != null)
                        {
                            section.Load(conn);
                        }
                    }

                    // Load import servers from the database.
                    LoadImportServers(conn);
                }
                catch (DbException e)
                {
                    // Database errors are reported as an invalid profile, with the original error
                    // kept as the inner exception.
                    throw new ConfigurationException(Properties.Resources.InvalidSspProfile, e);
                }
            }
        }

        /// <summary>
        /// Saves the configuration in the database.
        /// </summary>
        private void Save()
        {
            using (SqlConnection conn = new SqlConnection(m_ConnectionString))
            {
                try
                {
                    conn.Open();

                    // Save all data sections to database.
                    foreach (object o in m_Sections.Values)
                    {
                        SqlConfigurationSectionBase section = o as SqlConfigurationSectionBase;
                        if (section != null)
                        {
                            section.Save(conn);
                        }
                    }

                    // Save import servers to the database.
                    SaveImportServers(conn);
                }
                catch (DbException e)
                {
                    throw new CannotSaveFarmSettingsException("Unable to save settings.", e);
                }
            }
        }

        private void LoadImportServers(SqlConnection conn)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            // A new loader each time; the list it returns replaces the old one, so earlier
            // references to servers are dropped.
            ImportServerLoader ImportServerLoader = new ImportServerLoader(m_LocalServerFinder);
            m_ImportServers = ImportServerLoader.LoadImportServers(conn);

            LoadLogLevel();
        }

        private void SaveImportServers(SqlConnection conn)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            ImportServerLoader ImportServerLoader = new ImportServerLoader(m_LocalServerFinder);
            ImportServerLoader.SaveImportServers(m_ImportServers, conn);
        }

        private void RemoveImportServerFromDB(BaseImportServer server, SqlConnection conn)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            ImportServerLoader ImportServerLoader = new ImportServerLoader(m_LocalServerFinder);
            ImportServerLoader.RemoveImportServer(server, conn);
        }

        private void LoadLogLevel()
        {
            // Falls back to "WARN" when no local import server is configured.
            LogLevel = HasLocalImportServer ? LocalImportServer.GetLogLevel() : "WARN";
        }

        private void UpdateLogLevel(string logLevel)
        {
            if (HasLocalImportServer)
            {
                // Log levels of remote servers are only stored in LogLevel, not applied.
                LocalImportServer.SetLogLevel(logLevel);
            }

            LogLevel = logLevel;
        }
    }
}
