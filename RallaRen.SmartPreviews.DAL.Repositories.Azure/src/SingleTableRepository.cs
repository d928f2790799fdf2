/*
 * Base for repositories backed by one Azure table. The table client is created on first use,
 * creating the table if absent, and unique ids are scoped by the table name.
 */
using System;
using System.Threading;
using Azure;
using Azure.Data.Tables;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    /// <summary>
    /// Represents repository backed by a single Azure table
    /// </summary>
    public abstract class SingleTableRepository : Repository
    {
        private readonly Lazy<TableClient> _table;

        /// <summary>
        /// Initializes new instance of SingleTableRepository with given connection details
        /// </summary>
        /// <param name="connectionString">Azure storage connection string</param>
        /// <param name="tableName">The on which the repository is based on</param>
        protected SingleTableRepository(string connectionString, string tableName, ILogManager logManager)
            : base(connectionString, logManager)
        {
            TableName = tableName;

            ILongitudeLog logger = logManager.GetLogger(GetType());

            // With ExecutionAndPublication, creation runs once across threads. A failure is
            // cached, so every later GetTable call rethrows the same exception.
            _table = new Lazy<TableClient>(() =>
            {
                try
                {
                    var tableClient = new TableServiceClient(connectionString).GetTableClient(tableName);
                    tableClient.CreateIfNotExists();
                    return tableClient;
                }
                catch (RequestFailedException e) when (e.Status == 404)
                {
                    // A 404 is logged by its message only and other failures with the full
                    // exception; both are rethrown to the caller.
                    logger.Error($"Error: {e.Message}");
                    throw;
                }
                catch (Exception ex)
                {
                    logger.Error("Unhandled exception", ex);
                    throw;
                }
                
            }, 
            LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public string TableName { get; }

        /// <summary>
        /// Ids for this table come from the scope named by TableName, for example
        /// "ProcessedDocuments".
        /// </summary>
        protected int GenerateNextUniqueId()
        {
            return GenerateNextUniqueId(TableName);
        }

        protected TableClient GetTable() => _table.Value;
    }
}
