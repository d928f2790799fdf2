/*
 * Inserts one document page row, holding its XML content and a list of its resource keys, within
 * the caller's transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
  internal class DocumentPageManager
  {

    #region Command Declaration

    /// <summary>
    /// The static constructor builds the template before any call can clone it.
    /// </summary>
    static DocumentPageManager()
    {
      cmdInsertDocumentPage = new SqlCommand
      {
        CommandText = "InsertDocumentPage",
        CommandType = CommandType.StoredProcedure
      };
    }

    private static readonly SqlCommand cmdInsertDocumentPage;
    #endregion

    public static void InsertDocumentPage(DocumentPage documentPage, SqlTransaction transaction)
    {
      var cmd = cmdInsertDocumentPage.Clone();

      cmd.Transaction = transaction;
      cmd.Connection = transaction.Connection;

      string resourceList = string.Empty;
      foreach (var resource in documentPage.Resources)
      {
        // Keys are joined with a trailing comma, e.g. keys "a" and "b" give "a,b,"; a page without
        // resources sends an empty string.
        resourceList = resourceList + resource.Key + ",";
      }

      cmd.Parameters.Add("@documentId", SqlDbType.Int).Value = documentPage.DocumentId;
      cmd.Parameters.Add("@pageNumber", SqlDbType.Int).Value = documentPage.PageNumber;
      cmd.Parameters.Add("@pageXml", SqlDbType.VarBinary).Value = documentPage.PageXml;
      cmd.Parameters.Add("@resourceList", SqlDbType.NVarChar).Value = resourceList;

      
        cmd.ExecuteScalar();
    }
  }
}
