/*
 * Derives database connection details from one configured connection string and refuses most other
 * configuration operations with NotSupportedException. LongitudeDatabaseName and
 * LongitudeServerName each re-read that string and parse it with SqlConnectionStringBuilder on
 * every access, so nothing is cached. ChangeDatabaseProperties(string) raises ConnectionUpdated
 * before it throws.
 */
using Microsoft.Data.SqlClient;
using RallaRen.Library.DAL.Configuration;

using SmartPreview.Common.Utils;

namespace SmartPreviewService.Managers
{
    public class DBConfigurationManager : IConfigurationManager
    {
        public T ReadXmlFile<T>(string filename)
        {
            throw new System.NotSupportedException();
        }
       
        public bool AntlrCallsThreadSafe
        {
            get
            {
                return false;
            }
        }
        
        public void ChangeDatabaseProperties(string connectionString)
        {
            // Any ConnectionUpdated handlers run with null event args, and the exception then
            // reaches the caller.
            ConnectionUpdated?.Invoke(this, null);
            throw new System.NotSupportedException();
        }

        public void ChangeDatabaseProperties(string serverName, string databaseName)
        {
            throw new System.NotSupportedException();
        }

        public string ConfigurationDirectory
        {
            get { throw new System.NotSupportedException(); }
        }
        
        public event System.EventHandler ConnectionUpdated;

        public string LongitudeDatabaseConnectionString
        {
            get 
            {
                return Util.GetConfiguration(ConfigInfo.dbConnectionString);
            }
        }

        public string LongitudeDatabaseName
        {
            get 
            {
                var connectionStringConfig = LongitudeDatabaseConnectionString;
                // For "Data Source=srv;Initial Catalog=db" this yields "db", and an absent Initial
                // Catalog yields an empty string; a malformed string throws while building.
                var db = new SqlConnectionStringBuilder(connectionStringConfig);
                return db.InitialCatalog;
            }
        }

        public string LongitudeServerName
        {
            get
            {
                var connectionStringConfig = LongitudeDatabaseConnectionString;
                var db = new SqlConnectionStringBuilder(connectionStringConfig);
                return db.DataSource;
            }
        }
    }
}
