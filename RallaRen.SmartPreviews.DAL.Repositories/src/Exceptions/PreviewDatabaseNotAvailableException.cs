using System;

namespace RallaRen.SmartPreviews.DAL.Repositories.Exceptions
{
    /// <summary>
    /// Exception for the case when the Preview Database is not available.
    /// </summary>
    public class PreviewDatabaseNotAvailableException : PreviewStorageException
    {
        // message during throwing exception
        private const string PREVIEW_DATABASE_NOT_AVAILABLE = "Preview Database is not available";

        // message during throwing exception
        private const string PREVIEW_DATABASE_NOT_AVAILABLE_2 = "Preview Database is not available for Content Source '{0}'";

        /// <summary>
        /// Initializes an instance of the <see cref="PreviewDatabaseNotAvailableException"/> class.
        /// </summary>
        public PreviewDatabaseNotAvailableException() : base(PREVIEW_DATABASE_NOT_AVAILABLE)
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="PreviewDatabaseNotAvailableException"/> class.
        /// </summary>
        public PreviewDatabaseNotAvailableException(string contentSourceName) : base(string.Format(PREVIEW_DATABASE_NOT_AVAILABLE_2, contentSourceName))
        {
            // Only this constructor sets ContentSourceName; the parameterless one leaves it null,
            // so callers must allow for a missing source name. The name is also formatted into the
            // message, so a null name yields an empty gap there.
            this.ContentSourceName = contentSourceName;
        }

        /// <summary>
        /// The name of the content source.
        /// </summary>
        public string ContentSourceName { get; private set; }
    }
}
