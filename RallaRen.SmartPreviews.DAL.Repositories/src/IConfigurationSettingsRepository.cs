/*
 * Declares reads of configuration settings and a read-write storage type chosen from three
 * backends.
 */
namespace RallaRen.SmartPreviews.DAL.Repositories
{
    /// <summary>
    /// Repository for Configuration Settings
    /// </summary>
    public interface IConfigurationSettingsRepository
    {
        StorageType GetStorageType();
        void SetStorageType(StorageType value);
        string GetConfigurationStorageConnectionString();
        string GetLicense();
    }

    public enum StorageType
    {
        /// <summary>
        /// Explicit values fix each member's integer regardless of declaration order.
        /// </summary>
        SqlServer = 0,
        Azure = 1,
        Amazon = 2
    }
}
