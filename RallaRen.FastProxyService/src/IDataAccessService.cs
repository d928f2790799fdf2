using System;
using System.Data.SqlTypes;

namespace RallaRen.FastProxyService
{
    /// <summary>
    /// Interface which provides functions to access a database
    /// with the required stored procedures.
    /// </summary>
    public interface IDataAccessService
    {
        /// <summary>
        /// Returns list of targeted file shares
        /// </summary>
        /// <returns>array of file share names</returns>
        string[] GetTargetFileShares();

        /// <summary>
        /// The last-modified time is a SqlDateTime, so callers need to map a missing date to
        /// SqlDateTime.Null; fileSize is an int, so it caps the size that can be recorded.
        /// </summary>
        DocumentIdentifier SaveCrawledDocumentMetadata(int sessionId, Guid longitudeIdentifier, string documentUrl, int fileSize, SqlDateTime lastModifiedTime, string contentType, string contentClass, byte[] md5hash);
    }
}
