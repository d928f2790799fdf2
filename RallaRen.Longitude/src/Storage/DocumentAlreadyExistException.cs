using System.Data.Common;

namespace RallaRen.Longitude.Storage
{
	/// <summary>
	/// Indicates that the document being inserted into an IStorageManagement object already exists.
	/// </summary>
	public class DocumentAlreadyExistException : StorageException
	{
		/// <summary>
		/// Intializes an instance of <see cref="DocumentAlreadyExistException"/>
		/// </summary>
		/// <param name="innerException">The exception wrapped by this exception</param>
		public DocumentAlreadyExistException(DbException innerException)
			: this(innerException.Message, innerException, null)
		{}

		/// <summary>
		/// Intializes an instance of <see cref="DocumentAlreadyExistException"/>
		/// </summary>
		/// <param name="d">The document being inserted</param>
		public DocumentAlreadyExistException(Document d)
			: base("Document already exists.", d)
		{}

		/// <summary>
		/// Intializes an instance of <see cref="DocumentAlreadyExistException"/>
		/// </summary>
		/// <param name="innerException">The exception wrapped by this exception</param>
		/// <param name="d">The document being inserted</param>
		public DocumentAlreadyExistException(DbException innerException, Document d)
			: this(innerException.Message, innerException, d)
		{}

		/// <summary>
		/// Intializes an instance of <see cref="DocumentAlreadyExistException"/>
		/// </summary>
		/// <param name="msg">The exception message</param>
		/// <param name="ex">The exception wrapped by this exception</param>
		/// <param name="d">The document being inserted</param>
		public DocumentAlreadyExistException(string msg, DbException ex, Document d) : base(msg, ex, d)
		{}
	}
}
