/*
 * Four lifecycle states of a process manager, numbered 0 to 3.
 */
namespace RallaRen.Library.DocumentPreviewManager
{
    public enum ProcessManagerState
    {
        Starting = 0,
        Running = 1,
        Stopping = 2,
        Stopped = 3,
    }
}
