namespace RallaRen.SmartPreviews.DAL.Repositories.Management
{
    /// <summary>
    /// Methods that the storage must support
    /// </summary>
    public interface IStorageMetadataRepository
    {
        /// <summary>
        /// Version is kept as a string, not a number.
        /// </summary>
        string GetVersion();
        void UpdateVersion(string version);
    }
}
