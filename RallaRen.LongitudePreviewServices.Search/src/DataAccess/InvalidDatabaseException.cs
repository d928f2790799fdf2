/*
 * Exception carrying a message plus the exception that caused it.
 */
using System;

namespace RallaRen.LongitudePreviewServices.Search.DataAccess
{
    public class InvalidDatabaseException : Exception
    {
        /// <summary>
        /// Base Exception stores the cause as InnerException.
        /// </summary>
        public InvalidDatabaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
