// Stand-in for the SQL Server databases of SharePoint's search service application (SharePoint 2010 search):
// the search administration database and its property store, as the crawl leaves them. Only the tables and
// columns that Longitude's index reader reads are made (SPSIndexReader2010, PropertyStoreDatabaseFinder,
// ManagedPropertyCache and the SSA settings' checks): MSSManagedProperties, MSSPropertyStores and MSSLocations
// in the administration database, MSSDocProps and MSSDocResults in the property store, one row set per item
// of the proxy's in-memory index.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace Microsoft.Office.Server.Search.Administration
{
    public partial class SearchServiceApplicationProxy
    {
        /// <summary>The crawled item's property that is its address (MSSDocResults.Url) rather than a property value.</summary>
        private const string PathProperty = "Path";

        /// <summary>
        /// Creates the administration database and the property store on the given SQL Server (a connection
        /// string to its master database) and writes the index into them: a pid per managed property, and per
        /// item its address and one MSSDocProps row per property (text in strVal2, numbers in llVal, times as
        /// file times in llVal).
        /// </summary>
        public void CreateSearchDatabases(string masterConnectionString, string adminDatabaseName, string propertyStoreName)
        {
            Execute(masterConnectionString, "CREATE DATABASE [" + adminDatabaseName + "]");
            Execute(masterConnectionString, "CREATE DATABASE [" + propertyStoreName + "]");
            var admin = new SqlConnectionStringBuilder(masterConnectionString) { InitialCatalog = adminDatabaseName }.ConnectionString;
            var store = new SqlConnectionStringBuilder(masterConnectionString) { InitialCatalog = propertyStoreName }.ConnectionString;

            Execute(admin, "CREATE TABLE dbo.MSSManagedProperties (PID int NOT NULL PRIMARY KEY, FriendlyName nvarchar(64) NOT NULL)");
            Execute(admin, "CREATE TABLE dbo.MSSPropertyStores (Name nvarchar(256) NOT NULL)");
            Execute(admin, "CREATE TABLE dbo.MSSLocations (Id int NOT NULL PRIMARY KEY)");
            Execute(admin, "INSERT INTO dbo.MSSPropertyStores (Name) VALUES (@p0)", propertyStoreName);
            Execute(admin, "INSERT INTO dbo.MSSLocations (Id) VALUES (1)");
            Execute(store, "CREATE TABLE dbo.MSSDocProps (DocId int NOT NULL, Pid int NOT NULL, strVal2 nvarchar(2048) NULL, llVal bigint NULL)");
            Execute(store, "CREATE TABLE dbo.MSSDocResults (DocId int NOT NULL PRIMARY KEY, Url nvarchar(2048) NOT NULL)");

            var pids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in Index.SelectMany(i => i.Keys).Where(k => !string.Equals(k, PathProperty, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                pids[name] = pids.Count + 1;
                Execute(admin, "INSERT INTO dbo.MSSManagedProperties (PID, FriendlyName) VALUES (@p0, @p1)", pids[name], name);
            }

            for (int docId = 1; docId <= Index.Count; docId++)
            {
                foreach (var property in Index[docId - 1])
                {
                    if (string.Equals(property.Key, PathProperty, StringComparison.OrdinalIgnoreCase))
                        Execute(store, "INSERT INTO dbo.MSSDocResults (DocId, Url) VALUES (@p0, @p1)", docId, Convert.ToString(property.Value));
                    else if (property.Value is string text)
                        Execute(store, "INSERT INTO dbo.MSSDocProps (DocId, Pid, strVal2) VALUES (@p0, @p1, @p2)", docId, pids[property.Key], text);
                    else if (property.Value != null)
                        Execute(store, "INSERT INTO dbo.MSSDocProps (DocId, Pid, llVal) VALUES (@p0, @p1, @p2)", docId, pids[property.Key],
                            property.Value is DateTime time ? time.ToFileTimeUtc() : Convert.ToInt64(property.Value));
                }
            }
        }

        private static void Execute(string connectionString, string sql, params object[] values)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
