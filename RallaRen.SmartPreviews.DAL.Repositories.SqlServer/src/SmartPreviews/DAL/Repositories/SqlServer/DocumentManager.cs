/*
 * Inserts one document within the caller's transaction, then its resources, pages and optional
 * metadata, stamping each child with the new document ID before passing it to its own manager. All
 * inserts reuse the transaction's connection, so a failure in any child leaves the whole set for
 * the caller to roll back.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
  internal class DocumentManager
  {
    #region Command Declaration

    private static readonly SqlCommand cmdInsertDocument = new SqlCommand{CommandText = "InsertDocument",CommandType= CommandType.StoredProcedure};

    #endregion

    public static int InsertDocument(Document document,SqlTransaction transaction)
    {
      var cmd = cmdInsertDocument.Clone();

      cmd.Transaction = transaction;
      cmd.Connection = transaction.Connection;

      cmd.Parameters.Add("@documentContainerId", SqlDbType.Int).Value = document.DocumentContainerId;
      cmd.Parameters.Add("@luceneDocumentId", SqlDbType.Int).Value = document.LuceneDocumentId;
      cmd.Parameters.Add("@fileName", SqlDbType.NVarChar).Value = document.FileName;
      cmd.Parameters.Add("@pageCount", SqlDbType.Int).Value = document.PageCount;
      cmd.Parameters.Add("@isRootDocument", SqlDbType.Bit).Value = document.IsRootDocument;
      cmd.Parameters.Add("@stemmer", SqlDbType.TinyInt).Value = document.DocumentStemmer;

      // The new ID is also written back onto the document so the caller can see it after the
      // insert.
      int docId = Convert.ToInt32(cmd.ExecuteScalar());

      document.DocumentId = docId;

      // Resources and Pages are enumerated without a null check and must be non-null; only
      // Metadata may be null, and is then skipped.
      foreach (Resource resource in document.Resources)
      {
        resource.DocumentId = docId;
        ResourceManager.InsertResource(resource,transaction);
      }

      foreach (DocumentPage page in document.Pages)
      {
        page.DocumentId = docId;
        DocumentPageManager.InsertDocumentPage(page, transaction);
      }

      if ( document.Metadata!=null )
      {
        foreach (var item in document.Metadata)
            {
                item.DocumentId = docId;
                DocumentMetadataManager.InsertMetadata(item,transaction);
            }
      }

      return docId;
    }
  }
}
