namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer.DatabaseUpgradeScripts
{
    /// <summary>
    /// Marks the namespace under which VersionManager looks for the advanced upgrade steps
    /// (V_[major]_[minor].[DatabaseType].UpgradeStep).
    /// </summary>
    public static class UpgradeStepsNamespaceLocator
    {
    }
}
