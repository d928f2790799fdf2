/*
 * Reports a failed connection to the preview cache database by formatting the given name into its
 * message and keeping the underlying error as the inner exception.
 */
using RallaRen.SmartPreviews.DAL.Repositories.Exceptions;
using System;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer.Exceptions
{
    [Serializable()]
    public class UnableToConnectPreviewDBException : PreviewStorageException
    {
        private const string UNABLE_TO_CONNECT_PREVIEWDB = "Unable to connect to Preview Cache Database - {0}";

        public UnableToConnectPreviewDBException(string PreviewDBName, Exception ex)
            : base(string.Format(UNABLE_TO_CONNECT_PREVIEWDB, PreviewDBName), ex)
        {
        }
    }
}
