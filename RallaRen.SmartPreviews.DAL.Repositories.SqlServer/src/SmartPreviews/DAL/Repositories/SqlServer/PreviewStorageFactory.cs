/*
 * Creates SQL-backed preview storage, either directly from a connection string or by looking up
 * which preview database a document URI maps to in configuration storage and opening that one.
 */
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Exceptions;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
    public class PreviewStorageFactory : IPreviewStorageFactory
    {
        private readonly ILogManager _logManager;

        public PreviewStorageFactory(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IPreviewStorage GetInstance(string connectionString)
        {
            // Each call builds a new storage instance; all share the factory's log manager.
            return new SQLPreviewStorage(connectionString,_logManager);
        }

        public IPreviewStorage GetInstance(string connectionString, string documentUri)
        {
              var sqlConfigStorage = ConfigurationStorageFactory.GetInstance(connectionString);

              var mapping = sqlConfigStorage.GetContentSourcePreviewMappingByDocumentUri(documentUri);
              // Without a mapping for the URI there is no database to open, so the lookup failure
              // is raised as PreviewDatabaseNotAvailableException.
              if (mapping == null)
              {
                throw new PreviewDatabaseNotAvailableException(documentUri);
              }
              
              return GetInstance(mapping.ConnectionString);
        }            
    }
}
