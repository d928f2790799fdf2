/*
 * Returns the pending file paths found in a given folder.
 */
using RallaRen.Data;

namespace RallaRen.Longitude.Import
{
    public interface IPendingFilesProvider
    {
        string[] LoadPendingFiles(string folderPath);
    }
}
