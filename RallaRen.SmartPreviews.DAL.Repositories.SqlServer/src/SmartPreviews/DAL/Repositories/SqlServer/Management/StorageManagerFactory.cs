/*
 * Builds a SqlStorageManager for a given preview storage connection string by wrapping it in a
 * SimpleConnectionStringProvider, which the manager reads once when it is constructed.
 */
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.SmartPreviews.DAL.Repositories.Management;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer.Management
{
    public class StorageManagerFactory : IStorageManagerFactory
    {
        public IStorageManager GetInstance(string previewStorageConnectionString)
        {
            return new SqlStorageManager(new SimpleConnectionStringProvider(previewStorageConnectionString));
        }
    }
}
