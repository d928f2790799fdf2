/*
 * Version 6.7 step, selected by its V_6_7 namespace when the stored version is below 6.7; it only
 * records 6.7 as the storage version.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.Management;
using RallaRen.SmartPreviews.DAL.Repositories.Management;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.UpgradeSteps.V_6_7
{
    class UpgradeStep : IUpgradeStep
    {
        private readonly ILogManager _logManager;

        public UpgradeStep(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public void Perform(string connectionString)
        {
            var repository = new StorageMetadataRepository(connectionString, _logManager);
            // Matching the namespace version keeps reruns from repeating this step.
            repository.UpdateVersion("6.7");
        }
    }
}
