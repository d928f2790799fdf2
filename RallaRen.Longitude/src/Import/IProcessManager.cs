/*
 * Contract to start and stop watching, and to stop creating, for processes.
 */
namespace RallaRen.Longitude.Import
{
    public interface IProcessManager
    {
        #region Public Methods

        void StartWatching();

        void StopCreating();

        void StopWatching();

        #endregion Public Methods
    }
}
