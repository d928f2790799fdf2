/*
 * Declares one upgrade action applied against a storage connection string.
 */
namespace RallaRen.SmartPreviews.DAL.Repositories.Management
{
    public interface IUpgradeStep
    {
        void Perform(string connectionString);
    }
}
