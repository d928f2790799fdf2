/*
 * States the import server can report: idle, importing, stopped or running.
 */
namespace RallaRen.Longitude.Administration
{
    public enum ServerStatus
    {
        Idle,
        Importing,
        Stopped,
        Running
    }
}
