/*
 * Stores a user's research notebook of saved document pages, with their tags, ordering and
 * previews, through SQL Server stored procedures. Each public method builds a command named after
 * a procedure with CreateCommand and adds typed parameters. It then attaches a connection from
 * OpenConnection, executes, and disposes both through nested using blocks. Rows are mapped by
 * GenerateItem for the notebook view and by GenerateExcelItem for the export, which reads fewer
 * columns. The tag, order and delete calls all pass the same five values: user id, processed
 * document id, Lucene document id, page number and snippet document id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;
using RallaRen.Library.DAL.Configuration;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
	public class ResearchNotebookRepository : BaseRepository<NotebookPage>, IResearchNotebookRepository
	{

		/// <summary>
		/// Column names read by the two row mappers and by GetTags. Columns are looked up by name,
		/// so each procedure's result set must use these exact names.
		/// </summary>
		private const string USER_ID_COLUMN_NAME = "UserId";
		private const string PROCESSED_DOCUMENT_ID_COLUMN_NAME = "ProcessedDocumentId";
		private const string LUCENE_DOCUMENT_ID_COLUMN_NAME = "LuceneDocumentId";
		private const string PAGE_NUMBER_COLUMN_NAME = "PageNumber";
		private const string SNIPPET_DOCUMENT_ID_COLUMN_NAME = "SnippetDocumentId";
		private const string CREATED_COLUMN_NAME = "Created";
		private const string DOCUMENT_URI_COLUMN_NAME = "DocumentUri";
		private const string DOCUMENT_TITLE_COLUMN_NAME = "DocumentTitle";
		private const string PREVIEW_COLUMN_NAME = "Preview";
		private const string TAGS_COLUMN_NAME = "Tags";
		private const string SNIPPET_DOCUMENT_URI_COLUMN_NAME = "SnippetDocumentUri";
		private const string ORDER_COLUMN_NAME = "Order";

		public ResearchNotebookRepository(ISqlConnectionStringProvider connectionStringProvider) : base(connectionStringProvider) { }


		protected override string GetAllItemsCommandName
		{
			get
			{
				// Any read of this property throws, so the base class's list-all path cannot be
				// used here. Lists come from GetUserNotebook and GetDataForExportToExcel instead.
				throw new InvalidOperationException("ResearchNotebookRepository does not implement GetAllItemsCommandName.");
			}
		}

		/// <summary>
		/// Maps one full notebook row. The preview is built from the Buffer of the column's
		/// SqlBytes. SnippetDocumentUri goes through Convert.ToString, so a NULL there does not
		/// throw, while the other direct casts do.
		/// </summary>
		protected override NotebookPage GenerateItem(SqlDataReader reader)
		{
			// Created may come back as DateTimeOffset or DateTime, depending on the column type.
			// An offset value is converted to local time before its DateTime is taken: for
			// example, 10:00 +00:00 read on a machine at +02:00 becomes 12:00.
			var item = new NotebookPage
			{
				UserID = (Guid)reader[USER_ID_COLUMN_NAME],
				ProcessedDocumentId = (int)reader[PROCESSED_DOCUMENT_ID_COLUMN_NAME],
				LuceneDocumentid = (int)reader[LUCENE_DOCUMENT_ID_COLUMN_NAME],
				PageNumber = (int)reader[PAGE_NUMBER_COLUMN_NAME],
				SnippetDocumentId = (int)reader[SNIPPET_DOCUMENT_ID_COLUMN_NAME],
				Created = (!reader[CREATED_COLUMN_NAME].GetType().Equals(typeof(DateTimeOffset))) ? 
				          (DateTime)reader[CREATED_COLUMN_NAME] : ((DateTimeOffset)reader[CREATED_COLUMN_NAME]).ToLocalTime().DateTime,
				DocumentUri = (string)reader[DOCUMENT_URI_COLUMN_NAME],
				DocumentTitle = (string)reader[DOCUMENT_TITLE_COLUMN_NAME],
				Preview = new NotebookPagePreview(reader.GetSqlBytes(reader.GetOrdinal(PREVIEW_COLUMN_NAME)).Buffer),
				SnippetDocumentUri = Convert.ToString(reader[SNIPPET_DOCUMENT_URI_COLUMN_NAME]),
				Order = (int)reader[ORDER_COLUMN_NAME]
			};

			return item;
		}

		/// <summary>
		/// Uses the same casts as GenerateItem but skips the snippet id, snippet URI and preview
		/// columns, so the export procedure does not need to return them.
		/// </summary>
		private NotebookPage GenerateExcelItem(SqlDataReader reader)
		{
			var item = new NotebookPage
			{
				UserID = (Guid)reader[USER_ID_COLUMN_NAME],
				ProcessedDocumentId = (int)reader[PROCESSED_DOCUMENT_ID_COLUMN_NAME],
				LuceneDocumentid = (int)reader[LUCENE_DOCUMENT_ID_COLUMN_NAME],
				PageNumber = (int)reader[PAGE_NUMBER_COLUMN_NAME],
				Created = (!reader[CREATED_COLUMN_NAME].GetType().Equals(typeof(DateTimeOffset))) ?
							  (DateTime)reader[CREATED_COLUMN_NAME] : ((DateTimeOffset)reader[CREATED_COLUMN_NAME]).ToLocalTime().DateTime,
				DocumentUri = (string)reader[DOCUMENT_URI_COLUMN_NAME],
				DocumentTitle = (string)reader[DOCUMENT_TITLE_COLUMN_NAME],
				Order = (int)reader[ORDER_COLUMN_NAME]
			};

			return item;
		}

		public List<NotebookPage> GetUserNotebook(Guid userId, string searchTag)
		{
			List<NotebookPage> items = new List<NotebookPage>();

			// A null or empty tag selects the unfiltered procedure; any other tag is sent to the
			// filtering procedure as NVarChar(200).
			if (string.IsNullOrEmpty(searchTag))
			{
				using (var cmd = CreateCommand("sp_GetUserNotebook"))
				{
					cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = userId;

					using (var conn = OpenConnection())
					{
						cmd.Connection = conn;
						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								// Both branches map rows with GenerateItem, so both procedures
								// must return the full column set it reads.
								items.Add(this.GenerateItem(reader));
							}
						}
					}
				}
			}
			else
			{
				using (var cmd = CreateCommand("sp_GetUserNotebookFilterByTags"))
				{
					cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = userId;
					cmd.Parameters.Add("@searchTag", SqlDbType.NVarChar, 200).Value = searchTag;

					using (var conn = OpenConnection())
					{
						cmd.Connection = conn;
						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								// Rows keep the order in which the procedure returns them; nothing
								// here sorts them.
								items.Add(this.GenerateItem(reader));
							}
						}
					}
				}
			}

			return items;
		}

		public void AddNotebookPage(NotebookPage page)
		{
			using (var cmd = CreateCommand("sp_AddResearchNote"))
			{
				cmd.Parameters.Add("@userId", SqlDbType.UniqueIdentifier).Value = page.UserID;
				cmd.Parameters.Add("@documentUri", SqlDbType.NVarChar, 2100).Value = page.DocumentUri;
				cmd.Parameters.Add("@documentTitle", SqlDbType.NVarChar, 300).Value = page.DocumentTitle;
				cmd.Parameters.Add("@processedDocumentId", SqlDbType.Int).Value = page.ProcessedDocumentId;
				cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = page.LuceneDocumentid;
				cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = page.PageNumber;
				cmd.Parameters.Add("@snippetDocumentId", SqlDbType.Int).Value = page.SnippetDocumentId;
				// @preview is always sent as NULL; the page's Preview is not written by this call.
				cmd.Parameters.Add("@preview", SqlDbType.VarBinary).Value = DBNull.Value;

				// A null SnippetDocumentUri is sent as DBNull.Value, because a parameter whose
				// Value is plain null counts as not supplied.
				cmd.Parameters.Add("@snippetDocumentUri", SqlDbType.NVarChar, 100).Value =
					(page.SnippetDocumentUri != null) ? (page.SnippetDocumentUri) : (object)DBNull.Value;

				// The procedure fills @created as an output parameter. It is read after
				// ExecuteNonQuery and copied onto the caller's page, and the DateTime cast throws
				// if the procedure leaves it NULL.
				cmd.Parameters.Add("@created", SqlDbType.DateTime).Direction = ParameterDirection.Output;


				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
					page.Created = (DateTime)cmd.Parameters["@created"].Value;
				}
			}
		}

		public void AddTags(NotebookPage page, string tagsList)
		{
			using (var cmd = CreateCommand("sp_AddTagsToResearchNote"))
			{
				cmd.Parameters.Add("@userId", SqlDbType.UniqueIdentifier).Value = page.UserID;
				cmd.Parameters.Add("@documentTitle", SqlDbType.NVarChar, 300).Value = page.DocumentTitle;
				cmd.Parameters.Add("@processedDocumentId", SqlDbType.Int).Value = page.ProcessedDocumentId;
				cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = page.LuceneDocumentid;
				cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = page.PageNumber;
				cmd.Parameters.Add("@snippetDocumentId", SqlDbType.Int).Value = page.SnippetDocumentId;
				cmd.Parameters.Add("@tags", SqlDbType.NVarChar, 5000).Value = tagsList;

				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
					// @tags is an input parameter, so reading it back gives the tagsList that was
					// passed in, and that list is stored on page.Tags.
					page.Tags = cmd.Parameters["@tags"].Value.ToString();
				}
			}
		}

		/// <summary>
		/// Only the first returned row is read. The method returns an empty string when no row
		/// comes back or its Tags value is NULL.
		/// </summary>
		public string GetTags(NotebookPage page)
		{
			string tags = "";

			using(var cmd = CreateCommand("sp_GetTagsFromResearchNote"))
			{
				cmd.Parameters.Add("@userId", SqlDbType.UniqueIdentifier).Value = page.UserID;
				cmd.Parameters.Add("@documentTitle", SqlDbType.NVarChar, 300).Value = page.DocumentTitle;
				cmd.Parameters.Add("@processedDocumentId", SqlDbType.Int).Value = page.ProcessedDocumentId;
				cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = page.LuceneDocumentid;
				cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = page.PageNumber;
				cmd.Parameters.Add("@snippetDocumentId", SqlDbType.Int).Value = page.SnippetDocumentId;

				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					using (var reader = cmd.ExecuteReader())
					{
						if (reader.Read() && !DBNull.Value.Equals(reader[TAGS_COLUMN_NAME]))
						{
							tags = (string) reader[TAGS_COLUMN_NAME];
						}
					}
				}
			}

			return tags;
		}

		/// <summary>
		/// The page is matched by the five key values only; the title and URI are not sent.
		/// </summary>
		public void DeleteNotebookPage(NotebookPage page)
		{
			using (var cmd = CreateCommand("sp_DeleteNotebookPage"))
			{
				cmd.Parameters.Add("@userId", SqlDbType.UniqueIdentifier).Value = page.UserID;
				cmd.Parameters.Add("@processedDocumentId", SqlDbType.Int).Value = page.ProcessedDocumentId;
				cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = page.LuceneDocumentid;
				cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = page.PageNumber;
				cmd.Parameters.Add("@snippetDocumentId", SqlDbType.Int).Value = page.SnippetDocumentId;

				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Renumbers the given pages by their position in the list, starting at 0. For example,
		/// pages [C, A, B] get orders 0, 1 and 2. Parameters are declared once and the command is
		/// prepared before the loop, so each page only changes the values.
		/// </summary>
		public void ChangeOrder(List<NotebookPage> pages)
		{
			using (var cmd = CreateCommand("sp_UpdateResearchNoteOrder"))
			{
				cmd.Parameters.Add("@userId", SqlDbType.UniqueIdentifier);
				cmd.Parameters.Add("@processedDocumentId", SqlDbType.Int);
				cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int);
				cmd.Parameters.Add("@pageNumber", SqlDbType.Int);
				cmd.Parameters.Add("@snippetDocumentId", SqlDbType.Int);
				cmd.Parameters.Add("@order", SqlDbType.Int);

				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					// Prepare runs after the connection is assigned and opened; SqlClient needs an
					// open connection for it.
					cmd.Prepare();

					int UpdatingPageOrder = 0;
					using (var transaction = conn.BeginTransaction())
					{
						// SqlClient requires a command on a connection with a pending transaction
						// to carry that transaction; without it, ExecuteNonQuery throws.
						cmd.Transaction = transaction;

						try
						{
							foreach (var page in pages)
							{
								cmd.Parameters["@userId"].Value = page.UserID;
								cmd.Parameters["@processedDocumentId"].Value = page.ProcessedDocumentId;
								cmd.Parameters["@luceneDocumentId"].Value = page.LuceneDocumentid;
								cmd.Parameters["@pageNumber"].Value = page.PageNumber;
								// The post-increment writes the current position and then advances
								// it, so the first page gets 0.
								cmd.Parameters["@order"].Value = UpdatingPageOrder++;
								cmd.Parameters["@snippetDocumentId"].Value = page.SnippetDocumentId;

								cmd.ExecuteNonQuery();
							}

							// Attempt to commit the transaction.
							transaction.Commit();
						}
						catch (Exception)
						{
							// If any page fails, every order change made so far is undone, and the
							// original exception is rethrown to the caller.
							transaction.Rollback();
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs the clean procedure for one user id; the procedure decides which rows it removes.
		/// </summary>
		public void CleanNotebook(Guid userId)
		{
			using (var cmd = CreateCommand("sp_CleanResearchNotebook"))
			{
				cmd.Parameters.Add("@userId", SqlDbType.UniqueIdentifier).Value = userId;

				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}
			}
		}

		public List<NotebookPage> GetDataForExportToExcel(Guid userId)
		{
			List<NotebookPage> items = new List<NotebookPage>();

			using (var cmd = CreateCommand("sp_GetDataForExportToExcel"))
			{

				cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = userId;

				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							// Export rows go through GenerateExcelItem, so the snippet and preview
							// columns are never read.
							items.Add(this.GenerateExcelItem(reader));
						}
					}
				}
			}
			return items;
		}

		public Guid GetUserId(string username)
		{
			using (var cmd = CreateCommand("sp_GetUserId"))
			{
				cmd.Parameters.Add("@loginName", SqlDbType.NVarChar).Value = username;

				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					// The Guid cast throws if the procedure returns no row or NULL, so an unknown
					// login surfaces as an exception rather than an empty Guid.
					return (Guid)cmd.ExecuteScalar();
				}
			}
		}

		public bool IsUserProfileFallbackModeEnabled()
		{
			using (var cmd = CreateCommand("sp_GetDbSettings"))
			{
				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					using (var reader = cmd.ExecuteReader())
					{
						// Only the first settings row counts. Convert.ToBoolean treats a numeric 0
						// as false and any other number as true, and a missing row gives false.
						if (reader.Read())
						{
							return System.Convert.ToBoolean(reader["EnableUserProfileFallbackMode"]);
						}
						else
						{
							return false;
						}
					}
				}
			}
		}


		public List<ResearchNotebookTagInfo> GetAvailableTags(Guid userId)
		{

			List<ResearchNotebookTagInfo> tags = new List<ResearchNotebookTagInfo>();

			using (var cmd = CreateCommand("sp_GetAvailableTags"))
			{
				cmd.Parameters.Add("@userID", SqlDbType.UniqueIdentifier).Value = userId;


				using (var conn = OpenConnection())
				{
					cmd.Connection = conn;
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{

							// Tag goes through Convert.ToString, so a NULL tag does not throw.
							// RefCount goes through Convert.ToInt32.
							tags.Add(new ResearchNotebookTagInfo
							{
								Tag = System.Convert.ToString(reader["Tag"]),
								RefCount = System.Convert.ToInt32(reader["RefCount"])
							});
						}
					}
				}
			}

			return tags;
		}
	}
}
