namespace RallaRen.SmartPreviews.DAL.Repositories.Management
{
    /// <summary>
    /// Methods that the storage must support
    /// </summary>
    public interface IStorageManager
    {
        /// <summary>
        /// Creation and upgrade are separate operations on one storage.
        /// </summary>
        void CreateStorage();
        void UpgradeStorage();
        /// <summary>
        /// Returns a connection string form meant for display.
        /// </summary>
        string GetDisplayableConnectionString();
    }
}
