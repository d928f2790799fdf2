using RallaRen.CewsFileFilter;

namespace RallaRen.FastProxyService
{
    /// <summary>
    /// Interface to define a common method to process any functionality that requires a FileItem instance as input
    /// </summary>
    public interface IRuleAction
    {
        /// <summary>
        /// Method to execute certain functionality based on the properties
        /// of the FileItem instance run through it
        /// </summary>
        /// <param name="file"></param>
        void ProcessFile(FileItem file);
    }
}
