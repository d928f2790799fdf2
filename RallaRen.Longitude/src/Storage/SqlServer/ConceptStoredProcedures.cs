/*
 * Builds SqlCommand objects for the concept stored procedures. The static constructor prepares one
 * parameter-free template per procedure, and each public method clones a template and attaches new
 * parameters. A document is passed to the database as an MD5 hash of its URL rather than the URL
 * text, so every command that targets a document carries the same 16-byte binary parameter. The
 * returned commands have no connection, so the caller must set one and execute them.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.Longitude.Storage.SqlServer
{
	/// <summary>
	/// Provides access to SQL statments and stored procedures needed to retrieve and edit contents of the Concepts table.
	/// </summary>
	internal class ConceptStoredProcedures
	{
        #region Constants
        
        /// <summary>
        /// Length in bytes of an MD5 digest, used as the fixed size of the binary URL-hash
        /// parameter.
        /// </summary>
        private const int Md5HashSize = 16;
        private const string GetConceptsSpName = "sp_GetConcepts";
        private const string GetConceptsCountSpName = "sp_GetConceptsCount";
        private const string DeleteConceptSpName = "sp_DeleteConcept";
        private const string DeleteAllConceptsSpName = "sp_DeleteAllConcepts";

		public const string DocumentUrlParameterName = "@documentUrl";
		public const string DocumentUrlHashParameterName = "@documentUrlHash";
		public const string SortExpressionParameterName = "@sortExpression";
		public const string StartRowIndexParamterName = "@startRowIndex";
		public const string MaximumRowsParameterName = "@maximumRows";
		public const string ConceptParameterName = "@concept";
        #endregion


		#region Fields

		/// <summary>
		/// These templates hold only the command type and procedure name and are never handed out
		/// directly. Because callers only get clones, parameters added for one call never show up
		/// on another call's command.
		/// </summary>
		private static SqlCommand GetConceptsTemplate;
		private static SqlCommand GetConceptsCountTemplate;
		private static SqlCommand DeleteConceptTemplate;
		private static SqlCommand DeleteAllConceptsTemplate;

		#endregion



		#region Constructors

		static ConceptStoredProcedures()
		{
			GetConceptsTemplate = new SqlCommand();
			GetConceptsTemplate.CommandType = CommandType.StoredProcedure;
			GetConceptsTemplate.CommandText = GetConceptsSpName;

			GetConceptsCountTemplate = new SqlCommand();
			GetConceptsCountTemplate.CommandType = CommandType.StoredProcedure;
			GetConceptsCountTemplate.CommandText = GetConceptsCountSpName;

			DeleteConceptTemplate = new SqlCommand();
			DeleteConceptTemplate.CommandType = CommandType.StoredProcedure;
			DeleteConceptTemplate.CommandText = DeleteConceptSpName;

			DeleteAllConceptsTemplate = new SqlCommand();
			DeleteAllConceptsTemplate.CommandType = CommandType.StoredProcedure;
			DeleteAllConceptsTemplate.CommandText = DeleteAllConceptsSpName;
		}

		#endregion

		#region Methods
		public static SqlCommand GetConceptsCommand(IStoredDocument document, string sortExpression, int startIndex, int maxConcepts)
		{
			// Parameters are added only to the clone, so the template stays empty. Nothing here
			// checks startIndex or maxConcepts, so zero or negative values reach the procedure
			// exactly as given.
			SqlCommand result = GetConceptsTemplate.Clone();
			result.Parameters.Add(CreateDocumentUrlHashParameter(document.DocumentUrl));
			result.Parameters.Add(CreateSortExpressionParameter(sortExpression));
			result.Parameters.Add(CreateStartRowIndexParameter(startIndex));
			result.Parameters.Add(CreateMaximumRowsParameter(maxConcepts));
			return result;
		}

		public static SqlCommand GetConceptsCountCommand(IStoredDocument document)
		{
			SqlCommand result = GetConceptsCountTemplate.Clone();
			result.Parameters.Add(CreateDocumentUrlHashParameter(document.DocumentUrl));
			return result;
		}
		
		/// <summary>
		/// The URL hash comes from c.Document.DocumentUrl, so c.Document must be set before
		/// calling. The concept text goes into a parameter declared as NVarChar with size 100.
		/// </summary>
		public static SqlCommand DeleteConceptCommand(Concept c)
		{
			SqlCommand result = DeleteConceptTemplate.Clone();
			result.Parameters.Add(CreateDocumentUrlHashParameter(c.Document.DocumentUrl));
			result.Parameters.Add(CreateConceptParameter(c.Text));
			return result;
		}

		/// <summary>
		/// No parameters are needed, so the clone is returned as it is.
		/// </summary>
		public static SqlCommand DeleteAllConceptsCommand()
		{
			return DeleteAllConceptsTemplate.Clone();
		}

		#region private methods
		private static SqlParameter CreateDocumentUrlHashParameter(string documentUrl)
		{
			// The URL is encoded as UTF-8 before hashing, so the same URL always gives the same 16
			// bytes. A null URL makes GetBytes throw before any parameter is created.
			MD5CryptoServiceProvider md5Alg = new MD5CryptoServiceProvider();
			byte[] urlBytes = Encoding.UTF8.GetBytes(documentUrl);
			byte[] urlHash = md5Alg.ComputeHash(urlBytes);
			SqlParameter result = new SqlParameter();

			result.ParameterName = DocumentUrlHashParameterName;
			result.SqlDbType = SqlDbType.Binary;
			result.Size = Md5HashSize;
			result.Value = urlHash;
			return result;
		}

		private static SqlParameter CreateSortExpressionParameter(string sortExpression)
		{
			return new SqlParameter(SortExpressionParameterName, SqlDbType.NVarChar, 1000) { Value = sortExpression };
		}

		private static SqlParameter CreateStartRowIndexParameter(int startIndex)
		{
			return new SqlParameter(StartRowIndexParamterName, SqlDbType.Int) { Value = startIndex };
		}
		private static SqlParameter CreateMaximumRowsParameter(int maxConcepts)
		{
			return new SqlParameter(MaximumRowsParameterName, SqlDbType.Int) { Value = maxConcepts };
		}

		private static SqlParameter CreateConceptParameter(string concept)
		{
			return new SqlParameter(ConceptParameterName, SqlDbType.NVarChar, 100) { Value = concept };
		}
		#endregion
		#endregion
	}
}
