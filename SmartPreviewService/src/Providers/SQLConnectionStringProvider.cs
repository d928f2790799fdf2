/*
 * Reads the connection string from configuration once, in the constructor, and returns that same
 * cached value on every GetConnectionString call.
 */
using RallaRen.Library.DAL.Configuration;
using SmartPreview.Common.Utils;

namespace SmartPreviewService.Providers
{
    /// <summary>
    /// Obtains the SQL connection strings
    /// </summary>
	public class SQLConnectionStringProvider : ISqlConnectionStringProvider
    {
        /// <summary>
        /// Stays empty only until the constructor assigns the configured value.
        /// </summary>
        private string _connectionString = string.Empty;

        public SQLConnectionStringProvider()
        {
            _connectionString = Util.GetConfiguration(ConfigInfo.SearchConextOpenWhiteConnectionString);
        }

        public string GetConnectionString()
        {
            return _connectionString;
        }
    }
}
