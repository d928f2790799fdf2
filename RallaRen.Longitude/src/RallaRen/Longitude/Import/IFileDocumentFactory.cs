/*
 * Contract for building file documents: it loads a batch of paths into a LoadResult, deserializes
 * one relative to a base directory, or creates one from a path.
 */
using RallaRen.Longitude.Import;
using RallaRen.Longitude.SharepointProvider;

namespace RallaRen.Longitude.Import
{
    public interface IFileDocumentFactory
    {
        #region Properties

        IIndexReader SharePointIndexReader { get; set; }

        #endregion Properties

        #region Public Methods

        LoadResult Load(string[] files);

        IFileDocument Deserialize(string sFilePath, string baseDirectory);

        IFileDocument Create(string path);

        #endregion Public Methods
    }
}
