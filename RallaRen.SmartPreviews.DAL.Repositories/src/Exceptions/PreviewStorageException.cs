using System;

namespace RallaRen.SmartPreviews.DAL.Repositories.Exceptions
{
    /// <summary>
    /// Exception during preparing or fetching a preview.
    /// </summary>
    [Serializable]
    public class PreviewStorageException : ApplicationException
    {
		/// <summary>
		/// Initializes an instance of the <see cref="PreviewStorageException"/> class.
		/// </summary>
		public PreviewStorageException(string message) : base(message)
		{ 
		}

		/// <summary>
		/// Initializes an instance of the <see cref="PreviewStorageException"/> class.
		/// </summary>
		public PreviewStorageException(string message, System.Exception ex) : base(message, ex)
		{ 
		}
    }
}
