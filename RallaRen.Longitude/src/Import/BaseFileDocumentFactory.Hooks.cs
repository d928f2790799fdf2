using System;
using System.Data;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// The part of the factory each derived factory supplies: how a document is made from a path,
    /// from a serialized file or from an index row, and how excluded, broken and nested files are
    /// dealt with while loading.
    /// </summary>
    public abstract partial class BaseFileDocumentFactory
    {
        /// <summary>
        /// <see cref="IFileDocumentFactory" />
        /// </summary>
        public abstract IFileDocument Create(string path);

        /// <summary>
        /// <see cref="IFileDocumentFactory" />
        /// </summary>
        public abstract IFileDocument Deserialize(string sFilePath, string baseDirectory);

        /// <summary>
        /// Removes a file whose content type or content class is excluded from processing.
        /// </summary>
        protected abstract void ExcludeFile(string file, string fileContentType, string fileContentClass, string path);

        /// <summary>
        /// Deals with a pending file that failed while it was matched with its metadata.
        /// </summary>
        protected abstract void HandleBrokenFile(Exception exception, string fileName);

        /// <summary>
        /// True when the pending file is the content of a container file and must not be processed.
        /// </summary>
        protected abstract bool CheckIfFileIsNestedFile(string file, DataRow drDocIDs);

        /// <summary>
        /// Builds the file document from its index row.
        /// </summary>
        protected abstract IFileDocument CreateFileDocument(DataRow drDocumentProperties, int sessionID);
    }
}
