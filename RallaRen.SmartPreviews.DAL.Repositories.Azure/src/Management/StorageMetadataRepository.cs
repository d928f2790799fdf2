/*
 * Keeps the storage version as one row in the StorageMetadata table, with partition key Version,
 * an empty row key and the version text in its Value column.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using Azure.Data.Tables;
using System.Linq;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.Management
{
    public class StorageMetadataRepository : SingleTableRepository, IStorageMetadataRepository
    {
        private class MetadataPropertyName
        {
            public const string Version = "Version";
        }

        private class ColumnName
        {
            public const string Value = "Value";
        }

        public StorageMetadataRepository(string connectionString, ILogManager logManager)
            : base(connectionString, "StorageMetadata", logManager)
        {
        }

        public string GetVersion()
        {
            // Partition and row key together identify one entity, so this returns zero or one row;
            // Single below relies on that.
            var rows = GetTable()
                .Query<TableEntity>("PartitionKey = \"Version\" and RowKey = \"\"").ToList();

            if (!rows.Any())
                return null;

            // Value is read by its literal name, the same column UpdateVersion writes through
            // ColumnName.Value.
            return rows.Single()["Value"].ToString();
        }

        public void UpdateVersion(string version)
        {
            var table = GetTable();
            var entity = new TableEntity(MetadataPropertyName.Version, "")
            {
                { ColumnName.Value, version }
            };

            // Upsert creates the row on first use and overwrites it afterwards, so each stamp
            // replaces the previous version.
            table.UpsertEntity(entity);
        }
    }
}
