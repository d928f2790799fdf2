/*
 * Manages SQL Server preview storage while holding only the connection string, which is read once
 * at construction. Creating and upgrading storage do nothing here. The real work is producing a
 * connection string with its password masked for display.
 */
using RallaRen.Library.DAL.Configuration;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using System;
using Microsoft.Data.SqlClient;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer.Management
{
    public class SqlStorageManager : IStorageManager
    {
        private readonly string _storageConnectionString;

        public SqlStorageManager(ISqlConnectionStringProvider connectionStringProvider)
        {
            _storageConnectionString = connectionStringProvider.GetConnectionString();
        }

        public void CreateStorage()
        {
        }

        public void UpgradeStorage()
        {
        }

        public string GetDisplayableConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_storageConnectionString);

            // An empty password is left as it is, so masking never adds a Password keyword to the
            // string.
            if (!String.IsNullOrEmpty(builder.Password))
            {
                builder.Password = "********";
            }

            return builder.ConnectionString;
        }
    }
}
