/*
 * Contracts for checking whether a server name refers to the local import server, and for creating
 * that local ImportServer.
 */
namespace RallaRen.Longitude.Administration
{
    public interface ILocalImportServerFinder
    {
        bool IsLocalImportServer(string serverName);
    }

    public interface ILocalImportServerCreator
    {
        ImportServer CreateLocalImportServer();
    }
}
