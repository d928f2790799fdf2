/*
 * Holds one scope's id batch bounds and the lock guarding them.
 */
namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    internal class ScopeState
    {
        public long HighestIdAvailableInBatch;
        public long LastId;
        public readonly object IdGenerationLock = new object();
    }
}
