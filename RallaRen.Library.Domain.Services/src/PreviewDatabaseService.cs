using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;
using log4net;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.Domain.Services
{
	/// <summary>
	/// Keeps preview database descriptions in an in-memory list. The list is loaded on the first
	/// FindById or GetAll and reloaded only when Refresh is called. Delete refuses to remove a
	/// database that import rules still reference, and does not update the cached list by itself.
	/// Create cannot be used with Azure storage; for SQL it hands server and database names to a
	/// helper supplied by the caller.
	/// </summary>
	public class PreviewDatabaseService : IPreviewDatabaseService
	{
		private readonly IConfigurationSettingsRepository _configurationSettingsRepository;

        private IPreviewDatabasesRepository m_PreviewDatabaseRepository
		{ get; set; }

        private IProcessedDocumentsRepository m_ProcessedDocumentsRepository
		{ get; set; }

        private IRulesRepository m_ImportRulesRepository
		{ get; set; }

        /// <summary>
        /// The cached list. It stays null until the first lookup or an explicit Refresh.
        /// </summary>
        private List<PreviewDatabase> PreviewDatabases
		{ get; set; }

        public PreviewDatabaseService(
            IPreviewDatabasesRepository previewDatabaseRepository,
            IProcessedDocumentsRepository processedDocumentsRepository,
            IRulesRepository importRulesRepository, IConfigurationSettingsRepository configurationSettingsRepository)
        {
            m_PreviewDatabaseRepository = previewDatabaseRepository;
            m_ProcessedDocumentsRepository = processedDocumentsRepository;
            m_ImportRulesRepository = importRulesRepository;
	        _configurationSettingsRepository = configurationSettingsRepository;
        }

        public void Delete(int id)
        {
            // Any import rule linked to this database blocks deletion with an exception, and the
            // repository is left untouched.
            if (m_ImportRulesRepository.GetRulesCountForPreviewDatabase(id) > 0)
            {
                throw new Exception("Database cannot be removed because there is one or more Import rule(s) associated to this database. Please delete or modify Import rules first and then try again.");
            }
            else
            {
                m_PreviewDatabaseRepository.Delete(id);
            }
        }

        /// <summary>
        /// SingleOrDefault returns null when no database has this ID and throws if more than one
        /// does.
        /// </summary>
        public PreviewDatabase FindById(int id)
        {
            LoadPreviewDatabases();
            return PreviewDatabases.SingleOrDefault(db => db.ID == id);
        }

        public List<PreviewDatabase> GetAll()
        {
            LoadPreviewDatabases();

            return PreviewDatabases;
        }

        /// <summary>
        /// Loads only while the cache is null. After that, changes in the repository are seen only
        /// after Refresh.
        /// </summary>
        private void LoadPreviewDatabases()
        {
            if (PreviewDatabases == null)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Both connection strings are parsed with SqlConnectionStringBuilder. The helper receives
        /// the server, the database name, the configuration storage connection string, and the
        /// database name again. Example: "Data Source=srv;Initial Catalog=Previews" calls the
        /// helper with ("srv", "Previews", config, "Previews") and returns "Previews".
        /// </summary>
        public string Create(PreviewDatabase previewDatabase, Action<string, string, string, string> creationHelper)
        {
            if (_configurationSettingsRepository.GetStorageType() == StorageType.Azure)
            {
                throw new InvalidOperationException("Preview cache creation in Azure storage is not supported. Please create the storage manually and then connect to it.");
            }

            var builder = new SqlConnectionStringBuilder(previewDatabase.ConnectionString);
            var configStorageBuilder = new SqlConnectionStringBuilder(_configurationSettingsRepository.GetConfigurationStorageConnectionString());

            creationHelper(builder.DataSource, builder.InitialCatalog, configStorageBuilder.ConnectionString, builder.InitialCatalog);

            return builder.InitialCatalog;
        }

        public void Refresh()
        {
            // Refreshes are serialized by locking this instance. The list reference is replaced
            // whole, so a reader gets either the old list or the new one.
            lock (this)
            {
                PreviewDatabases = m_PreviewDatabaseRepository.GetAll();
            }
        }
    }
}
