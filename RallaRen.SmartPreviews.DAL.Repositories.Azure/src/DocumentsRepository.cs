/*
 * Maps documents to table rows, with the container ID as partition key and LuceneDocumentId as row
 * key. Reads query by partition and build Document objects. DocumentStemmer is stored as a string
 * and parsed back to a byte. Each insert assigns a new DocumentId from GenerateNextUniqueId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Data.Tables;
using RallaRen.Library.PreviewStorageDAL.Business;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.Entities;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
	internal class DocumentsRepository : SingleTableRepository
	{
		public DocumentsRepository(AzureStorageConnectionStringProvider connectionStringProvider, ILogManager logManager)
			: base(connectionStringProvider.GetAzureStorageConnectionString(), "pcDocuments", logManager)
		{
		}

		/// <summary>
		/// Materialises every row of the container's partition before deleting, so the query is not
		/// enumerated while rows are being removed. Deletes then run in parallel, one call per row.
		/// </summary>
		public void DeleteContainerDocuments(int documentContainerId)
		{
			var table = GetTable();

			Parallel.ForEach(
				table.Query<DocumentEntity>()
					.Where(x => x.PartitionKey == documentContainerId.ToString())
					.ToList(),
				x => { table.DeleteEntity(x.PartitionKey, x.RowKey); });
		}

		/// <summary>
		/// Returns the container's documents with the root document moved to index 0. For example,
		/// [A,B,R] with R as root becomes [R,B,A].
		/// </summary>
		public List<Document> GetDocuments(int documentContainerId)
		{
			var resultsList = GetTable().Query<DocumentEntity>().Where(x => x.PartitionKey == documentContainerId.ToString())
				.ToList().Select(x => new Document
				{
					DocumentContainerId = documentContainerId,
					LuceneDocumentId = Convert.ToInt32(x.RowKey),
					FileName = x.FileName,
					PageCount = x.PageCount,
					IsRootDocument = x.IsRootDocument,
					DocumentStemmer = Convert.ToByte(x.DocumentStemmer),
					DocumentId = x.DocumentId
				}).ToList();

			int indexOfRoot = resultsList.FindIndex(x => x.IsRootDocument);
			// -1 (no root) and 0 (already first) both leave the order as the query returned it.
			if (indexOfRoot > 0)
			{
				Document oldRoot = resultsList[indexOfRoot];
				resultsList[indexOfRoot] = resultsList[0];
				resultsList[0] = oldRoot;
			}

			return resultsList;
		}

		/// <summary>
		/// Null when no row matches the container and Lucene ID pair.
		/// </summary>
		public Document GetDocument(int documentContainerId, int luceneDocumentId)
		{
			var row = GetTable().Query<DocumentEntity>().Where(x => x.PartitionKey == documentContainerId.ToString() && x.RowKey == luceneDocumentId.ToString())
				.ToList().Select(x => new Document
				{
					DocumentContainerId = documentContainerId,
					LuceneDocumentId = Convert.ToInt32(x.RowKey),
					FileName = x.FileName,
					PageCount = x.PageCount,
					IsRootDocument = x.IsRootDocument,
					DocumentStemmer = Convert.ToByte(x.DocumentStemmer),
					DocumentId = x.DocumentId
				}).FirstOrDefault();

			return row;
		}

		/// <summary>
		/// The returned DocumentId is freshly generated and stored in the row; the passed
		/// Document's own DocumentId is not read or updated.
		/// </summary>
		public int InsertDocument(Document document)
		{
			var table = GetTable();

			int newDocumentId = GenerateNextUniqueId();

			var entity = new TableEntity(document.DocumentContainerId.ToString(), document.LuceneDocumentId.ToString())
			{
				{ "FileName", document.FileName },
				{ "PageCount", document.PageCount },
				{ "IsRootDocument", document.IsRootDocument },
				{ "DocumentStemmer", document.DocumentStemmer.ToString() },
				{ "DocumentId", newDocumentId }
			};

			table.AddEntity(entity);

			return newDocumentId;
		}
	}
}
