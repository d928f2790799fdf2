/*
 * Contract for a processing directory: it lists files matching a search pattern and moves a
 * document into it, returning a path string.
 */
using RallaRen.Longitude.Import;

namespace RallaRen.Longitude.Import
{
    public interface IProcessingFilesProvider
    {
        #region Public Methods
        string ProcessingDirectory
        {
            get;
        }
        
        string[] GetFiles(string searchPattern);
        string MoveFileDocument(IFileDocument document);

        #endregion Public Methods

    
    }
}
