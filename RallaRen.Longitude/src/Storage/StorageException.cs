using System;
using System.Data.Common;

namespace RallaRen.Longitude.Storage
{
	/// <summary>
	/// Indicates that there was an error accessing a document management store
	/// </summary>
	public class StorageException : ApplicationException
	{
		/// <summary>
		/// Used when only an inner exception is supplied, so callers get a generic message rather
		/// than the inner one.
		/// </summary>
		private const string GeneralExceptionMessage = "An unexpected exception occured while accessing the cache";
		private Document m_Document;

		/// <summary>
		/// Initializes the exception.
		/// </summary>
		/// <param name="innerException">The exception being wrapped.</param>
		public StorageException(Exception innerException)
			: this(GeneralExceptionMessage, innerException, null)
		{}

		/// <summary>
		/// Initialized the exception.
		/// </summary>
		/// <param name="msg">A message which will be carried by this exception.</param>
		public StorageException(string msg, Document d)
			: this(msg, null, d)
		{}

		/// <summary>
		/// Initialized the exception.
		/// </summary>
		/// <param name="msg">A message which will be carried by this exception.</param>
		public StorageException(string msg)
			: this(msg, null, null)
		{}

		/// <summary>
		/// Initialized the exception.
		/// </summary>
		/// <param name="msg">A message which will be carried by this exception.</param>
		/// <param name="innerException">The exception being wrapped.</param>
		public StorageException(string msg, Exception innerException)
			: this(msg, innerException, null)
		{}

		/// <summary>
		/// Initialized the exception.
		/// </summary>
		/// <param name="msg">A message which will be carried by this exception.</param>
		/// <param name="innerException">The exception being wrapped.</param>
		/// <param name="d">The document for which the exception occurred.</param>
		public StorageException(string msg, Exception innerException, Document d)
			: base(msg, innerException)
		{
			// May be null when the error is not tied to a specific document.
			m_Document = d;
		}

		/// <summary>
		/// Gets the document for which the exception occurred.
		/// </summary>
		public Document Document
		{
			get { return m_Document; }
		}
	}
}
