namespace RallaRen.Longitude.Storage
{
	/// <summary>
	/// The result of a document-update operation
	/// </summary>
	public class UpdateResults
	{
		/// <summary>
		/// An array containing the documents which were successfully updated.
		/// </summary>
		public readonly Document[] DocumentsUpdated;

		/// <summary>
		/// An array containing the documents which could not be updated, because
		/// the document under which they were stored in Longitude was not found
		/// when performing the update.
		/// </summary>
		public readonly Document[] DocumentsNotFound;

		/// <summary>
		/// An array containing the documents which could not be updated, because the
		/// version of the document in Longitude was more recent than the version
		/// presented in the UpdateSessionBegin operation.
		/// </summary>
		public readonly Document[] OutDatedDocuments;

		/// <summary>
		/// Initializes the result.
		/// </summary>
		/// <param name="updated">The list of documents that were successfully updated.</param>
		/// <param name="notFound">The list of documents that could not be updated because the
		/// existing document version in Longitude was not found.</param>
		/// <param name="outDated">The list of documents that could not be updated because the version of
		/// the document in Longitude was more recent than the version being updated.</param>
		public UpdateResults(Document[] updated, Document[] notFound, Document[] outDated)
		{
			// The arrays are stored as given, not copied, so the caller and this result share
			// them; null is accepted for any of the three.
			DocumentsUpdated = updated;
			DocumentsNotFound = notFound;
			OutDatedDocuments = outDated;
		}
	}
}
