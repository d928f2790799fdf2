namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
    /// <summary>
    /// Provides functionality for checking database status at runtime.
    /// </summary>
    public interface IDatabaseChecker
    {
        /// <summary>
        /// Logs database status information.
        /// </summary>
        void CheckDatabaseStatus();
    }
}
