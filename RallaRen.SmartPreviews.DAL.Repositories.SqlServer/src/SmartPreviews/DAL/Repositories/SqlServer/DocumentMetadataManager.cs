/*
 * Inserts one key/value metadata row for a document within the caller's transaction, using a clone
 * of a static template command.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
  class DocumentMetadataManager
  {
    private static readonly SqlCommand CmdInsertMetadata = new SqlCommand
                                                         {
                                                           CommandText = "InsertMetadata",
                                                           CommandType = CommandType.StoredProcedure
                                                         };

    public static void InsertMetadata(DocumentMetadata metadata, SqlTransaction transaction)
    {
      SqlCommand cmd = CmdInsertMetadata.Clone();

      cmd.Transaction = transaction;
      cmd.Connection = transaction.Connection;

      cmd.Parameters.Add("@MetadataKey", SqlDbType.NVarChar).Value = metadata.Key;
      cmd.Parameters.Add("@MetadataValue", SqlDbType.NVarChar).Value = metadata.Value;
      // DocumentId must already be set, as DocumentManager does before calling this.
      cmd.Parameters.Add("@DocumentId", SqlDbType.Int).Value = metadata.DocumentId;

      cmd.ExecuteNonQuery();
    }
  }
}
