/*
 * Upgrade step for version 6.6, found by UpgradeStepsProvider through its V_6_6 namespace; it
 * changes nothing else and only stamps 6.6 into StorageMetadata.
 */
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.Management;
using RallaRen.SmartPreviews.DAL.Repositories.Management;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.UpgradeSteps.V_6_6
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
            // The stamp matches the namespace version, so a later upgrade skips this step.
            repository.UpdateVersion("6.6");
        }
    }
}
