/*
 * Writes resource rows through the InsertResource stored procedure inside a transaction that the
 * caller owns. A template command is set up once in the static constructor. Each call clones the
 * template, binds the clone to the transaction and its connection, adds the four parameters and
 * executes it.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
    internal class ResourceManager
    {
        private readonly static SqlCommand cmdInsertResource;

        static ResourceManager()
        {
            cmdInsertResource = new SqlCommand();
            cmdInsertResource.CommandText = "InsertResource";
            cmdInsertResource.CommandType = CommandType.StoredProcedure;
        }

        public static void InsertResource(Resource resource, SqlTransaction transaction)
        {
            // The template has no parameters, so each clone starts empty. Parameters added here
            // never build up on the shared static command.
            var cmd = cmdInsertResource.Clone();
            cmd.Transaction = transaction;
            // The connection comes from the transaction, so the caller's transaction must still be
            // active on an open connection.
            cmd.Connection = transaction.Connection;
            
            cmd.Parameters.Add("@resourceKey", SqlDbType.Int).Value = resource.Key;
            cmd.Parameters.Add("@resourceType", SqlDbType.NVarChar).Value = resource.Type;
            cmd.Parameters.Add("@resourceData", SqlDbType.VarBinary).Value = resource.Data;
            cmd.Parameters.Add("@documentId", SqlDbType.Int).Value = resource.DocumentId;

            cmd.ExecuteNonQuery();
        }
    }
}
