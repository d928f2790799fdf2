/*
 * Writes and deletes document containers inside a caller-supplied transaction, cascading each
 * container insert down to its documents through DocumentManager, and looks up container URIs for
 * a set of document IDs. Static command templates hold only the procedure name and type; every
 * call clones one and adds its own parameters, connection and transaction, so calls don't share
 * parameter state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Text;
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
  internal class DocumentContainerManager
  {

    #region Command Declaration

    /// <summary>
    /// Template commands are never executed directly, only cloned.
    /// </summary>
    private static readonly SqlCommand cmdInsertDocumentContainer = new SqlCommand
                                                             {
                                                               CommandText="InsertDocumentContainer",
                                                               CommandType=CommandType.StoredProcedure
                                                             };


    private static readonly SqlCommand cmdDeleteDocumentContainer = new SqlCommand
                                                             {
                                                               CommandText = "DeleteDocumentContainer",
                                                               CommandType = CommandType.StoredProcedure
                                                             };

    private static readonly SqlCommand cmdGetContainerUriByDocumentId = new SqlCommand
                                                                 {
                                                                   CommandText = "GetContainerUriByDocumentId",
                                                                   CommandType = CommandType.StoredProcedure
                                                                 };
    #endregion

    #region Public Methods
    public static int InsertDocumentContainer(DocumentContainer documentContainer, SqlTransaction transaction)
    {
        var cmd = cmdInsertDocumentContainer.Clone();

        cmd.Transaction = transaction;
        // Taking the connection from the transaction keeps every insert in one transaction; the
        // caller commits or rolls back.
        cmd.Connection = transaction.Connection;

        cmd.Parameters.Add("@documentFullTextCatalog", SqlDbType.VarBinary).Value = documentContainer.DocumentFullTextCatalog;
        cmd.Parameters.Add("@documentUri", SqlDbType.NVarChar).Value = documentContainer.DocumentUri;

        // The procedure's scalar result is the new container ID.
        int containerId = Convert.ToInt32(cmd.ExecuteScalar());
        
        foreach (Document document in documentContainer.Documents)
        {
            // Each document receives the new container ID before insertion so its row references
            // this container.
            document.DocumentContainerId = containerId;
            DocumentManager.InsertDocument(document,transaction);
        }

        return containerId;
    }

    public static void DeleteDocumentContainer(int documentContainerId, SqlTransaction transaction)
    {
        var cmd = cmdDeleteDocumentContainer.Clone();

        cmd.Transaction = transaction;
        cmd.Connection = transaction.Connection;

        cmd.Parameters.Add("@documentContainerId", SqlDbType.Int).Value = documentContainerId;

        // Any returned value is ignored.
        cmd.ExecuteScalar();
    }

    public static string[] GetContainerUriByDocumentId(int[] documentIds, SqlConnection connection)
    {
        // Builds a comma-separated ID list, e.g. {5, 9, 12} gives "5,9,12"; an empty array gives
        // an empty string.
        var idsBuilder = new StringBuilder();

        for (int i = 0; i < documentIds.Length; i++)
        {
          if (i > 0)
          {
            idsBuilder.AppendFormat(",{0}", documentIds[i]);
          }
          else
          {
            idsBuilder.AppendFormat("{0}", documentIds[i]);
          }                
        }

        SqlCommand cmd = cmdGetContainerUriByDocumentId.Clone();
        // No transaction is set here; the caller owns the connection and must have opened it.
        cmd.Connection = connection;
        cmd.Parameters.Add("@ids", SqlDbType.NVarChar).Value = idsBuilder.ToString();

        var containerUris = new List<string>();

        using (SqlDataReader reader = cmd.ExecuteReader())
        {
          while (reader.Read())
          {
             // Reads the first column as a string; a NULL there throws. The number and order of
             // URIs are whatever the procedure returns, not necessarily one per ID.
             containerUris.Add(reader.GetString(0));
          }
        }

        return containerUris.ToArray();

    }

    #endregion
  }
}
