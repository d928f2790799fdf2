/*
 * Builds the document-deletion stored-procedure commands. The static constructor creates
 * parameter-free templates once, and each public method returns a clone of one. When a single
 * document is targeted, the command also gets the MD5 hash of its URL. The hash is made the same
 * way as in ConceptStoredProcedures (UTF-8 bytes, MD5, 16-byte binary), so both identify a
 * document by the same value.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.Longitude.Storage.SqlServer
{
	/// <summary>
	/// Provides static method access to prepared commands for the document storage manager.
	/// </summary>
	internal static class StorageManagementCommands
	{
        private const int Md5HashSize = 16;
        private const string DeleteDocumentSpName = "sp_DeleteDocument";
		private const string DeleteAllDocumentsSpName = "sp_DeleteAllDocuments";

		public const string DocumentUrlHashParameterName = "@documentUrlHash";

        static SqlCommand DeleteDocumentTemplate;
		static SqlCommand DeleteAllDocumentsTemplate;

		#region Constructors
		
		static StorageManagementCommands()
		{
			BuildTemplates();
		}

		#endregion

		#region Methods

		private static void BuildTemplates()
		{
			DeleteDocumentTemplate = new SqlCommand();
			DeleteDocumentTemplate.CommandType = CommandType.StoredProcedure;
			DeleteDocumentTemplate.CommandText = DeleteDocumentSpName;

			DeleteAllDocumentsTemplate = new SqlCommand();
			DeleteAllDocumentsTemplate.CommandType = CommandType.StoredProcedure;
			DeleteAllDocumentsTemplate.CommandText = DeleteAllDocumentsSpName;
		}

		public static DbCommand GetDeleteDocumentCommand(IStoredDocument d)
		{
			SqlCommand result = DeleteDocumentTemplate.Clone();
			result.Parameters.Add(CreateDocumentUrlHashParameter(d.DocumentUrl));
			return result;
		}

		public static DbCommand GetDeleteAllDocumentsCommand()
		{
			DbCommand result = DeleteAllDocumentsTemplate.Clone();
			// This is set on the clone only, so the template keeps SqlCommand's default 30-second
			// timeout. Deleting all documents gets 180 seconds instead.
			result.CommandTimeout = 180; //seconds
			return result;
		}

		#region private methods

		private static SqlParameter CreateDocumentUrlHashParameter(string url)
		{
			SqlParameter result = new SqlParameter();
			result.ParameterName = DocumentUrlHashParameterName;
			result.SqlDbType = SqlDbType.Binary;
			result.Size = Md5HashSize;
			result.Value = ComputeHash(url);
			return result;
		}

		/// <summary>
		/// The string is encoded as UTF-8 before MD5, so a URL with non-ASCII characters is hashed
		/// over its multi-byte encoding. A null string throws in GetBytes.
		/// </summary>
		private static byte[] ComputeHash(string str)
		{
			MD5CryptoServiceProvider md5Alg = new MD5CryptoServiceProvider();
			byte[] array = Encoding.UTF8.GetBytes(str);
			return md5Alg.ComputeHash(array);
		}
		#endregion
		#endregion
	}
}
