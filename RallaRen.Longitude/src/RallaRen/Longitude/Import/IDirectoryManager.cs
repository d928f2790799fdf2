/*
 * Contract for checking whether a directory exists and for creating one.
 */
namespace RallaRen.Longitude.Import
{
    public interface IDirectoryManager
    {
        bool Exists(string path);
        void CreateDirectory(string path);
    }
}
