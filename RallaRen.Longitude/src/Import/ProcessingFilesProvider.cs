/*
 * Lists the files in a fixed processing directory through FastDirectoryEnumerator and returns
 * their paths, and moves documents into that directory by delegating to each document's Move.
 */
using System.Linq;
using CodeProject;

namespace RallaRen.Longitude.Import
{
    public class ProcessingFilesProvider : IProcessingFilesProvider
    {
        public string ProcessingDirectory { get; private set; }

        public ProcessingFilesProvider(string processingDirectory)
        {
            ProcessingDirectory = processingDirectory;
        }

        public string[] GetFiles(string searchPattern)
        {
            return FastDirectoryEnumerator.EnumerateFiles(ProcessingDirectory, searchPattern).Select(a => a.Path).ToArray();
        }

        public string MoveFileDocument(IFileDocument document)
        {
            // Returns whatever string the document's Move gives back.
            return document.Move(ProcessingDirectory);
        }
    }
}
