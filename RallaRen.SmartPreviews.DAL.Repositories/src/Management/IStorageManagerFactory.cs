namespace RallaRen.SmartPreviews.DAL.Repositories.Management
{
    /// <summary>
    /// Simple factory to create instances of IStorageManager
    /// </summary>
    public interface IStorageManagerFactory
    {
        /// <summary>
        /// One manager instance per storage connection string.
        /// </summary>
        IStorageManager GetInstance(string storageConnectionString);
    }
}
